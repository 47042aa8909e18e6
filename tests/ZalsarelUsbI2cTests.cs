/*
 * Checks the device API against chips placed in Chip.Attached. It covers selection among matching
 * chips, the -1, -2 and -3 status codes, which copy a write reaches, flash protection and reset.
 * Each test starts with an empty Chip.Attached and builds a device through Plug. It then asserts
 * on return values and directly on the chips' Flash, Ram and Pins.
 */
using MCP2221;
using Xunit;

public class ZalsarelUsbI2cTests
{
    private static readonly int CURRENT = DllConstants.CURRENT_SETTINGS_ONLY;
    private static readonly int PWRUP = DllConstants.PWRUP_DEFAULTS_ONLY;
    private static readonly int BOTH = DllConstants.BOTH;

    public ZalsarelUsbI2cTests()
    {
        // Chip.Attached is static, so it is cleared to stop chips from an earlier test being
        // counted.
        Chip.Attached.Clear();
    }

    private static ZalsarelUsbI2c Plug(params Chip[] chips)
    {
        Chip.Attached.AddRange(chips);
        var device = new ZalsarelUsbI2c();
        // The result is not checked. With no chips, SelectDev(0) gives -2 and nothing is selected,
        // which the no-chip test relies on.
        device.Management.SelectDev(0);
        return device;
    }

    [Fact]
    public void SelectDevPicksAmongChipsWithTheSearchedIds()
    {
        var first = new Chip();
        var second = new Chip();
        var other = new Chip();
        // Only the RAM VID decides matching, so `other` is skipped, and the matches are first and
        // second, in that order.
        other.Ram.Vid = 7;
        var device = Plug(first, other, second);
        Assert.Equal(2, device.Management.GetDevCount());
        Assert.Equal(0, device.Management.SelectDev(1));
        // Index 2 is past the two matches, so the call fails and the selection stays at 1, as the
        // next assertion shows.
        Assert.Equal(-2, device.Management.SelectDev(2));
        Assert.Equal(1, device.Management.GetSelectedDevNum());
        Assert.True(device.Settings.GetConnectionStatus());
        Assert.Equal(0, device.Settings.SetDacValue(9));
        // The write reaches only `second`, the chip at selected index 1.
        Assert.Equal(new[] { 0, 9 }, new[] { first.Flash.DacValue, second.Flash.DacValue });
        // A device built for VID 7 and PID 221 finds only `other`.
        Assert.Equal(1, new ZalsarelUsbI2c(7, 221).Management.GetDevCount());
    }

    [Fact]
    public void EveryCallGivesMinusOneWithoutASelectedChip()
    {
        var device = Plug();
        Assert.False(device.Settings.GetConnectionStatus());
        // With no chip, only the terminator is written, so the firmware string is empty.
        Assert.Equal("", device.Settings.GetFirmwareVersion());
        Assert.All(new long[]
        {
            device.Functions.ResetDevice(), device.Functions.ReadGpioPinValue(0), device.Functions.EnterAccessPassword("x"),
            device.Settings.GetUsbVid(), device.Settings.SetDacValue(1), device.Settings.GetGpPinDirection(CURRENT, 0),
            device.Settings.SetInterruptPinMode(BOTH, 1),
        }, result => Assert.Equal(-1, result));
    }

    [Fact]
    public void FunctionsDriveTheChip()
    {
        // Both flags start set, so the final assertion shows the calls cleared them.
        var chip = new Chip { Interrupt = true, I2cBusy = true };
        var functions = Plug(chip).Functions;
        Assert.Equal(0, functions.WriteGpioPinValue(3, 1));
        Assert.Equal(1, functions.ReadGpioPinValue(3));
        Assert.Equal(0, functions.ClearInterruptPinState());
        Assert.Equal(0, functions.StopI2cDataTransfer());
        // Only pin 3 was written, so the other three pins keep their initial 0.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, chip.Pins);
        Assert.False(chip.Interrupt || chip.I2cBusy);
    }

    [Fact]
    public void PowerUpSettingsReadBackWhatWasWritten()
    {
        var chip = new Chip();
        var settings = Plug(chip).Settings;
        Assert.All(new[]
        {
            settings.SetSerialNumberEnumerationEnable(true), settings.SetUsbVidPid(0xFFFF, 0x1234), settings.SetUsbPowerSource(1),
            settings.SetUsbRemoteWakeupEnable(true), settings.SetUsbCurrentRequirement(500), settings.SetDacVoltageReference(3),
            settings.SetDacValue(31), settings.SetAdcVoltageReference(2), settings.SetInitialPinValueLedUartTx(1),
            settings.SetInitialPinValueLedUartRx(0), settings.SetInitialPinValueLedI2c(1), settings.SetInitialPinValueSspnd(0),
            settings.SetInitialPinValueUsbcfg(1),
        }, result => Assert.Equal(0, result));
        // Each value read back equals the one written, from 1 for enumeration down to 1 for
        // Usbcfg.
        Assert.Equal(new long[] { 1, 0xFFFF, 0x1234, 1, 1, 500, 3, 31, 2, 1, 0, 1, 0, 1 }, new[]
        {
            settings.GetSerialNumberEnumerationEnable(), settings.GetUsbVid(), settings.GetUsbPid(), settings.GetUsbPowerSource(),
            settings.GetUsbRemoteWakeupEnable(), settings.GetUsbCurrentRequirement(), settings.GetDacVoltageReference(),
            settings.GetDacValue(), settings.GetAdcVoltageReference(), settings.GetInitialPinValueLedUartTx(),
            settings.GetInitialPinValueLedUartRx(), settings.GetInitialPinValueLedI2c(), settings.GetInitialPinValueSspnd(),
            settings.GetInitialPinValueUsbcfg(),
        });
        // The initial values land in flash in the order LedUartTx, LedUartRx, LedI2c, Sspnd,
        // Usbcfg.
        Assert.Equal(new[] { 1, 0, 1, 0, 1 }, chip.Flash.InitialValues);
        // The single-copy setters wrote only flash, so the RAM power source keeps its default 0.
        Assert.Equal(0, chip.Ram.PowerSource);
        Assert.Equal(chip.Firmware, settings.GetFirmwareVersion());
        settings.Dispose();
        // A second Dispose must not throw.
        settings.Dispose();
    }

    [Fact]
    public void StringSettingsReachTheChipAsWritten()
    {
        var chip = new Chip();
        var settings = Plug(chip).Settings;
        // Non-ASCII characters must reach the chip unchanged.
        Assert.Equal(0, settings.SetSerialNumber("ABC-é"));
        Assert.Equal(0, settings.SetUsbStringManufacturer("Zalsarel ü"));
        // Exactly 30 characters is accepted; the range test shows 31 is rejected.
        Assert.Equal(0, settings.SetUsbStringDescriptor(new string('ß', 30)));
        Assert.Equal(new[] { "ABC-é", "Zalsarel ü", new string('ß', 30) }, new[] { chip.Flash.SerialNumber, chip.Flash.Manufacturer, chip.Flash.Product });
    }

    [Fact]
    public void ArgumentsOutOfRangeGiveMinusTwoAndChangeNothing()
    {
        var chip = new Chip();
        var device = Plug(chip);
        var settings = device.Settings;
        // Each call is rejected before touching the chip. GetInterruptPinMode(BOTH) fails because
        // a read takes one copy, and 3 is no valid which value.
        Assert.All(new[]
        {
            device.Functions.ReadGpioPinValue(4), device.Functions.WriteGpioPinValue(4, 0), device.Functions.WriteGpioPinValue(0, 2),
            settings.SetSerialNumber(new string('a', 31)), settings.SetUsbStringManufacturer(new string('a', 31)),
            settings.SetUsbStringDescriptor(new string('a', 31)), settings.SetUsbVidPid(0x10000, 1), settings.SetUsbVidPid(1, 0x10000),
            settings.SetUsbPowerSource(2), settings.SetUsbCurrentRequirement(501),
            settings.SetFlashPasswordProtection(null), settings.SetFlashPasswordProtection("123456789"),
            settings.SetDacVoltageReference(4), settings.SetDacValue(32), settings.SetAdcVoltageReference(4),
            settings.SetInitialPinValueSspnd(2),
            settings.GetGpPinDirection(CURRENT, 4), settings.SetGpPinDirection(BOTH, 4, 0), settings.SetGpPinDirection(BOTH, 0, 2),
            settings.SetInterruptPinMode(BOTH, 4), settings.SetClockPinConfiguration(BOTH, 8, 0), settings.SetClockPinConfiguration(BOTH, 0, 4),
            settings.GetInterruptPinMode(BOTH), settings.GetClockPinDividerValue(3), settings.SetInterruptPinMode(3, 0),
            device.Management.SelectDev(-1),
        }, result => Assert.Equal(-2, result));
        // The rejected calls left protection off and the VID at its default.
        Assert.Equal(0, chip.Flash.Protection);
        Assert.Equal(new Chip().Flash.Vid, chip.Flash.Vid);
    }

    [Fact]
    public void WhichChoosesTheCurrentOrPowerUpCopyOrBoth()
    {
        var settings = Plug(new Chip()).Settings;
        Assert.Equal(0, settings.SetGpPinDirection(CURRENT, 2, 1));
        Assert.Equal(0, settings.SetInterruptPinMode(PWRUP, 3));
        Assert.Equal(0, settings.SetClockPinConfiguration(BOTH, 5, 2));
        // Tracing the writes: CURRENT put direction 1 only in RAM (1, 0). PWRUP put mode 3 only in
        // flash (0, 3). BOTH put divider 5 and duty 2 in both copies.
        Assert.Equal(new[] { 1, 0, 0, 3, 5, 5, 2, 2 }, new[]
        {
            settings.GetGpPinDirection(CURRENT, 2), settings.GetGpPinDirection(PWRUP, 2),
            settings.GetInterruptPinMode(CURRENT), settings.GetInterruptPinMode(PWRUP),
            settings.GetClockPinDividerValue(CURRENT), settings.GetClockPinDividerValue(PWRUP),
            settings.GetClockPinDutyCycle(CURRENT), settings.GetClockPinDutyCycle(PWRUP),
        });
    }

    [Fact]
    public void PasswordProtectedFlashTakesWritesOnlyAfterThePasswordUntilReset()
    {
        var device = Plug(new Chip());
        var settings = device.Settings;
        // The flash is not yet protected, so even a password is refused with -3.
        Assert.Equal(-3, device.Functions.EnterAccessPassword(""));
        Assert.Equal(0, settings.SetFlashPasswordProtection("secret"));
        Assert.Equal(1, settings.GetFlashProtectionState());
        // Setting protection did not mark a password as entered, so the next flash write is
        // refused.
        Assert.Equal(-3, settings.SetUsbPowerSource(1));
        // The comparison is case-sensitive.
        Assert.Equal(-3, device.Functions.EnterAccessPassword("Secret"));
        Assert.Equal(0, device.Functions.EnterAccessPassword("secret"));
        Assert.Equal(0, settings.SetUsbPowerSource(1));
        // Reset clears the entered password, so clearing protection is refused until it is entered
        // again.
        Assert.Equal(0, device.Functions.ResetDevice());
        Assert.Equal(-3, settings.SetFlashProtectionOff());
        Assert.Equal(0, device.Functions.EnterAccessPassword("secret"));
        Assert.Equal(0, settings.SetFlashProtectionOff());
        Assert.Equal(0, settings.GetFlashProtectionState());
    }

    [Fact]
    public void LockedFlashRefusesEveryWriteAndABothWriteChangesNeitherCopy()
    {
        var settings = Plug(new Chip()).Settings;
        Assert.Equal(0, settings.SetFlashPermanentLock());
        Assert.Equal(2, settings.GetFlashProtectionState());
        Assert.Equal(-3, settings.SetFlashProtectionOff());
        // The flash write is refused before RAM is touched, so the current divider stays 0.
        Assert.Equal(-3, settings.SetClockPinConfiguration(BOTH, 5, 2));
        Assert.Equal(0, settings.GetClockPinDividerValue(CURRENT));
        // A current-only write skips the flash check and succeeds despite the lock.
        Assert.Equal(0, settings.SetClockPinConfiguration(CURRENT, 5, 2));
    }

    [Fact]
    public void ResetReloadsCurrentSettingsAndAppliesANewVidPid()
    {
        var chip = new Chip();
        var device = Plug(chip);
        Assert.Equal(0, device.Settings.SetGpPinDirection(PWRUP, 0, 1));
        Assert.Equal(0, device.Settings.SetUsbVidPid(0x1234, 0x5678));
        // Both writes went only to flash, so the current direction is still 0.
        Assert.Equal(0, device.Settings.GetGpPinDirection(CURRENT, 0));
        Assert.Equal(0, device.Functions.ResetDevice());
        // Reset copied the new IDs into RAM, so the chip no longer matches the default search.
        Assert.False(device.Settings.GetConnectionStatus());
        var renamed = new ZalsarelUsbI2c(0x1234, 0x5678);
        Assert.Equal(1, renamed.Management.GetDevCount());
        // Reset also copied the power-up direction 1 into the current copy.
        Assert.Equal(1, renamed.Settings.GetGpPinDirection(CURRENT, 0));
    }
}
