// A stand-in for the USB-to-I2C bridge chip, which this machine does not have. A chip is plugged in
// by adding it to Chip.Attached; it keeps its power-up settings in Flash and its current ones in Ram.
namespace MCP2221
{
    public class ChipSettings
    {
        public uint Vid = 1240u;

        public uint Pid = 221u;

        public string SerialNumber;

        public string Manufacturer;

        public string Product;

        public string Password;

        public bool SerialNumberEnumeration;

        public bool RemoteWakeup;

        public int PowerSource;

        public int Current;

        public int DacReference;

        public int DacValue;

        public int AdcReference;

        public int InterruptMode;

        public int ClockDivider;

        public int DutyCycle;

        public int Protection;

        public byte[] GpDirection = new byte[4];

        /// <summary>
        /// LedUartTx, LedUartRx, LedI2c, Sspnd and Usbcfg, in that order.
        /// </summary>
        public int[] InitialValues = new int[5];

        public ChipSettings Copy()
        {
            var copy = (ChipSettings)MemberwiseClone();
            copy.GpDirection = (byte[])GpDirection.Clone();
            copy.InitialValues = (int[])InitialValues.Clone();
            return copy;
        }
    }

    public class Chip
    {
        private const int PASSWORD_PROTECTED = 1;

        private const int PERMANENTLY_LOCKED = 2;

        public static System.Collections.Generic.List<Chip> Attached = new System.Collections.Generic.List<Chip>();

        public ChipSettings Flash = new ChipSettings();

        public ChipSettings Ram = new ChipSettings();

        public byte[] Pins = new byte[4];

        public bool Interrupt;

        public bool I2cBusy;

        public string Firmware = "B2";

        private bool passwordEntered;

        public void Reset()
        {
            Ram = Flash.Copy();
            passwordEntered = false;
        }

        public bool EnterPassword(string password)
        {
            var accepted = Flash.Protection == PASSWORD_PROTECTED && password == Flash.Password;
            passwordEntered |= accepted;
            return accepted;
        }

        public bool WriteFlash(System.Action<ChipSettings> write)
        {
            if (Flash.Protection == PERMANENTLY_LOCKED || (Flash.Protection == PASSWORD_PROTECTED && !passwordEntered))
            {
                return false;
            }

            write(Flash);
            return true;
        }
    }
}
