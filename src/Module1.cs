/*
 * Implements the device routines over the chips in Chip.Attached, filtered by the static search
 * VID and PID and indexed by the static selected number. Chip routines go through OnChip, which
 * yields -1 when no chip is selected. Setters go through Set, which checks ranges, then writes the
 * flash copy through Chip.WriteFlash, which enforces protection, and then the RAM copy, as the
 * which argument asks. Single-copy getters and setters use only the power-up (flash) copy, so
 * their values reach the current copy at the next reset. The three empty structs only type the
 * blocks that jx allocates and ex, ey and ez free.
 */
namespace MCP2221
{
    internal struct DevFunctions
    {
    }

    internal struct DevSettings
    {
    }

    internal struct DevManagement
    {
    }

    /// <summary>
    /// The native side. Every routine works on the selected chip: the one at the selected number
    /// among the attached chips whose current (RAM) VID and PID are the ones searched for.
    /// </summary>
    internal static unsafe class Module1
    {
        /// <summary>
        /// Status codes: 0 success, -1 no selected chip, -2 an argument or which value out of
        /// range, -3 the chip refused a flash write or a password.
        /// </summary>
        private const int SUCCESS = 0;

        private const int NO_DEVICE = -1;

        private const int OUT_OF_RANGE = -2;

        private const int REFUSED = -3;

        /// <summary>
        /// Counted in UTF-16 code units for the serial number, manufacturer and product strings: 30
        /// is accepted, 31 gives -2.
        /// </summary>
        private const int MAX_STRING_LENGTH = 30;

        private const int MAX_PASSWORD_LENGTH = 8;

        /// <summary>
        /// Valid pins are 0 to 3, matching the four-element Pins and GpDirection arrays.
        /// </summary>
        private const int LAST_GP_PIN = 3;

        /// <summary>
        /// These values must equal the ones Chip.WriteFlash and Chip.EnterPassword compare
        /// Protection against.
        /// </summary>
        private const int PASSWORD_PROTECTED = 1;

        private const int PERMANENTLY_LOCKED = 2;

        /// <summary>
        /// These equal the ChipSettings defaults, so a new Chip matches until CreateDevSettings
        /// replaces them.
        /// </summary>
        private static uint searchVid = 1240u;

        private static uint searchPid = 221u;

        /// <summary>
        /// Index into the filtered Matching list, not into Chip.Attached. It is not rechecked when
        /// chips change, and Selected treats an index past the end as no chip.
        /// </summary>
        private static int selectedDevNum;

        internal static DevSettings* CreateDevSettings(uint vid, uint pid)
        {
            // These static IDs are shared by every routine, so after this call all lookups search
            // for the new VID and PID.
            searchVid = vid;
            searchPid = pid;
            // AllocHGlobal does not zero the block; it is released through ey.
            return (DevSettings*)jx((uint)sizeof(DevSettings));
        }

        internal static void* jx(uint size)
        {
            return (void*)System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
        }

        internal static void* ex(DevFunctions* functions, int flags)
        {
            // The pointer must come from jx, since FreeHGlobal releases only AllocHGlobal memory.
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)functions);
            return null;
        }

        internal static void* ey(DevSettings* settings, int flags)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)settings);
            return null;
        }

        internal static void* ez(DevManagement* management, int flags)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)management);
            return null;
        }

        private static System.Collections.Generic.List<Chip> Matching()
        {
            // Matches on the RAM IDs, so a VID/PID written only to flash changes matching after a
            // reset. FindAll keeps the Attached order.
            return Chip.Attached.FindAll(chip => chip.Ram.Vid == searchVid && chip.Ram.Pid == searchPid);
        }

        private static Chip Selected()
        {
            var chips = Matching();
            // An index past the end, for example 1 after the list shrank to one chip, yields null
            // rather than throwing.
            return selectedDevNum < chips.Count ? chips[selectedDevNum] : null;
        }

        private static int OnChip(System.Func<Chip, int> job)
        {
            var chip = Selected();
            // The job runs only when a chip is selected.
            return chip == null ? NO_DEVICE : job(chip);
        }

        private static bool In(long value, long max)
        {
            // Inclusive range 0..max. Long parameters take uint, int and byte arguments without
            // overflow, so In(0x10000, 0xFFFF) is false, and a max of -1 rejects every value.
            return value >= 0 && value <= max;
        }

        /// <summary>
        /// Reads the RAM copy for CURRENT_SETTINGS_ONLY and the flash copy for PWRUP_DEFAULTS_ONLY.
        /// </summary>
        private static int Get(int which, System.Func<ChipSettings, int> read)
        {
            // BOTH is rejected here, because a read returns only one copy.
            if (which != DllConstants.CURRENT_SETTINGS_ONLY && which != DllConstants.PWRUP_DEFAULTS_ONLY)
            {
                return OUT_OF_RANGE;
            }

            return OnChip(chip => read(which == DllConstants.CURRENT_SETTINGS_ONLY ? chip.Ram : chip.Flash));
        }

        /// <summary>
        /// The flash is written first, so a write with BOTH that the chip refuses changes neither copy.
        /// </summary>
        private static int Set(int which, bool valid, System.Action<ChipSettings> write)
        {
            // Ranges are checked before the chip lookup, so a bad argument gives -2 even when no
            // chip is selected.
            if (!valid || (which != DllConstants.CURRENT_SETTINGS_ONLY && which != DllConstants.PWRUP_DEFAULTS_ONLY && which != DllConstants.BOTH))
            {
                return OUT_OF_RANGE;
            }

            return OnChip(chip =>
            {
                // CURRENT_SETTINGS_ONLY skips WriteFlash and so bypasses flash protection.
                // PWRUP_DEFAULTS_ONLY and BOTH need WriteFlash to succeed.
                if (which != DllConstants.CURRENT_SETTINGS_ONLY && !chip.WriteFlash(write))
                {
                    return REFUSED;
                }

                // With BOTH and an accepted flash write, write runs twice: once on Flash and once
                // on Ram.
                if (which != DllConstants.PWRUP_DEFAULTS_ONLY)
                {
                    write(chip.Ram);
                }

                return SUCCESS;
            });
        }

        /// <summary>
        /// Because this reads flash, a value stored through the single-copy Set reads back at once
        /// even though Ram is untouched.
        /// </summary>
        private static int Get(System.Func<ChipSettings, int> read)
        {
            return Get(DllConstants.PWRUP_DEFAULTS_ONLY, read);
        }

        private static int Set(bool valid, System.Action<ChipSettings> write)
        {
            return Set(DllConstants.PWRUP_DEFAULTS_ONLY, valid, write);
        }

        internal static int ho()
        {
            return Matching().Count;
        }

        internal static int hn()
        {
            return selectedDevNum;
        }

        internal static int hq(int devNum)
        {
            // With two matches, 0 and 1 are valid. With none, the bound is -1, so every number
            // fails and the selection stays as it was.
            if (!In(devNum, Matching().Count - 1))
            {
                return OUT_OF_RANGE;
            }

            selectedDevNum = devNum;
            return SUCCESS;
        }

        internal static bool ht()
        {
            return Selected() != null;
        }

        internal static int hh(sbyte* accessPassword)
        {
            var password = new string(accessPassword);
            // The chip accepts only when its flash is password protected and the text matches
            // exactly, so an unprotected chip answers -3. Acceptance lasts until hc resets the
            // chip.
            return OnChip(chip => chip.EnterPassword(password) ? SUCCESS : REFUSED);
        }

        internal static int hk()
        {
            return OnChip(chip =>
            {
                chip.I2cBusy = false;
                return SUCCESS;
            });
        }

        internal static int hc()
        {
            return OnChip(chip =>
            {
                // Reset copies flash over RAM and clears the entered password, so a new VID/PID
                // takes effect and the chip can drop out of Matching.
                chip.Reset();
                return SUCCESS;
            });
        }

        internal static int he()
        {
            return OnChip(chip =>
            {
                chip.Interrupt = false;
                return SUCCESS;
            });
        }

        internal static int hf(byte pinNumber)
        {
            // The pin range is checked before the chip lookup; the result is the stored pin byte.
            return In(pinNumber, LAST_GP_PIN) ? OnChip(chip => chip.Pins[pinNumber]) : OUT_OF_RANGE;
        }

        internal static int hg(byte pinNumber, byte pinValue)
        {
            // The pin value must be 0 or 1.
            if (!In(pinNumber, LAST_GP_PIN) || !In(pinValue, 1))
            {
                return OUT_OF_RANGE;
            }

            return OnChip(chip =>
            {
                chip.Pins[pinNumber] = pinValue;
                return SUCCESS;
            });
        }

        internal static int ij(char* serialNumber)
        {
            // new string(char*) reads UTF-16 up to the terminator, so non-ASCII text such as é is
            // kept as written.
            var text = new string(serialNumber);
            return Set(text.Length <= MAX_STRING_LENGTH, settings => settings.SerialNumber = text);
        }

        internal static int ie(char* manufacturer)
        {
            var text = new string(manufacturer);
            return Set(text.Length <= MAX_STRING_LENGTH, settings => settings.Manufacturer = text);
        }

        internal static int ih(char* product)
        {
            var text = new string(product);
            return Set(text.Length <= MAX_STRING_LENGTH, settings => settings.Product = text);
        }

        internal static int ik()
        {
            return Get(settings => settings.SerialNumberEnumeration ? 1 : 0);
        }

        internal static int il(bool enable)
        {
            return Set(true, settings => settings.SerialNumberEnumeration = enable);
        }

        internal static long hu()
        {
            // The uint ID is cast to int and widened to long; hw stores only IDs up to 0xFFFF.
            return Get(settings => (int)settings.Vid);
        }

        internal static long hv()
        {
            return Get(settings => (int)settings.Pid);
        }

        internal static int hw(uint vid, uint pid)
        {
            // Both IDs must be in 0..0xFFFF, and one bad ID rejects both. They go only to flash,
            // so matching sees them after hc.
            return Set(In(vid, 0xFFFF) && In(pid, 0xFFFF), settings =>
            {
                settings.Vid = vid;
                settings.Pid = pid;
            });
        }

        internal static int hx()
        {
            return Get(settings => settings.PowerSource);
        }

        internal static int hy(int powerSource)
        {
            return Set(In(powerSource, 1), settings => settings.PowerSource = powerSource);
        }

        internal static int hz()
        {
            return Get(settings => settings.RemoteWakeup ? 1 : 0);
        }

        internal static int ia(bool remoteWakeupEnable)
        {
            return Set(true, settings => settings.RemoteWakeup = remoteWakeupEnable);
        }

        internal static int ib()
        {
            return Get(settings => settings.Current);
        }

        internal static int ic(int current)
        {
            // Accepted range 0..500.
            return Set(In(current, 500), settings => settings.Current = current);
        }

        internal static int im()
        {
            return Get(settings => settings.Protection);
        }

        internal static int io()
        {
            // Clearing protection is itself a flash write: it needs an accepted password when
            // protected and is always refused when locked.
            return Set(true, settings => settings.Protection = 0);
        }

        internal static int ip()
        {
            // Once Protection is 2, WriteFlash refuses every later flash write, including io and
            // this routine.
            return Set(true, settings => settings.Protection = PERMANENTLY_LOCKED);
        }

        internal static int iq(sbyte* newPassword)
        {
            // A null pointer becomes a null password, which fails the validity check and gives -2.
            var password = newPassword == null ? null : new string(newPassword);
            return Set(password != null && password.Length <= MAX_PASSWORD_LENGTH, settings =>
            {
                // Protection and password are stored in one flash write. Unless a password was
                // accepted since the last reset, later flash writes are refused until hh accepts
                // the new one.
                settings.Protection = PASSWORD_PROTECTED;
                settings.Password = password;
            });
        }

        internal static int iz(int which, byte pinNumber)
        {
            return In(pinNumber, LAST_GP_PIN) ? Get(which, settings => settings.GpDirection[pinNumber]) : OUT_OF_RANGE;
        }

        internal static int ja(int which, byte pinNumber, byte direction)
        {
            // The pin (0..3) and the direction (0 or 1) are both checked before which picks the
            // copies.
            return Set(which, In(pinNumber, LAST_GP_PIN) && In(direction, 1), settings => settings.GpDirection[pinNumber] = direction);
        }

        internal static int jb()
        {
            return Get(settings => settings.DacReference);
        }

        internal static int jc(int vRefValue)
        {
            return Set(In(vRefValue, 3), settings => settings.DacReference = vRefValue);
        }

        internal static int jd()
        {
            return Get(settings => settings.DacValue);
        }

        internal static int je(int dacValue)
        {
            // The DAC value range is 0..31; the DAC and ADC references take 0..3.
            return Set(In(dacValue, 31), settings => settings.DacValue = dacValue);
        }

        internal static int jf()
        {
            return Get(settings => settings.AdcReference);
        }

        internal static int jg(int vRefValue)
        {
            return Set(In(vRefValue, 3), settings => settings.AdcReference = vRefValue);
        }

        internal static int ir(int which)
        {
            return Get(which, settings => settings.InterruptMode);
        }

        internal static int it(int which, int interruptPinMode)
        {
            // The interrupt mode range is 0..3.
            return Set(which, In(interruptPinMode, 3), settings => settings.InterruptMode = interruptPinMode);
        }

        internal static int iu(int which)
        {
            return Get(which, settings => settings.ClockDivider);
        }

        internal static int iv(int which)
        {
            return Get(which, settings => settings.DutyCycle);
        }

        internal static int iw(int which, int clockDivider, int dutyCycle)
        {
            // Divider 0..7 and duty cycle 0..3 are stored in one write, so one bad value rejects
            // both.
            return Set(which, In(clockDivider, 7) && In(dutyCycle, 3), settings =>
            {
                settings.ClockDivider = clockDivider;
                settings.DutyCycle = dutyCycle;
            });
        }

        /// <summary>
        /// InitialValues holds LedUartTx, LedUartRx, LedI2c, Sspnd and Usbcfg, in that order.
        /// </summary>
        private static int GetInitial(int index)
        {
            return Get(settings => settings.InitialValues[index]);
        }

        private static int SetInitial(int index, int value)
        {
            // Each initial pin value must be 0 or 1.
            return Set(In(value, 1), settings => settings.InitialValues[index] = value);
        }

        internal static int jh()
        {
            return GetInitial(0);
        }

        internal static int ji(int value)
        {
            return SetInitial(0, value);
        }

        internal static int jj()
        {
            return GetInitial(1);
        }

        internal static int jk(int value)
        {
            return SetInitial(1, value);
        }

        internal static int jl()
        {
            return GetInitial(2);
        }

        internal static int jm(int value)
        {
            return SetInitial(2, value);
        }

        internal static int jn()
        {
            return GetInitial(3);
        }

        internal static int jo(int value)
        {
            return SetInitial(3, value);
        }

        internal static int jp()
        {
            return GetInitial(4);
        }

        internal static int jq(int value)
        {
            return SetInitial(4, value);
        }

        /// <summary>
        /// Writes the two-character firmware revision and a terminating 0; with no selected chip,
        /// only the 0.
        /// </summary>
        internal static void hr(sbyte* buffer)
        {
            var chip = Selected();
            // With no chip, length is 0 and the loop is skipped.
            var length = chip == null ? 0 : chip.Firmware.Length;
            for (var i = 0; i < length; i++)
            {
                buffer[i] = (sbyte)chip.Firmware[i];
            }

            // The terminator goes at buffer[length], so buffer needs Firmware.Length + 1 bytes;
            // for "B2" that is three.
            buffer[length] = 0;
        }
    }
}
