/*
 * Tests socket framing and file transfer over real loopback connections, and the settings reader
 * against the Settings.xml beside the test binaries. Parallel runs are off because several tests
 * rewrite that shared file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QUATELIN.DataXfer;
using QUATELIN.DataXfer.FileServer;
using QUATELIN.GenUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FileXferTests
{
	// a connected pair of loopback sockets: [0] the near end, [1] the far end
	static Socket[] Pair()
	{
		// Port 0 lets the system pick a free port, and the listener stops after its single accept.
		TcpListener zListener = new TcpListener(IPAddress.Loopback, 0);
		zListener.Start();
		Socket zNear = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		zNear.Connect(zListener.LocalEndpoint);
		Socket zFar = zListener.AcceptSocket();
		zListener.Stop();
		return new Socket[] { zNear, zFar };
	}

	[Fact]
	public void HeaderAndDataSentInPiecesAreReadWhole()
	{
		Socket[] arraySockets = Pair();
		FileXfer zXfer = new FileXfer(arraySockets[1], new Program());
		Byte[] arrayData = new Byte[258];
		arrayData[257] = 7;
		new Thread(() =>
		{
			// The six byte header comes in two sends 100 ms apart, and the data in two more, so
			// ReadHeader and Read keep reading until their counts are filled.
			arraySockets[0].Send(new Byte[] { 4, 10, 0 });
			Thread.Sleep(100);
			arraySockets[0].Send(new Byte[] { 0, 1, 2 });
			arraySockets[0].Send(arrayData, 0, 100, SocketFlags.None);
			Thread.Sleep(100);
			arraySockets[0].Send(arrayData, 100, 158, SocketFlags.None);
		}).Start();

		Byte[] arrayHeader = zXfer.ReadHeader();
		Assert.Equal(new Byte[] { 4, 10, 0, 0, 1, 2 }, arrayHeader);
		// Bytes 2 to 5 hold the length big endian: 0,0,1,2 gives 1*256 + 2 = 258.
		Assert.Equal(258, zXfer.GetDataLength(arrayHeader));
		Byte[] arrayRead = new Byte[258];
		Assert.True(zXfer.Read(arrayRead, 0, 258));
		Assert.Equal(arrayData, arrayRead);
	}

	[Fact]
	public void ReadHeaderIsNullOnceTheOtherSideCloses()
	{
		Socket[] arraySockets = Pair();
		arraySockets[0].Send(new Byte[] { 0, 1, 0 });
		arraySockets[0].Close();
		// Three of the six header bytes arrive before the close, so a partial header also gives
		// null.
		Assert.Null(new FileXfer(arraySockets[1], new Program()).ReadHeader());
	}

	[Fact]
	public void TransferCutShortFails()
	{
		Socket[] arraySockets = Pair();
		string sFile = Path.GetTempFileName();
		XferRate zRate = new XferRate();
		zRate.SetFileSize(10);
		arraySockets[0].Send(new Byte[4]);
		arraySockets[0].Close();
		// Four of ten bytes and then a close make the receive return false.
		Assert.False(FileXfer.ReceiveFileComm(sFile, 0, zRate, new FileXfer(arraySockets[1], new Program())));

		File.WriteAllBytes(sFile, new Byte[10]);
		arraySockets[1].Close();
		Assert.False(FileXfer.SendFileComm(sFile, 0, zRate, new FileXfer(arraySockets[1], new Program())));
		File.Delete(sFile);
	}

	[Fact]
	public void SettingsAreReadAsWrittenOrNullWhenMissing()
	{
		string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");
		string sKept = File.ReadAllText(sFile);
		try
		{
			File.WriteAllText(sFile, "<Settings><AllowedIPs>a, b</AllowedIPs></Settings>");
			// Items split at commas without trimming, so " b" keeps its space; a missing element
			// or a missing file gives null.
			Assert.Equal(new string[] { "a", " b" }, XMLSettings.Instance().GetSettingAsArray(ApplicationSettings.AllowedIPs));
			Assert.Null(XMLSettings.Instance().GetSettingAsArray(ApplicationSettings.DeniedIPs));
			File.Delete(sFile);
			Assert.Null(XMLSettings.Instance().GetSettingAsArray(ApplicationSettings.AllowedIPs));
		}
		finally
		{
			File.WriteAllText(sFile, sKept);
		}
	}
}
