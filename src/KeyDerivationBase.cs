/*
 * Derives a MAC by chaining hashes and HMACs, with subclasses choosing both algorithms through the
 * two factory methods; ComputeDerivedMac creates fresh instances on each call and keeps no state
 * between calls.
 */
using System;
using System.Security.Cryptography;

internal abstract class KeyDerivationBase
{
	protected abstract HashAlgorithm CreateHashAlgorithm();
	protected abstract HMAC CreateHmac(byte[] key);

	public byte[] ComputeDerivedMac(byte[] input, byte[] hmacKey, byte[] suffix, byte[] infix)
	{
		HashAlgorithm hashAlgorithm = CreateHashAlgorithm();

		// The first HMAC is hashed once to give key and twice to give inner, which then keys the
		// final HMAC.
		var digest1 = CreateHmac(hmacKey).ComputeHash(input);
		var key = hashAlgorithm.ComputeHash(digest1);
		var inner = hashAlgorithm.ComputeHash(key);

		var inputLength = input.Length;
		var infixLength = infix.Length;

		var combinedLength = inputLength + infixLength + suffix.Length;

		var message = new byte[combinedLength];
		Buffer.BlockCopy(input, 0, message, 0, inputLength);
		Buffer.BlockCopy(infix, 0, message, inputLength, infixLength);
		Buffer.BlockCopy(suffix, 0, message, inputLength + infixLength, suffix.Length);

		var outer = CreateHmac(inner).ComputeHash(message);

		var result = new byte[outer.Length];

		// XORs the final HMAC with key byte by byte, so key must be at least as long as that HMAC.
		for (int index = outer.Length - 1; index >= 0; index--)
		{
			result[index] = (byte)(outer[index] ^ key[index]);
		}

		return result;
	}
}
