/*
 * Runs the real server against raw client sockets to cover login, IP lists, server info, folder
 * listing and moves, write-mode checks, uploads, downloads, session end, and the host's list, kill
 * and stop calls. Each helper sends FileXfer headers and reads replies in the order the protocol
 * needs, so a later reply can't be read before an earlier one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using QUATELIN.DataXfer;
using QUATELIN.DataXfer.FileServer;
using Xunit;

// each test starts the real server on a free port with a new temporary folder as its root,
// and talks to it as a client would
public class ServerTests : IDisposable
{
	/// <summary>
	/// Created by the constructor and deleted with its contents in Dispose.
	/// </summary>
	string m_sRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	int m_nPort = 0;
	Server m_zServer = null;

	public ServerTests()
	{
		Directory.CreateDirectory(m_sRoot);
	}

	public void Dispose()
	{
		// Every test calls Start, so the server is set here.
		m_zServer.StopServer(false);
		Directory.Delete(m_sRoot, true);
	}

	void Start(bool bReadOnly)
	{
		// Binding port 0 and stopping borrows a free port number for the server.
		TcpListener zListener = new TcpListener(IPAddress.Loopback, 0);
		zListener.Start();
		m_nPort = ((IPEndPoint)zListener.LocalEndpoint).Port;
		zListener.Stop();
		m_zServer = new Server(m_nPort.ToString(), m_sRoot, "secret", "Welcome", bReadOnly, new Program());
		Assert.True(m_zServer.StartServer());
	}

	Socket Connect(string sFrom)
	{
		Socket zSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		zSocket.ReceiveTimeout = 5000;
		zSocket.Bind(new IPEndPoint(IPAddress.Parse(sFrom), 0));
		zSocket.Connect(IPAddress.Loopback, m_nPort);
		return zSocket;
	}

	static FileXfer Xfer(Socket zSocket)
	{
		return new FileXfer(zSocket, new Program());
	}

	// the handshake: ready, the server's public key, the password encrypted with it; the answer
	static Byte[] LogIn(Socket zSocket, string sPassword)
	{
		Xfer(zSocket).TransmitHeader(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY);
		// The reply data is the server's RSAParameters as XML. The password is encrypted as UTF-16
		// with PKCS#1 v1.5 padding, since false turns OAEP off.
		RSACryptoServiceProvider zRSA = new RSACryptoServiceProvider();
		zRSA.ImportParameters((RSAParameters)new XmlSerializer(typeof(RSAParameters)).Deserialize(
			new MemoryStream(Data(zSocket, Xfer(zSocket).ReadHeader()))));
		Byte[] arrayPassword = zRSA.Encrypt(Encoding.Unicode.GetBytes(sPassword), false);
		Xfer(zSocket).TransmitHeaderData(FileXfer.PH_MAIN_CHALLENGE, FileXfer.PH_SUB_CHALLENGE_DATA, arrayPassword, 0, arrayPassword.Length);
		return Xfer(zSocket).ReadHeader();
	}

	Socket LoggedIn()
	{
		Socket zSocket = Connect("127.0.0.1");
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, LogIn(zSocket, "secret"));
		return zSocket;
	}

	static Byte[] Data(Socket zSocket, Byte[] arrayHeader)
	{
		// Reads exactly the length in header bytes 2 to 5.
		Byte[] arrayData = new Byte[Xfer(zSocket).GetDataLength(arrayHeader)];
		Assert.True(Xfer(zSocket).Read(arrayData, 0, arrayData.Length));
		return arrayData;
	}

	// a data block: 4 byte length, then the bytes
	static Byte[] Block(Socket zSocket)
	{
		// Only the four length bytes come on the wire, so they go into their header slots, 2 to 5,
		// and GetDataLength reads them there.
		Byte[] arrayHeader = new Byte[FileXfer.PH_HEADER_SIZE];
		Assert.True(Xfer(zSocket).Read(arrayHeader, 2, 4));
		return Data(zSocket, arrayHeader);
	}

	// ready, then the data block that answers it
	static Byte[] Ready(Socket zSocket)
	{
		Xfer(zSocket).TransmitHeader(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY);
		return Block(zSocket);
	}

	static Byte[] Command(Socket zSocket, int iSub, string sData)
	{
		Byte[] arrayData = Encoding.Unicode.GetBytes(sData);
		Xfer(zSocket).TransmitHeaderData(FileXfer.PH_MAIN_COMMAND, iSub, arrayData, 0, arrayData.Length);
		return Xfer(zSocket).ReadHeader();
	}

	static void Expect(int iSub, Byte[] arrayHeader)
	{
		// Only the main and sub codes are compared, so replies carrying data match too.
		Assert.Equal(new Byte[] { FileXfer.PH_MAIN_RESPONSE, (Byte)iSub }, new Byte[] { arrayHeader[0], arrayHeader[1] });
	}

	// the folders' and the files' listings of the current folder
	static string Dir(Socket zSocket)
	{
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_DIR, ""));
		// Folders, then files, each sent as its own block after a ready.
		return Encoding.Unicode.GetString(Ready(zSocket)) + " " + Encoding.Unicode.GetString(Ready(zSocket));
	}

	string Root(string sName)
	{
		return Path.Combine(m_sRoot, sName);
	}

	// the names of the root's files, sorted
	string Files()
	{
		string[] arrayFiles = Array.ConvertAll(Directory.GetFiles(m_sRoot), Path.GetFileName);
		Array.Sort(arrayFiles);
		return String.Join(" ", arrayFiles);
	}

	[Fact]
	public void LogInTakesOnlyTheRightPassword()
	{
		Start(true);
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(LoggedIn(), FileXfer.PH_SUB_COMMAND_PING, ""));

		Socket zSocket = Connect("127.0.0.1");
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, LogIn(zSocket, "wrong"));
		// After a NACK the server closes the connection, so the next read is null.
		Assert.Null(Xfer(zSocket).ReadHeader());
	}

	[Fact]
	public void AccessListsRefuseAndAllowByIP()
	{
		string sSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");
		string sKept = File.ReadAllText(sSettings);
		try
		{
			File.WriteAllText(sSettings, "<Settings><AllowedIPs></AllowedIPs><DeniedIPs>*</DeniedIPs></Settings>");
			Start(true);
			Assert.Null(Xfer(Connect("127.0.0.2")).ReadHeader());
			LoggedIn();

			File.WriteAllText(sSettings, "<Settings><AllowedIPs>10.0.0.1, 127.0.0.2</AllowedIPs><DeniedIPs>*</DeniedIPs></Settings>");
			// UpdateFilters rereads the settings without a restart, and the allow entry now wins
			// over the * deny.
			m_zServer.UpdateFilters();
			Expect(FileXfer.PH_SUB_RESPONSE_ACK, LogIn(Connect("127.0.0.2"), "secret"));
		}
		finally
		{
			File.WriteAllText(sSettings, sKept);
		}
	}

	// server info's items: code, 4 byte length, text
	static string Info(Socket zSocket)
	{
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_SERVERINFO, ""));
		Byte[] arrayInfo = Ready(zSocket);
		string sItems = "";
		// Each item is a code byte, four length bytes of which only the last, i + 4, is read, and
		// that many bytes of UTF-16 text. For example, "Welcome" is 14 bytes, so the next item
		// starts 5 + 14 = 19 bytes on.
		for (int i = 0; i < arrayInfo.Length; i += 5 + arrayInfo[i + 4])
			sItems += arrayInfo[i] + "=" + Encoding.Unicode.GetString(arrayInfo, i + 5, arrayInfo[i + 4]) + ";";
		return sItems;
	}

	[Fact]
	public void ServerInfoGivesModeAndConnectMessage()
	{
		Start(true);
		// Item 1 follows the mode, R or W; item 2 is the connect message.
		Assert.Equal("1=R;2=Welcome;3=0000;", Info(LoggedIn()));
		m_zServer.StopServer(false);
		Start(false);
		Assert.Equal("1=W;2=Welcome;3=0000;", Info(LoggedIn()));
	}

	[Fact]
	public void DirListsAndCdMovesWithinTheRoot()
	{
		Directory.CreateDirectory(Root("a/b"));
		File.WriteAllText(Root("f.txt"), "abc");
		Start(true);
		Socket zSocket = LoggedIn();

		// Folders appear as name: and files as name|size|last write ticks:, so "abc" gives size 3.
		Assert.Equal("a: f.txt|3|" + new FileInfo(Root("f.txt")).LastWriteTime.Ticks + ":", Dir(zSocket));
		// A session starts at the root and can't go above it.
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_CD, ".."));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_CD, "..\\.."));
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_CD, "a"));
		Assert.Equal("b: ", Dir(zSocket));
		// A leading backslash resolves from the root, not the current folder.
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_CD, "\\a\\b"));
		Assert.Equal(" ", Dir(zSocket));
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_CD, ".."));
		Assert.Equal("b: ", Dir(zSocket));
	}

	[Fact]
	public void FolderAndFileChangesNeedWriteMode()
	{
		Directory.CreateDirectory(Root("full"));
		File.WriteAllText(Root("full/x"), "x");
		File.WriteAllText(Root("f"), "f");
		File.WriteAllText(Root("g"), "g");
		File.WriteAllText(Root("h"), "h");
		Start(true);
		Socket zSocket = LoggedIn();
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_MD, "m"));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_RD, "full"));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_DEL, "f"));
		// Rename data is the old and new names joined by a colon.
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_REN, "g:n"));
		Assert.Equal(new string[] { Root("full") }, Directory.GetDirectories(m_sRoot));
		Assert.Equal("f g h", Files());

		m_zServer.StopServer(false);
		Start(false);
		zSocket = LoggedIn();
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_MD, "m"));
		// RD also succeeds on a folder that still holds a file.
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_RD, "full"));
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_DEL, "f"));
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_REN, "g:n"));
		// Renaming onto an existing name is refused.
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_REN, "n:h"));
		Assert.Equal(new string[] { Root("m") }, Directory.GetDirectories(m_sRoot));
		Assert.Equal("h n", Files());
		Assert.Equal("g", File.ReadAllText(Root("n")));
	}

	[Fact]
	public void UploadResumesAndTakesEmptyFiles()
	{
		File.WriteAllText(Root("part"), "ab");
		Start(false);
		Socket zSocket = LoggedIn();

		// RECV data is name:size. The START reply's data is the offset to begin at, as text, and
		// the raw bytes then follow on the socket.
		Byte[] arrayStart = Command(zSocket, FileXfer.PH_SUB_COMMAND_RECV, "new:3");
		Expect(FileXfer.PH_SUB_RESPONSE_START, arrayStart);
		Assert.Equal("0", Encoding.Unicode.GetString(Data(zSocket, arrayStart)));
		zSocket.Send(Encoding.ASCII.GetBytes("xyz"));

		arrayStart = Command(zSocket, FileXfer.PH_SUB_COMMAND_RECV, "part:5");
		// The existing "ab" stays, so with size 5 the upload resumes at 2 and 3 bytes follow.
		Assert.Equal("2", Encoding.Unicode.GetString(Data(zSocket, arrayStart)));
		zSocket.Send(Encoding.ASCII.GetBytes("cde"));

		// Size 0 makes an empty file with no transfer; a backslash in the name or a missing size
		// is refused.
		Expect(FileXfer.PH_SUB_RESPONSE_0BYTE_EOF, Command(zSocket, FileXfer.PH_SUB_COMMAND_RECV, "empty:0"));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_RECV, "a\\b:3"));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_RECV, "nolength"));
		Assert.Equal("xyz", File.ReadAllText(Root("new")));
		Assert.Equal("abcde", File.ReadAllText(Root("part")));
		Assert.Equal(0, new FileInfo(Root("empty")).Length);
	}

	[Fact]
	public void DownloadSendsFromTheOffset()
	{
		File.WriteAllText(Root("f"), "abcde");
		File.WriteAllText(Root("empty"), "");
		Start(true);
		Socket zSocket = LoggedIn();

		// SEND data is name:offset. START carries the full size, 5, and after a ready the server
		// sends 5 - 2 = 3 bytes.
		Byte[] arrayStart = Command(zSocket, FileXfer.PH_SUB_COMMAND_SEND, "f:2");
		Expect(FileXfer.PH_SUB_RESPONSE_START, arrayStart);
		Assert.Equal("5", Encoding.Unicode.GetString(Data(zSocket, arrayStart)));
		Xfer(zSocket).TransmitHeader(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY);
		Byte[] arrayFile = new Byte[3];
		Assert.True(Xfer(zSocket).Read(arrayFile, 0, 3));
		Assert.Equal("cde", Encoding.ASCII.GetString(arrayFile));

		Expect(FileXfer.PH_SUB_RESPONSE_0BYTE_EOF, Command(zSocket, FileXfer.PH_SUB_COMMAND_SEND, "empty:0"));
		// An offset at the end gets PRE_EOF, and a missing file gets NACK.
		Expect(FileXfer.PH_SUB_RESPONSE_PRE_EOF, Command(zSocket, FileXfer.PH_SUB_COMMAND_SEND, "f:5"));
		Expect(FileXfer.PH_SUB_RESPONSE_NACK, Command(zSocket, FileXfer.PH_SUB_COMMAND_SEND, "missing:0"));
	}

	[Fact]
	public void EndAndUnknownCommands()
	{
		Start(true);
		Socket zSocket = LoggedIn();
		Expect(161, Command(zSocket, 99, ""));

		// the server closes the session's socket, whether the client ends the session or leaves
		Xfer(zSocket).TransmitHeader(FileXfer.PH_MAIN_COMMAND, 160);
		Closed(zSocket);
		zSocket = LoggedIn();
		zSocket.Shutdown(SocketShutdown.Send);
		Closed(zSocket);
	}

	// the server's sockets linger for no time, so its close resets the connection
	static void Closed(Socket zSocket)
	{
		Assert.Equal(SocketError.ConnectionReset, Assert.Throws<SocketException>(() => zSocket.Receive(new Byte[1])).SocketErrorCode);
	}

	[Fact]
	public void HostListsKillsAndStops()
	{
		Start(true);
		Socket zFirst = LoggedIn();
		Socket zSecond = LoggedIn();

		// Sessions are numbered from "1" and record the client's endpoint and their last activity.
		Server.Response zResponse = (Server.Response)m_zServer.ResponseCollection[0];
		Assert.Equal("1", zResponse.ID);
		Assert.Equal(zFirst.LocalEndPoint.ToString(), zResponse.EndPointIP);
		Assert.Equal("Password accepted...", zResponse.LastActivity);

		m_zServer.KillConnections(new string[] { "1" });
		// Only the killed session closes; the other still answers.
		Assert.Null(Xfer(zFirst).ReadHeader());
		Expect(FileXfer.PH_SUB_RESPONSE_ACK, Command(zSecond, FileXfer.PH_SUB_COMMAND_PING, ""));

		m_zServer.StopServer(false);
		// StopServer(false) may return before the server is down, so this waits up to 50 × 100 ms.
		for (int i = 0; i < 50 && m_zServer.IsServerRunning(); i++)
			Thread.Sleep(100);
		Assert.False(m_zServer.IsServerRunning());
		Assert.Throws<SocketException>(() => Connect("127.0.0.1"));

		Start(true);
		// With true, the server is already down when StopServer returns.
		m_zServer.StopServer(true);
		Assert.False(m_zServer.IsServerRunning());
		Assert.Throws<SocketException>(() => Connect("127.0.0.1"));

		// the same server starts again after a stop
		Assert.True(m_zServer.StartServer());
		LoggedIn();
	}
}
