/*
 * Both methods return a fresh clone of the input array, so callers may overwrite or zero the
 * result without touching the input; a null argument throws NullReferenceException.
 */
using SelveFen.Core.Abstractions;

namespace SelveFen.Core.Vault;

/// <summary>
/// Pass-through key protector for the file backend: returns an unchanged copy of the
/// key material in both directions, so it gives no protection. NEVER wire this into production.
/// </summary>
public sealed class FileKeyProtector : IKeyProtector
{
    public byte[] Protect(byte[] keyMaterial) => (byte[])keyMaterial.Clone();

    public byte[] Unprotect(byte[] protectedKeyMaterial) => (byte[])protectedKeyMaterial.Clone();
}
