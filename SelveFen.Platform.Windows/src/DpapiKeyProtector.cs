using System.Security.Cryptography;
using SelveFen.Core.Abstractions;

namespace SelveFen.Platform.Windows;

/// <summary>
/// The production key protector: DPAPI for the current user, so the vault's master key file can
/// only be unwrapped by the same Windows account.
/// </summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    public byte[] Protect(byte[] keyMaterial) =>
        ProtectedData.Protect(keyMaterial, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] protectedKeyMaterial) =>
        ProtectedData.Unprotect(protectedKeyMaterial, null, DataProtectionScope.CurrentUser);
}
