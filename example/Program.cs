/*
 * Attaches one default chip, prints the device count and firmware, writes and reads back a few
 * settings and a GP pin, then disposes the three groups and the device.
 */
using System;
using MCP2221;

// Plugs one stand-in chip in, then drives it through the library as a program would.
Chip.Attached.Add(new Chip());
var device = new ZalsarelUsbI2c();
Console.WriteLine($"devices: {device.Management.GetDevCount()}");
Console.WriteLine($"firmware: {device.Settings.GetFirmwareVersion()}");

device.Settings.SetUsbCurrentRequirement(250);
device.Settings.SetDacValue(17);
// BOTH writes the flash copy and then the RAM copy, so the current-copy divider read below prints
// 3.
device.Settings.SetClockPinConfiguration(DllConstants.BOTH, 3, 2);
Console.WriteLine($"current requirement: {device.Settings.GetUsbCurrentRequirement()} mA");
Console.WriteLine($"DAC value: {device.Settings.GetDacValue()}");
Console.WriteLine($"clock divider: {device.Settings.GetClockPinDividerValue(DllConstants.CURRENT_SETTINGS_ONLY)}");
device.Functions.WriteGpioPinValue(1, 1);
Console.WriteLine($"GP1: {device.Functions.ReadGpioPinValue(1)}");

device.Functions.Dispose();
device.Settings.Dispose();
device.Management.Dispose();
device.Dispose();
