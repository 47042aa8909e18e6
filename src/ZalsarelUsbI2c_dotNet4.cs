/*
 * Wraps a native device library in three disposable managed classes, each holding one unmanaged
 * pointer and passing its device calls to Module1 functions, whose int, long, bool or string
 * result is returned unchanged. ZalsarelUsbI2c builds one of each and disposes all three together.
 * Only DevSettings_M gets its pointer at construction, from Module1.CreateDevSettings with the
 * caller's vid and pid. String arguments are copied into unmanaged memory for a single native call
 * and freed right after it returns. DllConstants supplies shared integer values.
 */
namespace MCP2221
{
    /// <summary>
    /// Holds a pointer that is released through Module1.ex on disposal; none of its device methods
    /// read that pointer, they call Module1 directly.
    /// </summary>
    public class DevFunctions_M : System.IDisposable
    {
        /// <summary>
        /// ReleaseUnmanaged treats a null value as already released, so null is the safe resting
        /// state for this field.
        /// </summary>
        private unsafe DevFunctions* Functions_UM;

        private unsafe void ReleaseUnmanaged()
        {
            if (Functions_UM != null)
            {
                Module1.ex(Functions_UM, 1);
                // Clearing the field after the native release makes a second Dispose a no-op
                // instead of handing the same pointer to ex twice.
                Functions_UM = null;
            }
        }

        public unsafe int EnterAccessPassword(string accessPassword)
        {
            // StringToHGlobalAnsi copies the password as a null-terminated single-byte string in
            // unmanaged memory, which is why the pointer is cast to sbyte* rather than char*.
            var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(accessPassword);
            var ptr = (sbyte*)(void*)intPtr;
            var result = Module1.hh(ptr);
            // The buffer is freed as soon as hh returns, so the pointer passed to hh is only valid
            // for the duration of that call.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
            return result;
        }

        public int StopI2cDataTransfer()
        {
            return Module1.hk();
        }

        public int ResetDevice()
        {
            return Module1.hc();
        }

        public int ClearInterruptPinState()
        {
            return Module1.he();
        }

        public int ReadGpioPinValue(byte pinNumber)
        {
            return Module1.hf(pinNumber);
        }

        public int WriteGpioPinValue(byte pinNumber, byte pinValue)
        {
            return Module1.hg(pinNumber, pinValue);
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                       bool disposing)
        {
            // Release happens only on the true path, which Dispose() uses; no finalizer is
            // declared here to call it with false.
            if (disposing)
            {
                ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the GC not to run a finalizer for this object, since its unmanaged state has
            // already been handled.
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Unlike the other two wrappers, this one obtains its pointer in the constructor, so each
    /// instance starts with a live native object.
    /// </summary>
    public class DevSettings_M : System.IDisposable
    {
        private unsafe DevSettings* Settings_UM;

        public unsafe DevSettings_M(uint vid, uint pid)
        {
            // The vid and pid are only handed to CreateDevSettings; GetUsbVid and GetUsbPid do not
            // return these fields but query Module1 separately.
            Settings_UM = Module1.CreateDevSettings(vid, pid);
        }

        private unsafe void ReleaseUnmanaged()
        {
            if (Settings_UM != null)
            {
                Module1.ey(Settings_UM, 1);
                // Nulling the pointer after ey keeps repeated Dispose calls from releasing it
                // again.
                Settings_UM = null;
            }
        }

        public unsafe int SetSerialNumber(string serialNumberToSet)
        {
            // StringToHGlobalUni gives UTF-16 on every platform, which matches the char* the native
            // call takes.
            var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(serialNumberToSet);
            var ptr = (char*)(void*)intPtr;
            var result = Module1.ij(ptr);
            // Freed right after ij returns, so ij must not keep the pointer past the call.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
            return result;
        }

        public int GetSerialNumberEnumerationEnable()
        {
            return Module1.ik();
        }

        public int SetSerialNumberEnumerationEnable([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                                       bool enable)
        {
            return Module1.il(enable);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool GetConnectionStatus()
        {
            return Module1.ht();
        }

        public long GetUsbVid()
        {
            return Module1.hu();
        }

        public long GetUsbPid()
        {
            return Module1.hv();
        }

        public int SetUsbVidPid(uint vid, uint pid)
        {
            return Module1.hw(vid, pid);
        }

        public int GetUsbPowerSource()
        {
            return Module1.hx();
        }

        public int SetUsbPowerSource(int powerSourceToSet)
        {
            return Module1.hy(powerSourceToSet);
        }

        public int GetUsbRemoteWakeupEnable()
        {
            return Module1.hz();
        }

        public int SetUsbRemoteWakeupEnable([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                               bool remoteWakeupEnable)
        {
            return Module1.ia(remoteWakeupEnable);
        }

        public int GetUsbCurrentRequirement()
        {
            return Module1.ib();
        }

        public int SetUsbCurrentRequirement(int newCurrentValue)
        {
            return Module1.ic(newCurrentValue);
        }

        public unsafe int SetUsbStringManufacturer(string newString)
        {
            // The string is marshalled as UTF-16, the same way as the serial number.
            var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(newString);
            var ptr = (char*)(void*)intPtr;
            var result = Module1.ie(ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
            return result;
        }

        public unsafe int SetUsbStringDescriptor(string newString)
        {
            var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(newString);
            var ptr = (char*)(void*)intPtr;
            // The UTF-16 buffer lives only until ih returns and is then freed.
            var result = Module1.ih(ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
            return result;
        }

        public int GetFlashProtectionState()
        {
            return Module1.im();
        }

        public int SetFlashProtectionOff()
        {
            return Module1.io();
        }

        public int SetFlashPermanentLock()
        {
            return Module1.ip();
        }

        public unsafe int SetFlashPasswordProtection(string newPassword)
        {
            // The -1 never reaches the caller, since both branches overwrite it with the result of
            // iq.
            var result = -1;
            if (newPassword != null)
            {
                // Marshalled as ANSI bytes, not UTF-16 like the serial number and USB strings, to
                // match the sbyte* that iq takes.
                var intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(newPassword);
                var ptr = (sbyte*)(void*)intPtr;
                result = Module1.iq(ptr);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
            }
            else
            {
                // A null password reaches iq as a null pointer, so no unmanaged buffer is
                // allocated or freed on this path.
                result = Module1.iq(null);
            }

            return result;
        }

        public int GetGpPinDirection(int whichToGet, byte pinNumber)
        {
            return Module1.iz(whichToGet, pinNumber);
        }

        public int SetGpPinDirection(int whichToSet, byte pinNumber, byte directionToSet)
        {
            return Module1.ja(whichToSet, pinNumber, directionToSet);
        }

        public int GetDacVoltageReference()
        {
            return Module1.jb();
        }

        public int SetDacVoltageReference(int vRefValue)
        {
            return Module1.jc(vRefValue);
        }

        public int GetDacValue()
        {
            return Module1.jd();
        }

        public int SetDacValue(int dacValue)
        {
            return Module1.je(dacValue);
        }

        public int GetAdcVoltageReference()
        {
            return Module1.jf();
        }

        public int SetAdcVoltageReference(int vRefValue)
        {
            return Module1.jg(vRefValue);
        }

        public int GetInterruptPinMode(int whichToGet)
        {
            return Module1.ir(whichToGet);
        }

        public int SetInterruptPinMode(int whichToSet, int interruptPinModeToSet)
        {
            return Module1.it(whichToSet, interruptPinModeToSet);
        }

        public int GetClockPinDividerValue(int whichToGet)
        {
            return Module1.iu(whichToGet);
        }

        public int GetClockPinDutyCycle(int whichToGet)
        {
            return Module1.iv(whichToGet);
        }

        public int SetClockPinConfiguration(int whichToSet, int clockDividerValueToSet, int dutyCycleToSet)
        {
            return Module1.iw(whichToSet, clockDividerValueToSet, dutyCycleToSet);
        }

        public int GetInitialPinValueLedUartTx()
        {
            return Module1.jh();
        }

        public int SetInitialPinValueLedUartTx(int newInitialPinValue)
        {
            return Module1.ji(newInitialPinValue);
        }

        public int GetInitialPinValueLedUartRx()
        {
            return Module1.jj();
        }

        public int SetInitialPinValueLedUartRx(int newInitialPinValue)
        {
            return Module1.jk(newInitialPinValue);
        }

        public int GetInitialPinValueLedI2c()
        {
            return Module1.jl();
        }

        public int SetInitialPinValueLedI2c(int newInitialPinValue)
        {
            return Module1.jm(newInitialPinValue);
        }

        public int GetInitialPinValueSspnd()
        {
            return Module1.jn();
        }

        public int SetInitialPinValueSspnd(int newInitialPinValue)
        {
            return Module1.jo(newInitialPinValue);
        }

        public int GetInitialPinValueUsbcfg()
        {
            return Module1.jp();
        }

        public int SetInitialPinValueUsbcfg(int newInitialPinValue)
        {
            return Module1.jq(newInitialPinValue);
        }

        public unsafe string GetFirmwareVersion()
        {
            // The value from jx(3u) is treated as a byte pointer, handed to hr, and then read back
            // as text.
            var ptr = (sbyte*)Module1.jx(3u);
            Module1.hr(ptr);
            // new string(sbyte*) reads bytes up to the first zero and decodes them with the
            // default ANSI code page, so the buffer must be null-terminated.
            return new string(ptr);
        }

        /// <summary>
        /// Appends each byte as its decimal number with no separator, e.g. bytes 1, 2, 10 give
        /// "1210"; a length of zero or less returns "", and tmp must point to at least length
        /// bytes.
        /// </summary>
        private unsafe string UCharArrayToString(byte* tmp, int length)
        {
            var result = "";
            for (var i = 0; i < length; i++)
            {
                result += tmp[i];
            }

            return result;
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                       bool disposing)
        {
            if (disposing)
            {
                ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Exposes device counting and selection; like DevFunctions_M, its methods call Module1 without
    /// reading the held pointer.
    /// </summary>
    public class DevManagement_M : System.IDisposable
    {
        private unsafe DevManagement* DevManagement_UM;

        private unsafe void ReleaseUnmanaged()
        {
            if (DevManagement_UM != null)
            {
                // The pointer is nulled after ez so disposal is idempotent.
                Module1.ez(DevManagement_UM, 1);
                DevManagement_UM = null;
            }
        }

        public int GetDevCount()
        {
            return Module1.ho();
        }

        public int GetSelectedDevNum()
        {
            return Module1.hn();
        }

        public int SelectDev(int devNum)
        {
            // devNum is passed through as is, with no check here against GetDevCount.
            return Module1.hq(devNum);
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                       bool disposing)
        {
            if (disposing)
            {
                ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// OFF and DISABLED share 0 and ON and ENABLED share 1, while a separate 0/1/2 set names
    /// current settings, power-up defaults or both. These are static fields rather than const, so
    /// their values are read at run time and can be reassigned by any caller.
    /// </summary>
    public class DllConstants
    {
        public static int OFF = 0;

        public static int DISABLED = 0;

        public static int ON = 1;

        public static int ENABLED = 1;

        public static int CURRENT_SETTINGS_ONLY = 0;

        public static int PWRUP_DEFAULTS_ONLY = 1;

        public static int BOTH = 2;
    }

    /// <summary>
    /// Groups the three wrappers as public fields so callers reach functions, settings and device
    /// management through one disposable object.
    /// </summary>
    public class ZalsarelUsbI2c : System.IDisposable
    {
        public DevFunctions_M Functions;

        public DevSettings_M Settings;

        public DevManagement_M Management;

        public ZalsarelUsbI2c(uint vid, uint pid)
        {
            // Settings is the only part that receives vid and pid; the other two wrappers take no
            // arguments.
            Settings = new DevSettings_M(vid, pid);
            Functions = new DevFunctions_M();
            Management = new DevManagement_M();
        }

        public ZalsarelUsbI2c()
        {
            // The parameterless constructor passes the fixed values 1240 and 221 as vid and pid.
            Settings = new DevSettings_M(1240u, 221u);
            Functions = new DevFunctions_M();
            Management = new DevManagement_M();
        }

        private void ReleaseUnmanaged()
        {
            // Children are disposed in the order Functions, Settings, Management, which differs
            // from construction order; each child's null check makes a repeated call harmless.
            Functions.Dispose();
            Settings.Dispose();
            Management.Dispose();
        }

        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
                                       bool disposing)
        {
            if (disposing)
            {
                ReleaseUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Skips finalization of the facade once all three children have been disposed.
            System.GC.SuppressFinalize(this);
        }
    }
}
