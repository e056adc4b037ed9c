/*
 * Implements a TCP client for a database administration service. Connect opens the socket, then
 * ConnectAdminAsync sends a connect request with operating-system credentials and reads the reply,
 * which sets the byte order, reply number and packet limits that later calls depend on. Every
 * request starts with a 24-byte header built by SetRequestHeader and sized by SetPacketLength, and
 * a kind byte tells connect, command, cancel and release apart. Commands go out through
 * SendPacketAsync on buffers from CreatePacket, and ReceiveAsync puts back together a reply that
 * may arrive as several header-prefixed segments. CancelAsync uses a second, short-lived
 * connection, and ReleaseAsync ends the session.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Compression;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Dbm.Tracing;

internal sealed class DbAdminConnection : ConnectionOptions, IConnection, IDisposable
{
	private readonly DbAdminClientSettings _settings;

	private string _dbName;

	/// <summary>
	/// Stream of _tcpClient, set in Connect; all reads and writes go through it.
	/// </summary>
	private Stream _communicationStream;

	/// <summary>
	/// Set only from the connect reply, so CreatePacket and GetMaxPacketSize throw
	/// NullReferenceException before ConnectAdminAsync has finished.
	/// </summary>
	private ConnectionInfo _connectionInfo;

	/// <summary>
	/// Byte order taken from byte 25 of the connect reply: 1 gives BufferBase, 2 gives
	/// LittleEndianBuffer, and anything else, including the default 0, makes GetIpcReader throw.
	/// </summary>
	private int _swapKind;

	/// <summary>
	/// Read from offset 8 of the connect reply and written back at offset 8 of every request
	/// header.
	/// </summary>
	private int _replyNo;

	private TcpClient _tcpClient;

	internal DbAdminConnection(DbAdminClientSettings settings)
	{
		_settings = settings;
	}

	public bool IsDefaultIsolation { get; private set; }

	public int IsolationLevel { get; private set; }

	public bool CompressionEnabled { get; private set; }

	public string CompressionCommand { get; private set; }

	public int ReplyLength { get; private set; }

	public bool InCommunication { get; private set; }

	public async Task ConnectAdminAsync(string dbName, string operatingSystemUserName, string operatingSystemUserPassword)
	{
		// Connect must come first because AuthenticateAsync and ReadPacketAsync use the stream it
		// opens.
		Connect();
		_dbName = dbName;
		// Packet limits are used only to size the connect request; the reply then replaces them.
		ConnectionInfo info = new BlockLimits();
		await AuthenticateAsync(dbName, operatingSystemUserName, operatingSystemUserPassword, info).ConfigureAwait(false);
		// ReadPacketAsync also sets _swapKind, which every later header read needs.
		BufferBase reply = await ReadPacketAsync().ConfigureAwait(false);
		_replyNo = reply.ReadInt32(8);
		int errorCode = reply.ReadInt16(16);
		if (errorCode != 0)
		{
			throw new RteException(ErrorCatalog.GetMessage(errorCode), ErrorCatalog.GetCode(errorCode), errorCode);
		}
		// A nonzero error code throws before this line, so _connectionInfo is set only on success.
		_connectionInfo = new StateBuffer(reply);
	}

	public async Task CancelAsync()
	{
		try
		{
			StateBuffer state = new StateBuffer();
			// The clone copies isolation and compression options but not the socket, reply number
			// or byte order, so the cancel request goes over a fresh socket.
			DbAdminConnection connection = CloneConnection();
			connection.Connect();
			BufferBase request = GetIpcWriter(8236);
			SetRequestHeader(request, 65);
			// Overwrites the zero that SetRequestHeader wrote at offset 12 with this connection's
			// reply number.
			request.WriteInt32(_replyNo, 12);
			ConnectPacket packet = new ConnectPacket(request.GetBuffer(), _dbName, state, _settings.ServicePort, _settings.ServiceType);
			packet.Finish();
			await connection.WritePacketAsync(request, packet.GetPosition()).ConfigureAwait(false);
			connection.TryDisconnect();
		}
		catch (RteException ex)
		{
			// Only RteException is converted; other failures pass through unchanged.
			throw new CommunicationException(ex.Message);
		}
	}

	public async Task ReleaseAsync()
	{
		try
		{
			try
			{
				// A size of zero sends a header-only release request of 24 bytes.
				BufferBase request = GetIpcWriter(0);
				SetRequestHeader(request, 66);
				await WritePacketAsync(request, 0).ConfigureAwait(false);
				Thread.Sleep(1);
				_tcpClient.Close();
			}
			catch (Exception)
			{
				// Can be ignored - We are closing in both cases TcpClient always
			}
		}
		finally
		{
			// Clearing the client makes IsSocketConnection return false even when the release
			// fails.
			_tcpClient = null;
		}
	}

	private void Connect()
	{
		try
		{
			// Opening the connection and getting the stream are wrapped together, so any failure
			// there becomes an RteException with code 5.
			_tcpClient = new TcpClient(_settings.Hostname, _settings.ServicePort);
			try
			{
				_tcpClient.SendTimeout = _settings.Timeout;
				_tcpClient.NoDelay = true;
				_tcpClient.SendBufferSize = 36864;
			}
			catch (SocketException)
			{
				// Can be ignored
			}
			_communicationStream = _tcpClient.GetStream();
		}
		catch (Exception e)
		{
			throw new RteException(string.Format("Kommunikationsfehler bei Verbindungsaufbau zum Rechner '{0}' am Port '{1}': {2}", _settings.Hostname, _settings.ServicePort, e.Message), ErrorCatalog.ErrorCodes[5], 5, e);
		}
		try
		{
			// Linger is set after the connection is open; with it, Close may block for up to 15
			// seconds while unsent data drains.
			_tcpClient.LingerState.Enabled = true;
			_tcpClient.LingerState.LingerTime = (int) TimeSpan.FromSeconds(15.0).TotalSeconds;
		}
		catch (SocketException)
		{
		}
	}

	private DbAdminConnection CloneConnection()
	{
		DbAdminConnection connection = new DbAdminConnection(_settings);
		connection.IsDefaultIsolation = IsDefaultIsolation;
		connection.IsolationLevel = IsolationLevel;
		connection.CompressionCommand = CompressionCommand;
		connection.CompressionEnabled = CompressionEnabled;
		connection.ReplyLength = ReplyLength;
		return connection;
	}

	/// <summary>
	/// The 24 extra bytes make room for the request header ahead of the payload.
	/// </summary>
	private static BufferBase GetIpcWriter(int size)
	{
		return new BufferBase(size + 24);
	}

	private void SetRequestHeader(ByteBuffer request, int requestKind)
	{
		// Header layout: length at 0 and 20 (filled later by SetPacketLength), fixed byte 3 at 4,
		// request kind at 5, reply number at 8, error code at 16. Kinds used here are 91 connect,
		// 63 command, 65 cancel and 66 release.
		request.WriteInt32(0, 0);
		request.WriteByte(3, 4);
		request.WriteByte(requestKind, 5);
		request.WriteByte(0, 6);
		request.WriteByte(0, 7);
		request.WriteInt32(_replyNo, 8);
		request.WriteInt32(0, 12);
		request.WriteInt16(0, 16); // Error Code For Reply
		request.WriteInt16(0, 18);
		request.WriteInt32(0, 20); // Full Request length filled later
	}

	private void TryDisconnect()
	{
		try
		{
			_tcpClient.Close();
		}
		catch (IOException)
		{
			// Ignore
		}
		finally
		{
			_tcpClient = null;
		}
	}

	private async Task WritePacketAsync(BufferBase packet, int length)
	{
		// For a 100-byte payload, 124 is written at offsets 0 and 20, and 124 bytes are sent.
		SetPacketLength(packet, length);
		await _communicationStream.WriteAsync(packet.GetBuffer(), 0, length + 24).ConfigureAwait(false);
	}

	private async Task AuthenticateAsync(string dbName, string username, string password, ConnectionInfo info)
	{
		BufferBase request = GetIpcWriter(info.GetMaxPacketSize());
		SetRequestHeader(request, 91);
		ConnectPacket packet = new ConnectPacket(request.GetBuffer(), dbName, info, _settings.ServicePort, _settings.ServiceType);
		// Credentials and the flag go at fixed offsets inside the connect packet, after
		// ConnectPacket has written the database name and limits.
		packet.WriteString(username, 100);
		packet.WriteString(password, 112);
		packet.WriteFlag(true, 89);
		packet.Finish();
		await WritePacketAsync(request, packet.GetPosition()).ConfigureAwait(false);
	}

	public async Task SendPacketAsync(ByteBuffer packet, int length)
	{
		// The buffer must come from CreatePacket; any other ByteBuffer fails the cast. Its first
		// 24 bytes are overwritten with a command header.
		BufferBase request = ((PacketHolder)packet).Request;
		SetRequestHeader(request, 63);
		await WritePacketAsync(request, length).ConfigureAwait(false);
	}

	public async Task<ByteBuffer> ReceiveAsync()
	{
		// Reset in finally, so the flag also clears when the read throws.
		InCommunication = true;
		try
		{
			return await ReadPacketCompleteAsync().ConfigureAwait(false);
		}
		finally
		{
			InCommunication = false;
		}
	}

	public ByteBuffer CreatePacket()
	{
		return new PacketHolder(_connectionInfo.GetMaxPacketSize());
	}

	public bool IsSocketConnection()
	{
		return _tcpClient != null;
	}

	/// <summary>
	/// With compression on, each command goes after the compression command on a line of its own.
	/// </summary>
	public string GetCommandPrefix()
	{
		return CompressionEnabled ? CompressionCommand + "\n" : string.Empty;
	}

	/// <summary>
	/// Requests go as ASCII text (encoding type 0), as the compression command states.
	/// </summary>
	public bool IsAscii()
	{
		return GetEncodingType() == 0;
	}

	public int GetEncodingType()
	{
		return 0;
	}

	public int GetMaxPacketSize()
	{
		return _connectionInfo.GetMaxPacketSize();
	}

	public void TraceConnection(ITraceWriter writer)
	{
		writer.WriteTrace(string.Concat(Resources.GetString(-1216000193), IsDefaultIsolation ? Resources.GetString(-1216000037) : "SERIALIZABLE", Resources.GetString(-1216000049)));
		if (!CompressionEnabled)
		{
			writer.WriteTrace(Resources.GetString(-1216000009));
		}
		else
		{
			writer.WriteTrace(Resources.GetString(-1216000099));
			writer.WriteTrace(string.Concat(Resources.GetString(-1216000065), _settings.ReplyCompression, Resources.GetString(-1216000049)));
			writer.WriteTrace(string.Concat(Resources.GetString(-1216000931), _settings.ReplyLength, Resources.GetString(-1216000049)));
		}
		writer.WriteTrace(string.Concat(Resources.GetString(-1216000909), this));
	}

	public void ConfigureCommunicationSettings(DbAdminClientSettings settings, string uri, string isolationLevelInUpper)
	{
		// If isolation level is not defaulted set that value
		if (uri.Equals("SERIALIZABLE", StringComparison.InvariantCultureIgnoreCase))
		{
			IsDefaultIsolation = false;
			IsolationLevel = 2;
		}
		// If reply compression is not defaulted set that value
		if (settings.ReplyCompression != DbAdminCompression.Auto)
		{
			// With ReplyLength 32768 this gives "COMPRESS 32K " followed by the lower-case enum
			// name and " ASCII".
			CompressionCommand = string.Format("COMPRESS {0}K {1} ASCII", settings.ReplyLength / 1024, settings.ReplyCompression.ToString().ToLowerInvariant());
		}
		// Compression is switched on only when the upper-cased text holds "SHARE" (ordinal, so
		// case-sensitive) and a compression command has been built here or earlier.
		if (isolationLevelInUpper.IndexOf("SHARE", StringComparison.Ordinal) != -1 && CompressionCommand != null)
		{
			CompressionEnabled = true;
		}
		ReplyLength = settings.ReplyLength;
	}

	public object CreateCommandContext(bool continueOnErrorIsUsed)
	{
		CommandSession session = new CommandSession();
		session.SetOptions(this);
		session.SetBypassed(continueOnErrorIsUsed);
		return session;
	}

	private async Task<ByteBuffer> ReadPacketCompleteAsync()
	{
		bool firstTime = true;
		byte[] headerBuffer = new byte[24];
		int readLength = 0;
		int currentSize = 0;
		byte[] dataBuffer = null;
		BufferBase rdr = null;
		BufferBase header = null;
		int count;
		try
		{
			// The first header gives the total length; each pass then reads one header and the
			// segment after it, until the whole payload is in dataBuffer.
			while (firstTime || currentSize < readLength)
			{
				// A header may arrive over several reads.
				count = 0;
				int read;
				do
				{
					read = _communicationStream.Read(headerBuffer, count, 24 - count);
					count += read;
				}
				while (read > 0 && count < 24);
				if (count != 24)
				{
					throw new RteException("Nicht genügend Bytes für Header gelesen", ErrorCatalog.ErrorCodes[8], 8);
				}
				if (firstTime)
				{
					header = GetIpcReader(headerBuffer);
					firstTime = false;
					int errorCode = header.ReadInt16(16);
					if (errorCode != 0)
					{
						// This error is also caught below and rewrapped as an RteException with
						// code 8.
						throw ErrorFactory.FromErrorCode(errorCode);
					}
					// Offset 20 holds the total length including this header, so a value of 1048
					// means 1024 payload bytes.
					readLength = header.ReadInt32(20) - count;
					if (readLength < 0)
					{
						throw new RteException("Ungültige Datenpaketlänge: Protokollfehler", ErrorCatalog.ErrorCodes[8], 8);
					}
					dataBuffer = new byte[readLength];
					rdr = new BufferBase(dataBuffer);
				}
				// The length at offset 0 minus 24 is the segment payload; it must fit in the space
				// left. Example: total 1048, segment length 524, so 500 bytes are read, and 524
				// remain for later segments.
				int chunkSize = header.ReadInt32(0) - count;
				if (chunkSize < 0 || chunkSize > readLength - currentSize)
				{
					throw new RteException("Ungültige Datenpaketlänge: Protokollfehler", ErrorCatalog.ErrorCodes[8], 8);
				}
				while (chunkSize > 0)
				{
					int received = await _communicationStream.ReadAsync(dataBuffer, currentSize, chunkSize).ConfigureAwait(false);
					if (received <= 0)
					{
						throw new RteException("Nicht genügend Bytes für Header gelesen", ErrorCatalog.ErrorCodes[8], 8);
					}
					currentSize += received;
					chunkSize -= received;
				}
			}
			// The returned reader covers only the payload; headers are not kept in it.
			return rdr;
		}
		catch (Exception e)
		{
			throw new RteException(string.Format("Kommunikationsfehler beim Empfangen eines Bufferpakets: {0}", e.Message), ErrorCatalog.ErrorCodes[8], 8, e);
		}
	}

	private static void SetPacketLength(BufferBase packet, int length)
	{
		length += 24;
		packet.WriteInt32(length, 0);
		packet.WriteInt32(length, 20);
	}

	private async Task<BufferBase> ReadPacketAsync()
	{
		// One fixed buffer of 8260 bytes holds the whole connect reply, so longer replies are
		// rejected below.
		byte[] headerBuffer = new byte[8260];
		try
		{
			int rc = 0;
			int read = 1;
			// The header and the swap kind at offset 25 may arrive over several reads.
			for (; read > 0 && rc < 26; rc += read)
			{
				// A single read may take more than 26 bytes, up to the full buffer.
				read = await _communicationStream.ReadAsync(headerBuffer, rc, 8260 - rc).ConfigureAwait(false);
			}
			if (rc < 26)
			{
				throw new RteException("Nicht genügend Bytes für Header gelesen", ErrorCatalog.ErrorCodes[8], 8);
			}
			// Must be set before GetIpcReader, which chooses the byte order from it.
			_swapKind = headerBuffer[25];
			BufferBase header = GetIpcReader(headerBuffer);
			int packetLength = header.ReadInt32(0);
			// The length at offset 0 counts the whole packet, header included, and must fit the
			// 8260-byte buffer.
			if (packetLength < 0 || packetLength > 512000 || packetLength > headerBuffer.Length)
			{
				throw new RteException("Ungültige Datenpaketlänge: Protokollfehler", ErrorCatalog.ErrorCodes[8], 8);
			}
			int received;
			for (; rc < packetLength; rc += received)
			{
				received = await _communicationStream.ReadAsync(headerBuffer, rc, packetLength - rc).ConfigureAwait(false);
				if (received <= 0)
				{
					throw new RteException("Nicht genügend Bytes für Header gelesen", ErrorCatalog.ErrorCodes[1], 1);
				}
				Thread.Sleep(1);
			}
			return header;
		}
		catch (IOException ex)
		{
			// Only IOException is wrapped here with code 1; RteExceptions thrown above pass
			// through as they are.
			throw new RteException(string.Format("Kommunikationsfehler beim Empfangen eines Datenpakets: {0}", ex.Message), ErrorCatalog.ErrorCodes[1], 1);
		}
	}

	private BufferBase GetIpcReader(byte[] buffer)
	{
		BufferBase reader;
		switch (_swapKind)
		{
		case 1:
			reader = new BufferBase(buffer);
			break;
		case 2:
			reader = new LittleEndianBuffer(buffer);
			break;
		default:
			throw new RteException(Resources.GetString(-1216000978), 64828, 1);
		}
		return reader;
	}

	private void ReleaseManagedResources()
	{
		// Both are disposed only if they are not null, so Dispose is harmless before Connect or
		// after ReleaseAsync has cleared the client.
		_communicationStream?.Dispose();
		_tcpClient?.Dispose();
	}

	public void Dispose()
	{
		ReleaseManagedResources();
		GC.SuppressFinalize(this);
	}
}
