using System.Numerics;
using System.Security.Cryptography;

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
	static readonly BigInteger P = (BigInteger.One << 255) - 19;
	static readonly BigInteger a24 = 121665;

	/// <summary>Little-endian 32-byte decode (unsigned: pad with a zero byte).</summary>
	static BigInteger FromLittleEndian(byte[] b)
	{
		byte[] tmp = new byte[33];
		for (int i = 0; i < 32; i++) tmp[i] = b[i];
		return new BigInteger(tmp);
	}

	/// <summary>Little-endian 32-byte encode of a residue in [0, 2^255).</summary>
	static byte[] ToLittleEndian(BigInteger v)
	{
		byte[] bi = v.ToByteArray();
		var o = new byte[32];
		for (int i = 0; i < 32 && i < bi.Length; i++) o[i] = bi[i];
		return o;
	}

	/// <summary>RFC 7748 cswap: a mask of the swap bit, with no branch on the secret scalar.</summary>
	static void Cswap(ref BigInteger a, ref BigInteger b, int sw)
	{
		BigInteger dummy = (a ^ b) & -sw;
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
		BigInteger kInt = FromLittleEndian(k);
		// RFC 7748 §5: the top bit of the u-coordinate is masked before use.
		BigInteger xi = (FromLittleEndian(u) & ((BigInteger.One << 255) - 1)) % P;

		BigInteger x2 = 1, z2 = 0, x3 = xi, z3 = 1;
		int swap = 0;
		for (int t = 254; t >= 0; t--)
		{
			int kt = (int)((kInt >> t) & 1);
			swap ^= kt;
			Cswap(ref x2, ref x3, swap);
			Cswap(ref z2, ref z3, swap);
			swap = kt;

			BigInteger A = (x2 + z2) % P;
			BigInteger AA = A * A % P;
			BigInteger B = (x2 - z2 + P) % P;
			BigInteger BB = B * B % P;
			BigInteger E = (AA - BB + P) % P;
			BigInteger C = (x3 + z3) % P;
			BigInteger D = (x3 - z3 + P) % P;
			BigInteger da = D * A % P;
			BigInteger cb = C * B % P;
			BigInteger x3n = (da + cb) % P;
			BigInteger z3n = (da - cb + P) % P;
			x3 = x3n * x3n % P;
			z3 = xi * z3n % P * z3n % P;
			x2 = AA * BB % P;
			BigInteger z2n = (AA + a24 * E % P) % P;
			z2 = E * z2n % P;
		}
		Cswap(ref x2, ref x3, swap);
		Cswap(ref z2, ref z3, swap);

		// x2 / z2 = x2 * z2^(p-2) (Fermat inversion)
		BigInteger inv = BigInteger.ModPow(z2, P - 2, P);
		return ToLittleEndian(x2 * inv % P);
	}

	/// <summary>
	/// X25519 keypair. The 32-byte private scalar comes from RandomNumberGenerator.Create();
	/// the public key is the scalar multiplied with the base point u=9.
	/// </summary>
	public static void KeyPair(out byte[] priv, out byte[] pub)
	{
		priv = new byte[32];
		RandomNumberGenerator.Create().GetBytes(priv);
		var bp = new byte[32];
		bp[0] = 9;
		pub = ScalarMult(priv, bp);
	}

}
