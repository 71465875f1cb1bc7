using System.Security.Cryptography;
using PolyNumerics = System.Numerics.BigInteger;

namespace SelveFen.Core.Crypto;

/// <summary>
/// Curve25519 Diffie-Hellman (RFC 7748) — WireGuard's key agreement. The Montgomery
/// ladder follows RFC 7748 §5 (scalar clamping and scalar multiplication).
///
/// Arithmetic runs on the BCL's System.Numerics.BigInteger because .NET has no native
/// fixed 256-bit type (2^255 − 19 arithmetic overflows every fixed-width integer .NET offers).
/// The public API takes and returns plain little-endian bytes.
/// </summary>
public static class X25519
{
	// p = 2^255 − 19
	static readonly PolyNumerics P = (PolyNumerics.One << 255) - 19;
	static readonly PolyNumerics a24 = 121665;

	/// <summary>Little-endian 32-byte decode (unsigned: pad with a zero byte).</summary>
	static PolyNumerics LeB(byte[] b)
	{
		byte[] tmp = new byte[33];
		for (int i = 0; i < 32; i++) tmp[i] = b[i];
		return new PolyNumerics(tmp);
	}

	/// <summary>Little-endian 32-byte encode of a residue in [0, 2^255).</summary>
	static byte[] BLe(PolyNumerics v)
	{
		byte[] bi = v.ToByteArray();
		var o = new byte[32];
		for (int i = 0; i < 32 && i < bi.Length; i++) o[i] = bi[i];
		return o;
	}

	/// <summary>RFC 7748 cswap: a mask of the swap bit, with no branch on the secret scalar.</summary>
	static void Cswap(ref PolyNumerics a, ref PolyNumerics b, int sw)
	{
		PolyNumerics dummy = (a ^ b) & -sw;
		a ^= dummy;
		b ^= dummy;
	}

	/// <summary>Scalar multiplication: clamps the scalar, decodes u, runs the ladder.</summary>
	public static byte[] ScalarMult(byte[] scalar, byte[] u)
	{
		byte[] k = (byte[])scalar.Clone();
		k[0] &= 248;
		k[31] &= 127;
		k[31] |= 64;
		PolyNumerics kInt = LeB(k);
		// RFC 7748 §5: the top bit of the u-coordinate is masked before use.
		PolyNumerics xi = (LeB(u) & ((PolyNumerics.One << 255) - 1)) % P;

		PolyNumerics x1 = xi, x2 = 1, z2 = 0, x3 = xi, z3 = 1;
		int swap = 0;
		for (int t = 254; t >= 0; t--)
		{
			int kt = (int)((kInt >> t) & 1);
			swap ^= kt;
			Cswap(ref x2, ref x3, swap);
			Cswap(ref z2, ref z3, swap);
			swap = kt;

			PolyNumerics A = (x2 + z2) % P;
			PolyNumerics AA = A * A % P;
			PolyNumerics B = (x2 - z2 + P) % P;
			PolyNumerics BB = B * B % P;
			PolyNumerics E = (AA - BB + P) % P;
			PolyNumerics C = (x3 + z3) % P;
			PolyNumerics D = (x3 - z3 + P) % P;
			PolyNumerics da = D * A % P;
			PolyNumerics cb = C * B % P;
			PolyNumerics x3n = (da + cb) % P;
			PolyNumerics z3n = (da - cb + P) % P;
			x3 = x3n * x3n % P;
			z3 = xi * z3n % P * z3n % P;
			x2 = AA * BB % P;
			PolyNumerics z2n = (AA + a24 * E % P) % P;
			z2 = E * z2n % P;
		}
		Cswap(ref x2, ref x3, swap);
		Cswap(ref z2, ref z3, swap);

		// x2 / z2 = x2 * z2^(p-2) (Fermat inversion)
		PolyNumerics inv = PolyNumerics.ModPow(z2, P - 2, P);
		return BLe(x2 * inv % P);
	}

	/// <summary>
	/// X25519 keypair. The 32-byte private scalar comes from RandomNumberGenerator.Create();
	/// the public key is the scalar multiplied with the base point u=9.
	/// </summary>
	public static void KeyPair(out byte[] priv, out byte[] pub)
	{
		priv = new byte[32];
		System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(priv);
		var bp = new byte[32];
		bp[0] = 9;
		pub = ScalarMult(priv, bp);
	}

}
