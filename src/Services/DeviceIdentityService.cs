/*
 * Builds an identifier for this machine and Windows user by hashing a fixed prefix, the registry
 * MachineGuid and the user's SID with SHA-256, returned as 64 uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace MelviVia.Windows.Services;

public static class DeviceIdentityService
{
    public static string GetDeviceId()
    {
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            "")?.ToString() ?? "";
        var windowsUser = WindowsIdentity.GetCurrent().User?.Value ?? "";
        var raw = Encoding.UTF8.GetBytes($"MelviVia|{machineGuid}|{windowsUser}");
        return Convert.ToHexString(SHA256.HashData(raw));
    }
}
