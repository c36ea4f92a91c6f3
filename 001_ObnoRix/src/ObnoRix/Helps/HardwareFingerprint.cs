/*
 * Builds a machine identifier from the first non-blank of four sources, tried in order: the
 * MachineGuid value from the 64-bit registry view, a WMI disk serial, the MAC address of the
 * fastest active non-virtual adapter, and finally the machine name with the user domain. Each
 * reader catches its own exceptions and returns an empty string, so a failing source hands over to
 * the next one. The chosen value is trimmed, salted with a fixed prefix and hashed with SHA-256.
 * The result is uppercase hex after a fixed tag, which makes it 68 characters long.
 */
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObnoRix.Helps;

public static class HardwareFingerprint
{
    public static string GetMachineId()
    {
        string source = GetMachineGuid();
        if (string.IsNullOrWhiteSpace(source)) source = GetHddSerial();
        if (string.IsNullOrWhiteSpace(source)) source = GetPrimaryMac();
        if (string.IsNullOrWhiteSpace(source)) source = $"{Environment.MachineName}|{Environment.UserDomainName}";
        var bytes = Encoding.UTF8.GetBytes($"BelbeVan|JALDATEC_PRO|{source.Trim()}");
        return "XTP-" + Convert.ToHexString(SHA256.HashData(bytes));
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    private static string GetHddSerial()
    {
        // Win32_PhysicalMedia is queried only when Win32_DiskDrive throws or yields no non-blank
        // serial; the first non-blank serial found wins.
        foreach (var query in new[] { "SELECT SerialNumber FROM Win32_DiskDrive", "SELECT SerialNumber FROM Win32_PhysicalMedia" })
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject drive in searcher.Get())
                    using (drive)
                    {
                        var serial = drive["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(serial)) return serial;
                    }
            }
            catch { }
        }
        return string.Empty;
    }

    private static string GetPrimaryMac()
    {
        try
        {
            // Loopback, tunnel and adapters with "Virtual" in their name or description are
            // skipped, and the fastest remaining one with a non-empty address is used.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .Where(adapter => adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
                .Where(adapter => !adapter.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                .Where(adapter => !adapter.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(adapter => adapter.Speed)
                .Select(adapter => adapter.GetPhysicalAddress().ToString())
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
