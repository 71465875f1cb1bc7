/*
 * Encrypts and authenticates byte arrays with ChaCha20 and a Poly1305 tag, both computed here on
 * plain arrays. Encrypt and Decrypt follow one order: keystream block 0 yields the one-time
 * Poly1305 key, then blocks from counter 1 onward are XORed with the data. The tag covers the AAD
 * and the ciphertext, never the plaintext, so Decrypt can check it before producing any plaintext.
 * The nonce travels at the head of the output blob, so Decrypt needs only the key and the AAD. No
 * state is kept between calls.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace SelveFen.Core.Crypto;

/// <summary>
/// ChaCha20-Poly1305 AEAD (RFC 8439) — the cipher WireGuard's transport uses.
///
/// Both primitives are implemented from published specifications:
/// RFC 8439 §2.3 (ChaCha20 block function) and §2.5 (Poly1305).
/// </summary>
public static class ChaCha20Poly1305
{
	/// <summary>Encrypts; output layout: nonce(12) ‖ ciphertext ‖ tag(16).</summary>
	public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] aad, byte[] pt)
	{
		if (key.Length != 32) throw new ArgumentException("key must be 32 bytes");
		if (nonce.Length != 12) throw new ArgumentException("nonce must be 12 bytes");
		// A null AAD is treated as empty, so null and an empty array give the same tag; both sides
		// must pass the same AAD bytes or Decrypt throws.
		aad ??= [];
		byte[] otk = new byte[64];
		// Tag reads only the first 32 bytes of this 64-byte block: r from bytes 0–15 and s from
		// bytes 16–31.
		Block(key, 0, nonce, otk);
		byte[] ct = new byte[pt.Length];
		XorStream(key, 1, nonce, pt, ct);
		byte[] tag = Tag(otk, aad, ct);
		byte[] outb = new byte[12 + ct.Length + 16];
		Buffer.BlockCopy(nonce, 0, outb, 0, 12);
		Buffer.BlockCopy(ct, 0, outb, 12, ct.Length);
		Buffer.BlockCopy(tag, 0, outb, 12 + ct.Length, 16);
		return outb;
	}

	/// <summary>Decrypts nonce ‖ ct ‖ tag; throws on authentication failure.</summary>
	public static byte[] Decrypt(byte[] key, byte[] aad, byte[] blob)
	{
		aad ??= [];
		// 28 bytes is the smallest accepted blob, a 12-byte nonce and a 16-byte tag around empty
		// ciphertext.
		if (blob.Length < 12 + 16) throw new ArgumentException("blob too short");
		byte[] nonce = new byte[12];
		Buffer.BlockCopy(blob, 0, nonce, 0, 12);
		int ctLen = blob.Length - 12 - 16;
		byte[] ct = new byte[ctLen];
		Buffer.BlockCopy(blob, 12, ct, 0, ctLen);
		byte[] tag = new byte[16];
		Buffer.BlockCopy(blob, 12 + ctLen, tag, 0, 16);
		byte[] otk = new byte[64];
		Block(key, 0, nonce, otk);
		if (!ConstEq(Tag(otk, aad, ct), tag))
			throw new Exception("ChaCha20-Poly1305 authentication failed");
		byte[] pt = new byte[ctLen];
		XorStream(key, 1, nonce, ct, pt);
		return pt;
	}

	static bool ConstEq(byte[] a, byte[] b)
	{
		if (a.Length != b.Length) return false;
		int d = 0;
		// Every byte difference is ORed in instead of returning at the first mismatch, so the time
		// taken does not depend on where the tags differ.
		for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
		return d == 0;
	}

	// --------------------------- RFC 8439 §2.3 block function ---------------------------

	static uint LD32(byte[] b, int o) => b[o] | ((uint)b[o + 1] << 8) | ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24);

	/// <summary>
	/// Writes one 64-byte keystream block for the given counter into outb: 16 state words, 10
	/// double rounds of column then diagonal quarter-rounds, then each word added to its input and
	/// stored little-endian.
	/// </summary>
	static void Block(byte[] key, uint counter, byte[] nonce, byte[] outb)
	{
		uint[] init = new uint[16];
		init[0] = 0x61707865;
		init[1] = 0x3320646e;
		init[2] = 0x79622d32;
		init[3] = 0x6b206574; // "expand 32-byte k"
		for (int i = 0; i < 8; i++) init[4 + i] = LD32(key, i * 4);
		init[12] = counter;
		init[13] = LD32(nonce, 0);
		init[14] = LD32(nonce, 4);
		init[15] = LD32(nonce, 8);
		var w = (uint[])init.Clone();
		for (int i = 0; i < 10; i++)
		{
			QR(ref w[0], ref w[4], ref w[8], ref w[12]);
			QR(ref w[1], ref w[5], ref w[9], ref w[13]);
			QR(ref w[2], ref w[6], ref w[10], ref w[14]);
			QR(ref w[3], ref w[7], ref w[11], ref w[15]);
			QR(ref w[0], ref w[5], ref w[10], ref w[15]);
			QR(ref w[1], ref w[6], ref w[11], ref w[12]);
			QR(ref w[2], ref w[7], ref w[8], ref w[13]);
			QR(ref w[3], ref w[4], ref w[9], ref w[14]);
		}
		for (int i = 0; i < 16; i++)
		{
			// uint addition wraps modulo 2^32 here and in QR in the default unchecked context,
			// which is the arithmetic the cipher needs.
			uint v = w[i] + init[i];
			outb[i * 4] = (byte)v;
			outb[i * 4 + 1] = (byte)(v >> 8);
			outb[i * 4 + 2] = (byte)(v >> 16);
			outb[i * 4 + 3] = (byte)(v >> 24);
		}
	}

	/// <summary>
	/// c is only 7, 8, 12 or 16 here, so the right shift by 32 - c stays within 1 to 31.
	/// </summary>
	static uint Rot(uint v, int c) => (v << c) | (v >> (32 - c));

	static void QR(ref uint a, ref uint b, ref uint c, ref uint d)
	{
		a += b; d ^= a; d = Rot(d, 16);
		c += d; b ^= c; b = Rot(b, 12);
		a += b; d ^= a; d = Rot(d, 8);
		c += d; b ^= c; b = Rot(b, 7);
	}

	static void XorStream(byte[] key, uint counter, byte[] nonce, byte[] input, byte[] output)
	{
		byte[] ks = new byte[64];
		// Each 64-byte chunk takes the next counter value, and only the first n keystream bytes
		// serve the last, shorter chunk; for example, 150 bytes use counters 1, 2 and 3, the last
		// covering 22 bytes, and empty input computes no block.
		for (int off = 0; off < input.Length; off += 64)
		{
			Block(key, counter, nonce, ks);
			counter++;
			int n = Math.Min(64, input.Length - off);
			for (int i = 0; i < n; i++) output[off + i] = (byte)(input[off + i] ^ ks[i]);
		}
	}

	// --------------------------- RFC 8439 §2.5 Poly1305 ---------------------------

	// Poly1305's mod-(2^130-5) arithmetic needs 130+ bits, which no .NET fixed-width
	// integer reaches; System.Numerics inside, plain bytes outside.

	static BigInteger FromLittleEndian(byte[] b, int o, int len)
	{
		byte[] tmp = new byte[len + 1];
		Buffer.BlockCopy(b, o, tmp, 0, len); // last byte stays 0 (non-negative)
		return new BigInteger(tmp);
	}

	static byte[] ToLittleEndian(BigInteger v, int len)
	{
		// ToByteArray is little-endian and may add a sign byte or be shorter than len; copying at
		// most len bytes drops the extra byte and leaves missing high bytes zero.
		byte[] bi = v.ToByteArray();
		var o = new byte[len];
		for (int i = 0; i < len && i < bi.Length; i++) o[i] = bi[i];
		return o;
	}

	static byte[] Tag(byte[] polyKey, byte[] aad, byte[] ct)
	{
		BigInteger p = (BigInteger.One << 130) - 5;
		// r goes through bytes so the clamp below can mask single bytes before it is rebuilt.
		BigInteger r = FromLittleEndian(polyKey, 0, 16);
		byte[] rb = ToLittleEndian(r, 16);
		rb[3] &= 15;
		rb[7] &= 15;
		rb[11] &= 15;
		rb[15] &= 15;
		rb[4] &= 252;
		rb[8] &= 252;
		rb[12] &= 252;
		r = FromLittleEndian(rb, 0, 16);
		BigInteger s = FromLittleEndian(polyKey, 16, 16);

		// Each part is zero-padded to a 16-byte boundary, and an exact multiple gets no pad: 13
		// AAD bytes get (16 - 13) % 16 = 3 pad bytes, while 32 get 0.
		int aadPad = (16 - aad.Length % 16) % 16;
		int ctPad = (16 - ct.Length % 16) % 16;
		// The last 16 bytes hold the AAD and ciphertext lengths as two 64-bit little-endian
		// values, so total is always a multiple of 16 and the loop reads only full blocks.
		int total = aad.Length + aadPad + ct.Length + ctPad + 16;
		byte[] buf = new byte[total];
		int o = 0;
		Buffer.BlockCopy(aad, 0, buf, o, aad.Length);
		o += aad.Length + aadPad;
		Buffer.BlockCopy(ct, 0, buf, o, ct.Length);
		o += ct.Length + ctPad;
		ulong aadLen = (ulong)aad.Length, ctLen = (ulong)ct.Length;
		for (int i = 0; i < 8; i++) buf[o + i] = (byte)(aadLen >> (8 * i));
		for (int i = 0; i < 8; i++) buf[o + 8 + i] = (byte)(ctLen >> (8 * i));

		BigInteger acc = 0;
		BigInteger hibit = BigInteger.One << 128;
		for (int off = 0; off < total; off += 16)
		{
			// Every block is full, so each gets the 2^128 bit above its 16 bytes before it is
			// added to acc and multiplied by r modulo p.
			BigInteger n = FromLittleEndian(buf, off, 16) + hibit;
			acc = (acc + n) * r % p;
		}
		// s is added without reduction modulo p, and the sum is cut to its low 128 bits to give
		// the 16-byte tag.
		BigInteger tagInt = (acc + s) & ((BigInteger.One << 128) - 1);
		return ToLittleEndian(tagInt, 16);
	}
}
