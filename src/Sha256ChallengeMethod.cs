/*
 * Runs a client-side challenge-response login step. Serialize sends 64 random client bytes, and
 * those bytes are cached so the later proof reuses the same value. Deserialize or ParseEnvelope
 * then stores a session key and a tag from the server reply, and Deserialize may also read an
 * iteration count. Encrypt turns the password into bytes and passes them, the stored key, the
 * client bytes and the tag to CipherTransform. It therefore depends on state set by the earlier
 * calls.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

internal class Sha256ChallengeMethod : AuthenticationMethod
{
	private byte[] m_randomClientBytes;

	private int m_Iterations;

	private byte[] m_sessionKey;

	protected byte[] tag;

	public Sha256ChallengeMethod()
	{
	}

	/// <summary>
	/// Returns the cached buffer when one exists; otherwise allocates 64 bytes and fills them. Each
	/// caught exception clears the cache and counts down from 10 attempts, and at zero an
	/// AuthenticationException wrapping the last error's message is thrown.
	/// </summary>
	public byte[] GenerateRandomKey()
	{
		if (this.m_randomClientBytes != null)
			return this.m_randomClientBytes;
		byte[] randomClientBytes;
		this.m_randomClientBytes = new byte[64];
		int attemptsLeft = 10;
		for (; ; )
		{
			try
			{
				using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
				{
					byte[] buf = this.m_randomClientBytes;
					if (buf == null)
					{
						throw new AuthenticationException(Resources.GetString(-1216002996));
					}
					randomNumberGenerator.GetBytes(buf);
				}
				randomClientBytes = this.m_randomClientBytes;
				break;
			}
			catch (Exception ex)
			{
				this.m_randomClientBytes = null;
				attemptsLeft--;
				if (attemptsLeft <= 0)
				{
					throw new AuthenticationException(string.Format(Resources.GetString(-1216002968), ex.Message), ex);
				}
			}
		}
		return randomClientBytes;
	}

	/// <summary>
	/// Non-Unicode text uses the platform default code page. Unicode text is written into a buffer
	/// sized two bytes per character, and the whole buffer is read back, so "abc" yields 6 bytes.
	/// </summary>
	protected static byte[] GetTextBytes(string text, bool isUni)
	{
		if (!isUni)
		{
			return Encoding.Default.GetBytes(text);
		}
		BufferBase maxDbStream = new BufferBase(text.Length * 2);
		maxDbStream.WriteChars(text.ToCharArray(), 0, text.Length * 2);
		return maxDbStream.ReadBytes(0, maxDbStream.GetLength());
	}

	/// <summary>
	/// Any failure while converting the password or computing the proof is rethrown as
	/// AuthenticationException, with the original message and inner exception kept.
	/// </summary>
	protected virtual byte[] EncryptText(String password, Boolean isUni)
	{
		byte[] proof;
		try
		{
			byte[] passwordBytes = Sha256ChallengeMethod.GetTextBytes(password, isUni);
			CipherTransform cipherTransform = new CipherTransform();
			proof = cipherTransform.Compute(this.m_sessionKey, passwordBytes, this.GenerateRandomKey(), this.tag);
		}
		catch (Exception ex)
		{
			throw new AuthenticationException(string.Format(Resources.GetString(-1216003015), ex.Message), ex);
		}
		return proof;
	}

	/// <summary>
	/// Reads two consecutive length-prefixed items, the session key and then the tag. If either is
	/// missing, it throws with the whole input shown in hex.
	/// </summary>
	public virtual void ParseEnvelope(byte[] chapValue)
	{
		BufferBase buffer = new BufferBase(chapValue);
		LengthPrefixedBuffer maxDbParser = new LengthPrefixedBuffer(buffer);
		if (!maxDbParser.MoveNextItem())
		{
			throw new AuthenticationException(string.Format(Resources.GetString(-1216003015), HexFormatter.ToHex(chapValue)));
		}
		this.m_sessionKey = maxDbParser.GetBuffer().ReadBytes(maxDbParser.GetPosition(), maxDbParser.GetValueLength());
		if (!maxDbParser.MoveNextItem())
		{
			throw new AuthenticationException(string.Format(Resources.GetString(-1216003015), HexFormatter.ToHex(chapValue)));
		}
		this.tag = maxDbParser.GetBuffer().ReadBytes(maxDbParser.GetPosition(), maxDbParser.GetValueLength());
	}

	/// <summary>
	/// Stays 0 unless Deserialize finds the matching option.
	/// </summary>
	public virtual int GetIterations()
	{
		return this.m_Iterations;
	}

	public override string Name
	{
		get
		{
			return Resources.GetString(-1216002300);
		}
	}

	public override byte[] Serialize()
	{
		return this.GenerateRandomKey();
	}

	/// <summary>
	/// Handles two layouts of the current item. An item of exactly 40 bytes splits into an 8-byte
	/// session key and a 32-byte tag. Any other length is read as a nested list whose first two
	/// entries are the key and the tag.
	/// </summary>
	public override byte[] Deserialize(LengthPrefixedBuffer serverData)
	{
		if (serverData.GetValueLength() == 40)
		{
			this.m_sessionKey = serverData.GetBuffer().ReadBytes(serverData.GetPosition(), 8);
			this.tag = serverData.GetBuffer().ReadBytes(serverData.GetPosition() + 8, serverData.GetValueLength() - 8);
			return null;
		}

		LengthPrefixedBuffer keyParser = new LengthPrefixedBuffer(new BufferBase(serverData.GetBuffer().ReadBytes(serverData.GetPosition(), serverData.GetValueLength())));
		if (!keyParser.MoveNextItem())
		{
			throw Sha256ChallengeMethod.InvalidServerData(serverData, null);
		}
		this.m_sessionKey = keyParser.GetBuffer().ReadBytes(keyParser.GetPosition(), keyParser.GetValueLength());
		if (!keyParser.MoveNextItem())
		{
			throw Sha256ChallengeMethod.InvalidServerData(serverData, null);
		}
		this.tag = keyParser.GetBuffer().ReadBytes(keyParser.GetPosition(), keyParser.GetValueLength());

		// A further item, if present, is a nested list of name/value pairs.
		if (serverData.MoveNextItem())
		{
			LengthPrefixedBuffer optionParser = new LengthPrefixedBuffer(new BufferBase(serverData.GetBuffer().ReadBytes(serverData.GetPosition(), serverData.GetValueLength())));
			if (!optionParser.MoveNextItem())
			{
				throw Sha256ChallengeMethod.InvalidServerData(serverData, null);
			}
			do
			{
				string optionName = optionParser.GetBuffer().ReadString(optionParser.GetPosition(), optionParser.GetValueLength());
				// For a matching name, the next entry must parse as Int32, and a parse failure
				// becomes the inner exception. Any other name has its value entry skipped, and the
				// loop condition then moves on to the next name.
				if (optionName == Resources.GetString(-1216002888))
				{
					if (!optionParser.MoveNextItem())
					{
						throw Sha256ChallengeMethod.InvalidServerData(serverData, null);
					}
					try
					{
						this.m_Iterations = Convert.ToInt32(optionParser.GetBuffer().ReadString(optionParser.GetPosition(), optionParser.GetValueLength()));
					}
					catch (Exception ex)
					{
						throw Sha256ChallengeMethod.InvalidServerData(serverData, ex);
					}
				}
				else if (!optionParser.MoveNextItem())
				{
					throw Sha256ChallengeMethod.InvalidServerData(serverData, null);
				}
			}
			while (optionParser.MoveNextItem());
		}
		// The server data is only stored here, so no reply bytes are produced.
		return null;
	}

	private static AuthenticationException InvalidServerData(LengthPrefixedBuffer serverData, Exception innerException)
	{
		// The message dumps the entire underlying buffer from offset 0, not just the current item.
		string message = string.Format(Resources.GetString(-1216002820), HexFormatter.ToHex(serverData.GetBuffer().ReadBytes(0, serverData.GetLength())));
		return new AuthenticationException(message, innerException);
	}

	public override byte[] Encrypt(string password, bool isUni)
	{
		// A null password is rejected here with its own message instead of the generic wrapped
		// error.
		if (password == null)
		{
			throw new AuthenticationException(Resources.GetString(-1216002729));
		}
		return this.EncryptText(password, isUni);
	}
}
