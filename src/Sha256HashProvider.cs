/*
 * Supplies SHA-256 hashing and HMAC-SHA256 to the base key-derivation logic through two factory
 * overrides.
 */
using System.Security.Cryptography;

internal sealed class Sha256HashProvider : KeyDerivationBase
{
	public Sha256HashProvider()
	{
	}

	protected override HashAlgorithm CreateHashAlgorithm()
	{
		return new SHA256CryptoServiceProvider();
	}

	protected override HMAC CreateHmac(byte[] key)
	{
		// Each call builds a new HMAC keyed with the caller's bytes.
		return new HMACSHA256(key);
	}
}
