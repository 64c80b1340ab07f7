/*
 * Builds a machine ID by hashing the Windows MachineGuid, machine name, OS version string and
 * processor identifier joined with "|", then grouping the hash; a change to any of them gives a
 * different ID.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using TicketPrinterAgent.Helpers;

namespace TicketPrinterAgent.Services;

public class MachineFingerprintService
{
    public string GetMachineId()
    {
        var machineGuid = GetWindowsMachineGuid();

        var rawValue = string.Join("|",
            machineGuid,
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "UNKNOWN_PROCESSOR"
        );

        var hash = CryptoHelper.ComputeSha256(rawValue);

        return FormatMachineId(hash);
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or any read error gives a fixed placeholder, so an ID is still
            // produced from the other values.
            return key?.GetValue("MachineGuid")?.ToString() ?? "UNKNOWN_MACHINE_GUID";
        }
        catch
        {
            return "UNKNOWN_MACHINE_GUID";
        }
    }

    /// <summary>
    /// Upper-cased; under 32 characters it is returned whole, otherwise only the first 24
    /// characters remain, as six dash-joined groups of four.
    /// </summary>
    private static string FormatMachineId(string hash)
    {
        var compact = hash.ToUpperInvariant();

        if (compact.Length < 32)
        {
            return compact;
        }

        var parts = new[]
        {
            compact.Substring(0, 4),
            compact.Substring(4, 4),
            compact.Substring(8, 4),
            compact.Substring(12, 4),
            compact.Substring(16, 4),
            compact.Substring(20, 4)
        };

        return string.Join("-", parts);
    }
}
