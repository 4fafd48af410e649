using System;
using System.IO;
using System.Net.Sockets;

namespace QUATELIN.DataXfer
{
	// framing of one connection: a 6 byte header (main code, sub code, length of the data
	// that follows as 4 bytes, high byte first), then that data. File contents go raw.
	public class FileXfer
	{
		public const int PH_MAIN_COMMAND_LOC			= 0;
		public const int PH_SUB_COMMAND_LOC				= 1;
		public const int PH_HEADER_SIZE					= 6;

		public const int PH_MAIN_COMMAND				= 0;
		public const int PH_SUB_COMMAND_READY			= 0;
		public const int PH_SUB_COMMAND_PING			= 1;
		public const int PH_SUB_COMMAND_CD				= 2;
		public const int PH_SUB_COMMAND_MD				= 3;
		public const int PH_SUB_COMMAND_RD				= 4;
		public const int PH_SUB_COMMAND_DEL				= 5;
		public const int PH_SUB_COMMAND_REN				= 6;
		public const int PH_SUB_COMMAND_RECV			= 7;
		public const int PH_SUB_COMMAND_SEND			= 8;
		public const int PH_SUB_COMMAND_DIR				= 9;
		public const int PH_SUB_COMMAND_SERVERINFO		= 10;

		public const int PH_MAIN_CHALLENGE				= 2;
		public const int PH_SUB_CHALLENGE_KEY			= 1;
		public const int PH_SUB_CHALLENGE_DATA			= 2;

		public const int PH_MAIN_RESPONSE				= 4;
		public const int PH_SUB_RESPONSE_ACK			= 8;
		public const int PH_SUB_RESPONSE_NACK			= 9;
		public const int PH_SUB_RESPONSE_START			= 10;
		public const int PH_SUB_RESPONSE_0BYTE_EOF		= 11;
		public const int PH_SUB_RESPONSE_PRE_EOF		= 12;

		// items of the server information block
		public const int PH_MAIN_SERVER_READ_ONLY		= 1;
		public const int PH_MAIN_SERVER_CONNECT_TEXT	= 2;

		const int		BLOCK_SIZE		= 65536;

		Socket			m_zSocket		= null;
		LoggerI			m_zLogger		= null;

		public FileXfer(Socket zSocket, LoggerI zLogger)
		{
			m_zSocket = zSocket;
			m_zLogger = zLogger;
		}

		public static void WriteHiLoLength(Stream zStream, int iLength)
		{
			zStream.WriteByte((byte)(iLength >> 24));
			zStream.WriteByte((byte)(iLength >> 16));
			zStream.WriteByte((byte)(iLength >> 8));
			zStream.WriteByte((byte)iLength);
		}

		public int GetDataLength(Byte[] arrayHeader)
		{
			return (arrayHeader[2] << 24) | (arrayHeader[3] << 16) | (arrayHeader[4] << 8) | arrayHeader[5];
		}

		public bool TransmitHeader(int iMain, int iSub)
		{
			return TransmitHeaderData(iMain, iSub, new Byte[0], 0, 0);
		}

		public bool TransmitHeaderData(int iMain, int iSub, Byte[] arrayData, int iOffset, int iLength)
		{
			MemoryStream zStream = new MemoryStream();

			zStream.WriteByte((byte)iMain);
			zStream.WriteByte((byte)iSub);
			WriteHiLoLength(zStream, iLength);
			zStream.Write(arrayData, iOffset, iLength);

			return Send(zStream.ToArray(), (int)zStream.Length);
		}

		// the stream's whole content, after its length
		public bool WriteDataBlock(MemoryStream zData)
		{
			MemoryStream zStream = new MemoryStream();

			WriteHiLoLength(zStream, (int)zData.Length);
			zData.WriteTo(zStream);

			return Send(zStream.ToArray(), (int)zStream.Length);
		}

		// the next whole header, or null once the other side has closed
		public Byte[] ReadHeader()
		{
			Byte[] arrayHeader = new Byte[PH_HEADER_SIZE];

			if (Read(arrayHeader, 0, PH_HEADER_SIZE))
				return arrayHeader;
			return null;
		}

		// reads exactly iLength bytes, however they arrive
		public bool Read(Byte[] arrayBuffer, int iOffset, int iLength)
		{
			int iRead = 0;

			try
			{
				while (0 < iLength)
				{
					iRead = m_zSocket.Receive(arrayBuffer, iOffset, iLength, SocketFlags.None);
					if (0 >= iRead)
						return false;

					iOffset += iRead;
					iLength -= iRead;
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		// true if the next header is the given pair; any data it announces is skipped
		public bool WaitOnResponse(byte byMain, byte bySub)
		{
			Byte[] arrayHeader = ReadHeader();

			if (arrayHeader == null)
				return false;

			if (!Read(new Byte[GetDataLength(arrayHeader)], 0, GetDataLength(arrayHeader)))
				return false;

			return (byMain == arrayHeader[PH_MAIN_COMMAND_LOC]) && (bySub == arrayHeader[PH_SUB_COMMAND_LOC]);
		}

		private bool Send(Byte[] arrayData, int iLength)
		{
			try
			{
				return (iLength == m_zSocket.Send(arrayData, 0, iLength, SocketFlags.None));
			}
			catch (Exception)
			{
				return false;
			}
		}

		// sends the file from lngOffset to its end
		public static bool SendFileComm(string sFile, long lngOffset, XferRate zRate, FileXfer zXfer)
		{
			Byte[]	arrayBuffer = new Byte[BLOCK_SIZE];
			int		iRead = 0;

			try
			{
				using (FileStream zFile = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					zFile.Seek(lngOffset, SeekOrigin.Begin);

					while (0 < (iRead = zFile.Read(arrayBuffer, 0, BLOCK_SIZE)))
					{
						if (!zXfer.Send(arrayBuffer, iRead))
							break;

						zRate.SetReadCount(zRate.ReadCount + iRead);
					}
				}
			}
			catch (Exception e)
			{
				zXfer.m_zLogger.WriteLog("SendFileComm: " + e.Message);
			}

			return (zRate.ReadCount == zRate.FileSize);
		}

		// receives the rest of the file (its size less lngOffset) and writes it from lngOffset on
		public static bool ReceiveFileComm(string sFile, long lngOffset, XferRate zRate, FileXfer zXfer)
		{
			Byte[]	arrayBuffer = new Byte[BLOCK_SIZE];
			long	lngLeft = zRate.FileSize - lngOffset;
			int		iBlock = 0;

			try
			{
				using (FileStream zFile = new FileStream(sFile, FileMode.OpenOrCreate, FileAccess.Write))
				{
					zFile.Seek(lngOffset, SeekOrigin.Begin);

					while (0 < lngLeft)
					{
						iBlock = (int)Math.Min(BLOCK_SIZE, lngLeft);
						if (!zXfer.Read(arrayBuffer, 0, iBlock))
							break;

						zFile.Write(arrayBuffer, 0, iBlock);
						zRate.SetReadCount(zRate.ReadCount + iBlock);
						lngLeft -= iBlock;
					}
				}
			}
			catch (Exception e)
			{
				zXfer.m_zLogger.WriteLog("ReceiveFileComm: " + e.Message);
			}

			return (0 == lngLeft);
		}

		// deletes the folder and all it holds; true when it is gone
		public static bool DeleteDirectory(string sPath)
		{
			try
			{
				Directory.Delete(sPath, true);
			}
			catch (Exception){}

			return !Directory.Exists(sPath);
		}
	}
}
