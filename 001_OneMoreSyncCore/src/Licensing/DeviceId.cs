/*
 * Builds a device identifier for licence activation. Current reads MachineGuid from the 64-bit
 * registry view once and hands it to FromMachineGuid, which hashes it with a fixed prefix. A
 * missing value or a registry failure gives an empty id. MachineName supplies the capped computer
 * name.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.Core.Licensing;

public static class DeviceId
{
    private const int MaxNameLength = 64;

    /// <summary>SHA256 of the prefixed, trimmed machine GUID, as lower-case hex.</summary>
    public static string FromMachineGuid(string machineGuid)
    {
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            return "";
        }
        // Trimming makes " x " and "x" hash alike, and the prefix salts the input; the 32-byte
        // digest becomes 64 hex characters.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("one-more-sync:" + machineGuid.Trim()));
        return Convert.ToHexStringLower(hash);
    }

    public static string Current()
    {
        return CachedCurrent.Value;
    }

    /// <summary>
    /// The machine name sent with an activation, trimmed and capped in length.
    /// </summary>
    public static string MachineName()
    {
        string name = Environment.MachineName.Trim();
        // A 70-character name keeps its first 64 characters.
        return name.Length <= MaxNameLength ? name : name[..MaxNameLength];
    }

    /// <summary>
    /// Lazy runs this once per process, so later calls reuse the result, even an empty one.
    /// </summary>
    private static readonly Lazy<string> CachedCurrent = new(() =>
    {
        string? machineGuid = null;
        try
        {
            using RegistryKey? hive = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The as cast yields null when the value is absent or not a string, which
            // FromMachineGuid turns into an empty id.
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (AppRegistry.IsRegistryFailure(ex))
        {
            // The id stays empty when the registry cannot be read.
        }
        return FromMachineGuid(machineGuid!);
    });
}
