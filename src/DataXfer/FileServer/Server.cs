/*
 * Runs a password-protected TCP file server confined to one local root directory. Server binds a
 * listening socket and runs an accept loop on a background thread. The loop filters each client by
 * IP against allow and deny tables, then hands the socket to a new Response running on its own
 * thread. Each Response first runs an RSA challenge in which the client returns the password
 * encrypted with a fresh public key. It then reads protocol headers in a loop, dispatches
 * directory, listing and file-transfer commands, and replies through FileXfer with ACK or NACK
 * headers. ServerInfo holds the root, password, banner and read-only flag shared by every session,
 * and the static shutdown flag lets sessions accepted during a stop close at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace QUATELIN.DataXfer.FileServer
{
	public class Server
	{
		/// <summary>
		/// Static, so one value is shared by every Server and every Response; StopServer sets it
		/// and StartServer clears it, while each ResponseThread reads it only once, at session
		/// start.
		/// </summary>
		public static bool		m_bShutDown		= false;

		public const int XINFO_IDX_NAME = 0;
		public const int XINFO_IDX_SIZE = 1;
		public const int XINFO_SIZE = 2;

		/// <summary>
		/// One client session: it owns the accepted socket, the FileXfer wrapped around it and the
		/// current working directory, which starts at LocalRoot and keeps a trailing backslash
		/// after every successful change so names can be appended directly.
		/// </summary>
		public class Response
		{
			Socket					m_zSocket		= null;
			ServerInfo				m_zServerInfo	= null;
			Thread					m_zResponseThread = null;
			FileXfer				m_zXfer			= null;
			/// <summary>
			/// UnicodeEncoding is UTF-16 little-endian, so the password, every post-header payload
			/// and every listing travel as two bytes per character, and the client must encode and
			/// decode the same way.
			/// </summary>
			UnicodeEncoding			m_zEncoder		= new UnicodeEncoding();
			string					m_sCurrentPath	= String.Empty;
			string					m_sLastActivity	= String.Empty;
			string					m_sID			= String.Empty;
			/// <summary>
			/// Loop flag for ResponseThread; SetDone can set it from another thread, and the socket
			/// close it also performs makes the blocked header read fail so the loop ends.
			/// </summary>
			bool					m_bDone			= false;

			/// <summary>
			/// sCount is the decimal counter assigned by ServerThread; it becomes ID, which
			/// KillConnections matches against.
			/// </summary>
			public Response(Socket skt, ServerInfo zInfo, string sCount)
			{
				m_zSocket = skt;
				m_zServerInfo = zInfo;
				m_sCurrentPath = m_zServerInfo.LocalRoot;
				m_sID = sCount;
			}

			public void SetThread(Thread zThread)
			{
				m_zResponseThread = zThread;
			}

			/// <summary>
			/// RemoteEndPoint is read before Close because a closed Socket throws when its endpoint
			/// is queried.
			/// </summary>
			public void Disconnect(string sReason)
			{
				// note the reason and kill the socket!
				SetActivityString("Disconnecting: " + m_zSocket.RemoteEndPoint.ToString() + " " + sReason);
				m_zSocket.Close();
			}

			/// <summary>
			/// Thread entry for one session, in a fixed order: wrap the socket, honour shutdown,
			/// verify the password, then dispatch headers until the stream ends or m_bDone is set.
			/// Any exception from the transport or a handler lands in the empty catch, and
			/// SetDone(true) then always runs to close the socket and drop its reference.
			/// </summary>
			public void ResponseThread()
			{
				Byte[]			arrayHeader = null;
				string			strUser = m_zSocket.RemoteEndPoint.ToString();

				m_zXfer = new FileXfer(m_zSocket, m_zServerInfo.Logger);

				// A client accepted just before StopServer is dropped here without any handshake.
				if (m_bShutDown)
				{
					m_zSocket.Close();
					return;
				}

				try
				{
					SetActivityString("Establishing connection...");

					if (VerifyPassword())
					{
						SetActivityString("Password accepted...");

						while (!m_bDone)
						{
							// A null header is treated as the end of the stream and stops the
							// loop.
							arrayHeader = m_zXfer.ReadHeader();
							if (arrayHeader != null)
							{
								ParseHeader(arrayHeader);
							}
							else
							{
								m_bDone = true;
							}
						}
					}
					else Disconnect("Password Failure");
				}
				catch (Exception){}

				// the session is over: close its socket.
				SetDone(true);

			}

			/// <summary>
			/// Handshake: wait for COMMAND/READY, send the XML-serialised public half of a newly
			/// generated RSA key as CHALLENGE/KEY, then expect CHALLENGE/DATA holding the password
			/// encrypted with that key. The payload is decrypted with PKCS#1 v1.5 padding (fOAEP
			/// false), decoded as UTF-16 and compared case-sensitively to ServerInfo.Password. The
			/// client receives ACK or NACK, and a wrong reply header or empty payload gives NACK.
			/// </summary>
			private bool VerifyPassword()
			{
				Byte[]			arrayBuffer = null;
				Byte[]			arrayRSABuffer = null;
				bool			bPassword = false;
				int				len = 0;

				if (m_zXfer.WaitOnResponse(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY))
				{
					SetActivityString("Negotiating password...");

					// given the ready signal, do the password handshake
					// 1) send back public key
					RSACryptoServiceProvider	zPubKey = new RSACryptoServiceProvider();
					// ExportParameters(false) exports only modulus and exponent, so the private
					// half stays in this process.
					RSAParameters				zParams = zPubKey.ExportParameters(false);
					MemoryStream				zBufferStream = new MemoryStream();
					XmlSerializer				zXMLSerializer = new XmlSerializer(zParams.GetType());

					// serialize the thing
					zXMLSerializer.Serialize(zBufferStream, zParams);
					zBufferStream.Seek(0, SeekOrigin.Begin);

					// OK, got the data... send it
					arrayBuffer = zBufferStream.ToArray();
					m_zXfer.TransmitHeaderData(FileXfer.PH_MAIN_CHALLENGE, FileXfer.PH_SUB_CHALLENGE_KEY,
						arrayBuffer, 0, arrayBuffer.Length);

					// 2) wait for the key back and check 
					arrayBuffer = m_zXfer.ReadHeader();
					if ((FileXfer.PH_MAIN_CHALLENGE == arrayBuffer[FileXfer.PH_MAIN_COMMAND_LOC]) &&
						(FileXfer.PH_SUB_CHALLENGE_DATA == arrayBuffer[FileXfer.PH_SUB_COMMAND_LOC]))
					{
						len = m_zXfer.GetDataLength(arrayBuffer);
						if (0 < len)
						{
							arrayRSABuffer = new Byte[len];

							m_zXfer.Read(arrayRSABuffer, 0, len);

							// Decrypt throws CryptographicException for ciphertext it cannot
							// process; there is no local catch, so the exception reaches
							// ResponseThread and ends the session without sending NACK.
							bPassword = m_zServerInfo.Password.Equals(m_zEncoder.GetString(zPubKey.Decrypt(arrayRSABuffer, false)));
						}
					}
				}

				if (bPassword)
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				else m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);

				return bPassword;
			}

			/// <summary>
			/// Dispatches one header. Only the COMMAND main type is handled, and each handler sends
			/// its own reply; the payload is passed to the handler as arrayPostHeader, which stays
			/// null when the header declares no length.
			/// </summary>
			private void ParseHeader(Byte[] arrayHeader)
			{
				int iPostHeaderLength = 0;
				Byte[] arrayPostHeader = null;
				Byte byCommand = arrayHeader[FileXfer.PH_MAIN_COMMAND_LOC];

				if (byCommand == FileXfer.PH_MAIN_COMMAND)
				{
					// if there's a post header, get it
					iPostHeaderLength = m_zXfer.GetDataLength(arrayHeader);

					// The payload is consumed before the switch, so even PING and unknown
					// sub-commands leave the stream positioned at the next header.
					if (0 < iPostHeaderLength)
					{
						arrayPostHeader = new Byte[iPostHeaderLength];
						m_zXfer.Read(arrayPostHeader, 0, iPostHeaderLength);
					}

					byCommand = arrayHeader[FileXfer.PH_SUB_COMMAND_LOC];
					switch (byCommand)
					{
						// PING is answered with a bare ACK and changes no state.
						case FileXfer.PH_SUB_COMMAND_PING:
							m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
						break;
						case FileXfer.PH_SUB_COMMAND_CD:
							ChangeDirectory(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_MD:
							CreateDirectory(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_RD:
							RemoveDirectory(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_DEL:
							DeleteFile(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_REN:
							RenameFile(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_RECV:
							ReceiveFile(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_SEND:
							SendFile(arrayPostHeader);
						break;
						case FileXfer.PH_SUB_COMMAND_DIR:
							SendFileList();
						break;
						case FileXfer.PH_SUB_COMMAND_SERVERINFO:
							SendServerInformation();
						break;
						// Sub-command 160 ends the session without a reply: SetDone closes the
						// socket and the loop stops at its next check.
						case 160:
							SetActivityString("SUCCESS: Transaction Completed: Closing socket.");
							SetDone(true);
						break;
						// Unknown sub-commands get a RESPONSE header with sub-code 161 and the
						// session continues.
						default:
							m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, 161);
						break;
					}
				}
				else
				{
					// Any main type other than COMMAND gets the same 161 reply, and its payload is
					// not read.
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, 161);
				}

				return;
			}

			/// <summary>
			/// Sends ACK, waits for READY, then one data block of tagged records built by
			/// WriteValueToMemoryStream: the read-only flag as "R" or "W", the connect message when
			/// non-empty, and a closing record with tag 3 and text "0000". Without READY the client
			/// is disconnected.
			/// </summary>
			private void SendServerInformation()
			{
				MemoryStream zStream = null;

				// send standard response.
				m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);

				if (m_zXfer.WaitOnResponse(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY))
				{
					zStream = new MemoryStream();
				
					if (m_zServerInfo.ReadOnlyMode)
						WriteValueToMemoryStream(FileXfer.PH_MAIN_SERVER_READ_ONLY, "R", zStream);
					else WriteValueToMemoryStream(FileXfer.PH_MAIN_SERVER_READ_ONLY, "W", zStream);

					if (0 < m_zServerInfo.ConnectMessage.Length)
						WriteValueToMemoryStream(FileXfer.PH_MAIN_SERVER_CONNECT_TEXT, m_zServerInfo.ConnectMessage, zStream);

					// very trailing item.
					WriteValueToMemoryStream(3, "0000", zStream);

					m_zXfer.WriteDataBlock(zStream);
				}
				else
				{
					Disconnect("Server/Client version mismatch");
				}
			}

			/// <summary>
			/// Appends one record: a tag byte, the UTF-16 byte count written by
			/// FileXfer.WriteHiLoLength, then the bytes. For example, "R" gives the tag, a count of
			/// 2, then bytes 0x52 0x00. A null string is written as empty, strings over 0xFFFF
			/// characters are refused with nothing written, and a failed write returns false.
			/// </summary>
			private bool WriteValueToMemoryStream(byte byValue, string str, MemoryStream zStream)
			{
				int iLength = 0;
				Byte[] byStr = null;

				if (str == null) str = String.Empty;
				iLength = str.Length;

				if (iLength > 0xFFFF) return false;

				try
				{
					byStr = m_zEncoder.GetBytes(str);

					zStream.WriteByte(byValue);
					FileXfer.WriteHiLoLength(zStream, byStr.Length);
					zStream.Write(byStr, 0, byStr.Length);
				}
				catch (Exception){return false;}

				return true;
			}


			/// <summary>
			/// Refused in read-only mode. The name must contain no backslash and must resolve
			/// strictly below LocalRoot once joined to the current path; for example, current
			/// "C:\root\a\" plus "b" gives "C:\root\a\b". A directory that already exists counts as
			/// success, and the reply is always ACK or NACK.
			/// </summary>
			private void CreateDirectory(Byte[] arrayPostHeader)
			{
				bool bSuccess = false;
				DirectoryInfo zDirInfo = null;

				if (!m_zServerInfo.ReadOnlyMode)
				{
					string strDir = m_zEncoder.GetString(arrayPostHeader);

					if ((0 > strDir.IndexOf("\\")) && IsUnderRoot(m_sCurrentPath + strDir, false))
					{
						strDir = m_sCurrentPath + strDir;

						if (Directory.Exists(strDir))
						{
							bSuccess = true;
						}
						else
						{
							try
							{
								zDirInfo = Directory.CreateDirectory(strDir);
								bSuccess = zDirInfo.Exists;
							}
							catch (Exception){}
						}

						SetActivityString("MD: " + bSuccess + " : " + strDir);
					}
				}

				if (bSuccess)
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				else m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
			}

			/// <summary>
			/// Refused in read-only mode, for names containing a backslash or starting with "..",
			/// and for paths that fall outside the root. Attributes are reset to Normal first
			/// because File.Delete throws on a read-only file. Success means the file is gone
			/// afterwards, so a name that did not exist is also acknowledged.
			/// </summary>
			private void DeleteFile(Byte[] arrayPostHeader)
			{
				bool bSuccess = false;
				string strFile = m_zEncoder.GetString(arrayPostHeader);

				if (!m_zServerInfo.ReadOnlyMode && (0 > strFile.IndexOf("\\")) 
					&& !strFile.Equals("..") && !strFile.StartsWith("..")
					&& IsUnderRoot(m_sCurrentPath + strFile, false))
				{
					strFile = m_sCurrentPath + strFile;
					if (File.Exists(strFile))
					{
						try
						{
							File.SetAttributes(strFile, FileAttributes.Normal);
							File.Delete(strFile);
						}
						catch (Exception){}

						bSuccess = !(File.Exists(strFile));
					}
					else
					{
						bSuccess = true;
					}

					SetActivityString("DEL: " + bSuccess + " : " + strFile);
				}

				if (bSuccess)
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				else m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
			}


			/// <summary>
			/// The payload is "old:new", split at the first colon only, so "a.txt:b.txt" renames
			/// a.txt to b.txt and any later colons stay in the new name. Both names must resolve
			/// below the root, and the move runs only when the old file exists and the new one does
			/// not, so an existing file is not replaced; success is confirmed by the new name
			/// existing.
			/// </summary>
			private void RenameFile(Byte[] arrayPostHeader)
			{
				bool bSuccess = false;
				string strOldName = String.Empty, strNewName = String.Empty;
				string strData = String.Empty;
				string[] arrayNames = null;

				if (!m_zServerInfo.ReadOnlyMode)
				{
					strData = m_zEncoder.GetString(arrayPostHeader);

					if ((0 > strData.IndexOf("\\")) 
						&& !strData.Equals("..") && !strData.StartsWith(".."))
					{
						arrayNames = strData.Split(new char[] {':'}, 2);

						if ((2 == arrayNames.Length)
							&& IsUnderRoot(m_sCurrentPath + arrayNames[0], false)
							&& IsUnderRoot(m_sCurrentPath + arrayNames[1], false))
						{
							strOldName = arrayNames[0];
							strNewName = arrayNames[1];

							// make sure old name exists and new name doesn't
							if (File.Exists(m_sCurrentPath + strOldName)
								&& !File.Exists(m_sCurrentPath + strNewName))
							{
								try
								{
									File.Move(m_sCurrentPath + strOldName, m_sCurrentPath + strNewName);

									bSuccess = (File.Exists(m_sCurrentPath + strNewName));
								}
								catch (Exception){}
							}
						}
					}
				}

				if (bSuccess)
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				else m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
			}


			/// <summary>
			/// The name rules are the same as DeleteFile; removing the directory and reporting
			/// whether it worked are left to FileXfer.DeleteDirectory.
			/// </summary>
			private void RemoveDirectory(Byte[] arrayPostHeader)
			{
				bool bSuccess = false;
				string strFile = m_zEncoder.GetString(arrayPostHeader);

				if (!m_zServerInfo.ReadOnlyMode && (0 > strFile.IndexOf("\\")) 
					&& !strFile.Equals("..") && !strFile.StartsWith("..")
					&& IsUnderRoot(m_sCurrentPath + strFile, false))
				{
					bSuccess = FileXfer.DeleteDirectory(m_sCurrentPath + strFile);
				}

				if (bSuccess)
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				else m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
			}


			/// <summary>
			/// Accepts three forms. ".." moves up one level unless the session is already at
			/// LocalRoot; a name containing a backslash is taken relative to LocalRoot, with any
			/// leading backslash dropped; anything else is a subdirectory of the current path. The
			/// stored path always ends in a backslash, the reply is ACK or NACK, and the return
			/// value matches it.
			/// </summary>
			private bool ChangeDirectory(Byte[] arrayPostHeader)
			{
				DirectoryInfo	zNewDir;
				string			strRequestedDir = m_zEncoder.GetString(arrayPostHeader);
				bool			bChanged = false;
				int				iPos;

				SetActivityString("Attempting directory change : " + strRequestedDir);

				if (strRequestedDir.Equals(".."))
				{
					// Example: current "C:\root\a\b\": the first LastIndexOf finds the trailing
					// slash and the cut gives "C:\root\a\b"; the second finds the slash before
					// "b", and Substring(0, iPos + 1) gives "C:\root\a\".
					if (!m_sCurrentPath.Equals(m_zServerInfo.LocalRoot))
					{
						strRequestedDir = m_sCurrentPath;
						iPos = strRequestedDir.LastIndexOf("\\");

						if (0 < iPos)
						{
							// chop off the directory from before.
							strRequestedDir = strRequestedDir.Substring(0, iPos);

							// get the previous directory...
							iPos = strRequestedDir.LastIndexOf("\\");

							if (0 < iPos)
							{
								strRequestedDir = strRequestedDir.Substring(0, iPos + 1);

								// make sure it isn't outside the LocalRoot!!!!!
								if (strRequestedDir.StartsWith(m_zServerInfo.LocalRoot)
									&& IsUnderRoot(strRequestedDir, true))
								{
									m_sCurrentPath = strRequestedDir;
									bChanged = true;
								}
							}
						}
					}
				}
				else if (0 <= strRequestedDir.IndexOf("\\"))
				{
					// full path... oh boy

					// some apps will slash in front.
					if (strRequestedDir.StartsWith("\\")) 
						strRequestedDir = strRequestedDir.Remove(0, 1);

					// Example: "\docs\x" becomes LocalRoot + "docs\x", and the directory must
					// exist.
					strRequestedDir = m_zServerInfo.LocalRoot + strRequestedDir;

					if (Directory.Exists(strRequestedDir))
					{
						zNewDir = new DirectoryInfo(strRequestedDir);
						// In this branch containment is judged by an upper-cased prefix comparison
						// of the full paths rather than by IsUnderRoot.
						string strNewPath = zNewDir.FullName.ToUpper();
						if (strNewPath.StartsWith(new DirectoryInfo(m_zServerInfo.LocalRoot).FullName.ToUpper()))
						{
							if (!strRequestedDir.EndsWith("\\"))
							{
								strRequestedDir += "\\";
							}
							m_sCurrentPath = strRequestedDir;
							bChanged = true;
						}
					}
				}
				else
				{
					// fold in the current directory.
					strRequestedDir = m_sCurrentPath + strRequestedDir + "\\";

					if (Directory.Exists(strRequestedDir) 
						&& strRequestedDir.StartsWith(m_zServerInfo.LocalRoot)
						&& IsUnderRoot(strRequestedDir, true))
					{
						m_sCurrentPath = strRequestedDir;
						bChanged = true;
					}
				}

				if (bChanged)
				{
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);
				}
				else
				{
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
				}

				// On failure this logs the rejected candidate path, not the unchanged current
				// path.
				SetActivityString("CD : " + strRequestedDir + " : " + bChanged);
				return bChanged;
			}

			// true if the resolved path lies within LocalRoot (or is LocalRoot itself when bAllowRoot)
			private bool IsUnderRoot(string sPath, bool bAllowRoot)
			{
				// Both paths are normalised by Path.GetFullPath, which resolves "." and ".."
				// segments, and each gets a trailing separator so "C:\root\" cannot prefix
				// "C:\rootx\". Comparison ignores case. For example, root "C:\root\" and
				// "C:\root\a\..\..\x" resolve to "C:\root\" and "C:\x\", giving false. A path that
				// GetFullPath rejects also gives false.
				try
				{
					string sRoot = Path.GetFullPath(m_zServerInfo.LocalRoot);
					string sFull = Path.GetFullPath(sPath);

					if (!sRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) sRoot += Path.DirectorySeparatorChar;
					if (!sFull.EndsWith(Path.DirectorySeparatorChar.ToString())) sFull += Path.DirectorySeparatorChar;

					if (!sFull.StartsWith(sRoot, StringComparison.OrdinalIgnoreCase))
						return false;

					// With bAllowRoot false, a path that normalises to the root itself has the
					// same length and is refused.
					return bAllowRoot || (sFull.Length > sRoot.Length);
				}
				catch (Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Builds two UTF-16 blocks from the current directory: directory names each followed
			/// by ":", then files as "name|length|ticks:", for example "a.txt|120|&lt;ticks&gt;:".
			/// It sends ACK, then waits for READY before each block, directories first, and returns
			/// true only if both blocks were written.
			/// </summary>
			private bool SendFileList()
			{
				MemoryStream		ms = null;
				MemoryStream		msDirs = null;
				FileInfo[]			arrayFiles = new DirectoryInfo(m_sCurrentPath).GetFiles();
				DirectoryInfo[]		arrayDirs = new DirectoryInfo(m_sCurrentPath).GetDirectories();
				string				strFile;
				bool				bResponse = false;
				Byte[]				arrayBuffer = null;

				SetActivityString("Sending File Listing " + m_sCurrentPath);

				if (arrayFiles != null)
				{
					ms = new MemoryStream();
					msDirs = new MemoryStream();

					// Dirs. (directories) first.
					for (int i = 0; i < arrayDirs.Length; i++)
					{
						strFile = arrayDirs[i].Name + ":";

						arrayBuffer = m_zEncoder.GetBytes(strFile);
						msDirs.Write(arrayBuffer, 0, arrayBuffer.Length);
					}

					// write out the files now.
					for (int i = 0; i < arrayFiles.Length; i++)
					{
						// mangle some data here... 
						// e.g. [name]|[length]|[last modified]:
						strFile = arrayFiles[i].Name 
							+ "|"
							+ arrayFiles[i].Length + "|"
							+ arrayFiles[i].LastWriteTime.Ticks + ":";
						
						arrayBuffer = m_zEncoder.GetBytes(strFile);
						ms.Write(arrayBuffer, 0, arrayBuffer.Length);
					}

					// send standard response.
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_ACK);

					if (m_zXfer.WaitOnResponse(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY))
					{
						bResponse = m_zXfer.WriteDataBlock(msDirs);

						if (m_zXfer.WaitOnResponse(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY))
						{
							bResponse &= m_zXfer.WriteDataBlock(ms);
						}
						else bResponse = false;
					}
				}

				return bResponse;
			}


			/// <summary>
			/// Handles a client upload with payload "name:length". It is refused in read-only mode,
			/// for a payload without a colon, and for a name with a backslash or outside the root.
			/// A non-numeric length makes Int64.Parse throw outside the try, which ends the session
			/// in ResponseThread.
			/// </summary>
			private bool ReceiveFile(Byte[] arrayPostHeader)
			{
				FileInfo		zFile = null;
				Byte[]			arrayBuffer = null;
				string[]		strValues;
				string			strLocalFile = null;
				long			lngLength = 0;
				long			lngOffset = 0;
				bool			bStatus = false;
				XferRate		zXferRateInfo;

				if (m_zServerInfo.ReadOnlyMode)
				{
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
					return false;
				}

				strValues = m_zEncoder.GetString(arrayPostHeader).Split(':');

				if (2 <= strValues.Length)
				{
					strLocalFile = strValues[0];
					lngLength = Int64.Parse(strValues[1]);
				}
				else
				{
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
					return false;
				}

				// no directory overrides.
				if ((0 <= strLocalFile.IndexOf("\\")) || !IsUnderRoot(m_sCurrentPath + strLocalFile, false))
				{
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
					return false;
				}

				// File.Create truncates an existing file, so a zero-length upload empties any file
				// already using that name, and the client gets 0BYTE_EOF instead of START.
				if (0 == lngLength)
				{
					try
					{
						File.Create(m_sCurrentPath + strLocalFile).Close();
					}
					catch (Exception)
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
						return false;
					}

					// notify of 0 byte file.
					m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_0BYTE_EOF);
					return true;
				}

				try
				{
					// Transfers resume: the offset is the existing file's size, sent back as
					// decimal UTF-16 text in START, and ReceiveFileComm writes from there. For
					// example, a 1000-byte upload with 400 bytes already on disk sends "400". A
					// negative length gets NACK.
					if (lngLength > 0)
					{
						zFile = new FileInfo(m_sCurrentPath + strLocalFile);

						if (zFile.Exists)
						{
							// 1) check local file to continue on?
							lngOffset = zFile.Length;
						}

						SetActivityString("File Recieve: Start Transfer : " + m_sCurrentPath + strLocalFile);

						// tell the client to start at the end of the current file...
						arrayBuffer = m_zEncoder.GetBytes(lngOffset.ToString());
						m_zXfer.TransmitHeaderData(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_START, arrayBuffer, 0, arrayBuffer.Length);

						// start the actual receive comm and then log stuff and finalize the file receive
						zXferRateInfo = new XferRate();
						zXferRateInfo.SetFileSize(lngLength);
						zXferRateInfo.SetReadCount(lngOffset);
						bStatus = FileXfer.ReceiveFileComm(m_sCurrentPath + strLocalFile, lngOffset, zXferRateInfo, m_zXfer);
						zXferRateInfo = null;

					}
					else
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
					}
				}
				catch(Exception){}

				SetActivityString("File Receive: [" + strLocalFile + "] End Transfer : " + bStatus);

				return bStatus;
			}

			/// <summary>
			/// Handles a client download with payload "name:offset", where offset is the number of
			/// bytes the client already holds; a null payload returns with no reply. Replies are
			/// NACK for a bad or missing name, 0BYTE_EOF for an empty file, PRE_EOF when the offset
			/// reaches the size, and otherwise START carrying the total size. For example, a
			/// 1000-byte file with offset 400 sends "1000" and then streams 600 bytes.
			/// </summary>
			private bool SendFile(Byte[] arrayPostHeader)
			{
				FileInfo		zFile = null;
				string[]		strValues;
				string			strRemoteFile = "";
				byte[]			arrayBuffer = null;
				long			lngFileLength = 0;
				long			lngOffset = 0;
				bool			bStatus = false;
				XferRate		zXferRateInfo;

				if (arrayPostHeader == null)
					return false;

				try
				{
					strValues = m_zEncoder.GetString(arrayPostHeader).Split(':');

					if (2 <= strValues.Length)
					{
						// A payload without a colon leaves the name empty, and the checks below
						// then answer NACK.
						strRemoteFile = strValues[0];
						lngOffset = Int64.Parse(strValues[1]);
					}

					// no directory overrides.
					if ((0 <= strRemoteFile.IndexOf("\\")) || !IsUnderRoot(m_sCurrentPath + strRemoteFile, false))
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
						SetActivityString("File Request(Bad Name): Failed : " + strRemoteFile);
						return false;
					}

					zFile = new FileInfo(m_sCurrentPath + strRemoteFile);

					if (!zFile.Exists)
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_NACK);
						SetActivityString("File Request: Failed : " + strRemoteFile);
						return false;
					}
					
					
					lngFileLength = zFile.Length;

					if (0 == lngFileLength)
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_0BYTE_EOF);
						return true;
					}

					if (lngFileLength <= lngOffset)
					{
						m_zXfer.TransmitHeader(FileXfer.PH_MAIN_RESPONSE, FileXfer.PH_SUB_RESPONSE_PRE_EOF);
						SetActivityString("File Request: Offset too large (already done?) : " + strRemoteFile);
						return false;
					}

					// all okay, send OK to start
					arrayBuffer = m_zEncoder.GetBytes(lngFileLength.ToString());
					m_zXfer.TransmitHeaderData(FileXfer.PH_MAIN_RESPONSE, 
						FileXfer.PH_SUB_RESPONSE_START, arrayBuffer, 0, arrayBuffer.Length);

					// Without READY from the client nothing is streamed and false is returned.
					if (m_zXfer.WaitOnResponse(FileXfer.PH_MAIN_COMMAND, FileXfer.PH_SUB_COMMAND_READY))
					{
						if (lngOffset > 0)
							SetActivityString("File Request: Start Transfer : " + m_sCurrentPath + strRemoteFile + " : " + lngOffset);
						else SetActivityString("File Request: Start Transfer : " + m_sCurrentPath + strRemoteFile);

						// start the actual send comm and then log stuff and finalize the file send
						zXferRateInfo = new XferRate();
						zXferRateInfo.SetFileSize(lngFileLength);
						zXferRateInfo.SetReadCount(lngOffset);
						bStatus = FileXfer.SendFileComm(m_sCurrentPath + strRemoteFile, lngOffset, zXferRateInfo, m_zXfer);
						zXferRateInfo = null;
					}
				}
				catch (Exception){}

				SetActivityString("File Request: [" + strRemoteFile + "] End Transfer : " + bStatus);

				return bStatus;
			}

			/// <summary>
			/// Called by ResponseThread, by ParseHeader and by KillConnections on other threads. It
			/// sets the loop flag, optionally closes the socket while ignoring close errors, then
			/// drops the reference so EndPointIP reports null from then on.
			/// </summary>
			public void SetDone(bool bKill)
			{
				m_bDone = true;
				if (bKill)
				{
					try
					{
						m_zSocket.Close();
					}
					catch (Exception){}
				}
				m_zSocket = null;
			}

			/// <summary>
			/// Returns null once the session has ended; reading Available throws on a closed
			/// socket, and the catch turns that into null.
			/// </summary>
			public string EndPointIP
			{
				get
				{
					try
					{
						if ((null != m_zSocket) && (0 <= m_zSocket.Available))
							return m_zSocket.RemoteEndPoint.ToString();
					}
					catch(Exception){}
					return null;
				}
			}

			private void SetActivityString(string sActivity)
			{
				m_sLastActivity = sActivity;
			}

			/// <summary>
			/// The latest status line set by the session thread, exposed so other threads can read
			/// the session's state.
			/// </summary>
			public string LastActivity
			{
				get
				{
					return m_sLastActivity;
				}
			}

			public string ID
			{
				get
				{
					return m_sID;
				}
			}
		}

		/// <summary>
		/// Settings shared by every session, fixed at construction; the constructor appends a
		/// backslash to the root so the handlers can build paths by string concatenation.
		/// </summary>
		public class ServerInfo
		{
			string			m_sLocalRoot			= "";
			string			m_sPassword				= "";
			string			m_sConnectMessage		= "";
			bool			m_bReadOnlyMode			= true;
			LoggerI			m_zLogger				= null;

			public ServerInfo(string sLocalRoot, string sPassword, 
				string sConnectMessage, bool bReadOnlyMode, LoggerI zLogger)
			{
				m_sLocalRoot = sLocalRoot;
				if (!m_sLocalRoot.EndsWith("\\"))
				{
					m_sLocalRoot += "\\";
				}
				m_sPassword = sPassword;
				m_sConnectMessage = sConnectMessage;
				m_bReadOnlyMode = bReadOnlyMode;
				m_zLogger = zLogger;
			}

			public string LocalRoot
			{
				get
				{
					return m_sLocalRoot;
				}
			}

			public string Password
			{
				get
				{
					return m_sPassword;
				}
			}

			public string ConnectMessage
			{
				get
				{
					return m_sConnectMessage;
				}
			}

			public bool ReadOnlyMode
			{
				get
				{
					return m_bReadOnlyMode;
				}
			}

			public LoggerI Logger
			{
				get
				{
					return m_zLogger;
				}
			}

		}

		Socket					m_zServerSocket	= null;

		bool					m_bRun			= true;
		/// <summary>
		/// Used when the port text passed to the constructor does not parse.
		/// </summary>
		int						m_nPort			= 1234;

		Thread					m_zServerThread	= null;
		ServerInfo				m_zServerInfo	= null;
		/// <summary>
		/// Every accepted Response is added to this list under a lock, and KillConnections searches
		/// it under the same lock; ResponseCollection returns this same list.
		/// </summary>
		ArrayList				m_alResponses	= null;
		LoggerI					m_zLogger		= null;
		/// <summary>
		/// Keys are trimmed, lower-cased IP strings with null values; UpdateFilters rebuilds both
		/// tables.
		/// </summary>
		Hashtable				m_htAllowed;
		Hashtable				m_htDenied;

		/// <summary>
		/// Private, so a Server can only be built with its settings.
		/// </summary>
		private Server()
		{
		}


		/// <summary>
		/// Records the settings and port only; no socket is opened until StartServer. A port that
		/// does not parse is logged and 1234 is kept.
		/// </summary>
		public Server(string sPort, string sLocalRoot, string sPassword, string sConnectMessage, bool bReadOnlyMode, LoggerI zLogger)
		{
			m_zLogger = zLogger;
			m_zServerInfo = new ServerInfo(sLocalRoot, sPassword, sConnectMessage, bReadOnlyMode, m_zLogger);
			m_alResponses = new ArrayList();

			try
			{
				m_nPort = int.Parse(sPort);
			}
			catch(System.Exception)
			{
				WriteLog("Bad port specified, defaulting to: " + m_nPort);
			}
		}

		//
		// StartServer
		//
		public bool StartServer()
		{

			// refresh information for access control...
			UpdateFilters();

			// attempt to start the server socket

			m_zServerThread = new Thread(new ThreadStart(ServerThread));
			m_zServerThread.Name = "StartServer";

			// bind and listen to the socket
			try
			{
				// Access filters are refreshed before this point, so the accept loop starts with
				// the current lists. A failure in socket creation, option setting, bind or listen
				// lands in the catch, which logs, nulls the socket and returns false.
				m_zServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				// with linger on and zero time, makes sure each socket is immediately closed (test
				// to see if this helps with some of the "weird performance" i've seen in the past)
				LingerOption zLinger = new LingerOption(true, 0);

				// set socket as immediate close
				m_zServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, zLinger);

				// bind and listen to the given port number
				IPEndPoint zHost = new IPEndPoint(IPAddress.Any, m_nPort);
				// IPAddress.Any binds every local IPv4 interface on the chosen port.
				m_zServerSocket.Bind(zHost);

				// 32 outstanding at a time should be PLENTY!
				m_zServerSocket.Listen(32);

				m_zLogger.WriteLog("Server Started...");

				// m_bRun is set before the thread starts so its loop runs at least once, and the
				// shutdown flag is cleared afterwards.
				m_bRun = true;
				m_zServerThread.Start();

				m_bShutDown = false;

				return true;
			}
			catch(Exception)
			{
				WriteLog("Failed to initialize server socket! Port in use?");
				m_zServerSocket = null;
			}
			return false;
		}

		/// <summary>
		/// Both flags are set first, so the accept loop and any session starting now see the stop;
		/// sessions already running continue. A forced stop closes the listener, making Accept
		/// throw, and aborts the thread, ignoring errors from either.
		/// </summary>
		public void StopServer(bool bForceShutdown)
		{

			m_bShutDown = true;
			m_bRun = false;
			if (bForceShutdown == true)
			{
				m_zLogger.WriteLog("Forcing Shutdown...");

				// close the server socket. This will kill the thread that is currently blocking
				try
				{
					m_zServerSocket.Close();
				}
				catch(Exception){}

				try
				{
					m_zServerThread.Abort();
				}
				catch(Exception){}

				// the aborted thread can't mark its handle as invalid.
				m_zServerThread = null;
			}
			else
			{
				// create a dummy connection to kill the blocking accept
				Socket dummySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					dummySocket.Connect(new IPEndPoint(IPAddress.Loopback, m_nPort));
					dummySocket.Close();
				}
				catch(Exception){}
				
			}
		}

		/// <summary>
		/// Accept loop: each socket is filtered by AllowConnection, and allowed ones get a
		/// sequential ID (1, 2, 3...) used both as the Response ID and in the thread name.
		/// Exceptions from Accept or session setup are swallowed and the loop continues, so it ends
		/// only when m_bRun is false. On exit it closes the listener and nulls both handles, so
		/// IsServerRunning then reports false.
		/// </summary>
		void ServerThread()
		{
			int			iCount = 0;
			Response	zResponse = null;
			Thread		zThread = null;
			Socket		zSocket = null;

			while (m_bRun == true)
			{
				// this thread will block on the accept until a connection is made.
				try
				{
					zSocket = m_zServerSocket.Accept();

					// found someone.
					if (!AllowConnection(zSocket.RemoteEndPoint.ToString()))
					{
						m_zLogger.WriteLog("Denied Connection: " + zSocket.RemoteEndPoint.ToString());
						zSocket.Close();
					}
					else
					{
						m_zLogger.WriteLog("Client Connected: " + zSocket.RemoteEndPoint.ToString());

						iCount++;

						zResponse = new Response(zSocket, m_zServerInfo, iCount.ToString());
						lock(m_alResponses)
						{
							m_alResponses.Add(zResponse);
						}

						// better name the thread...
						zThread = new Thread(new ThreadStart(zResponse.ResponseThread));
						zThread.Name = "Response" + iCount;

						zResponse.SetThread(zThread);

						// set the user thread running...
						zThread.Start();
					}
				}
				catch(Exception)
				{
				}
			}

			try
			{
				// close the server socket.
				m_zServerSocket.Close();
			}
			catch(Exception){}

			// mark handles as invalid.
			m_zServerSocket = null;
			m_zServerThread = null;
			
			WriteLog("ServerThread: Graceful shutdown...");			
		}

		public bool IsServerRunning()
		{
			// The thread handle is nulled both by ServerThread on exit and by a forced StopServer.
			if (m_zServerThread == null)
				return false;
			else return true;
		}

		// clean up any used connections
		public void KillConnections(string[] arrayConnections)
		{
			Response zResp = null;

			// Each requested ID is compared with every Response ID; a match has its socket closed,
			// which ends that session's blocked read. IDs that match nothing are ignored.
			for (int i = 0; i < arrayConnections.Length; i++)
			{
				lock(m_alResponses)
				{
					foreach(Object zObject in m_alResponses)
					{
						zResp = (Response)zObject;

						if (zResp.ID.Equals(arrayConnections[i]))
						{
							zResp.SetDone(true);
						}
					}
				}
			}
		}

		public ArrayList ResponseCollection
		{
			get
			{
				return m_alResponses;
			}
		}

		public void UpdateFilters()
		{
			// from the container, let's get the access control lists...
			m_htAllowed = CreateFilterHashTable(QUATELIN.GenUtils.XMLSettings.Instance().GetSettingAsArray(QUATELIN.GenUtils.ApplicationSettings.AllowedIPs));
			// Both lists come from the application settings singleton, and the new tables replace
			// the old ones wholesale.
			m_htDenied = CreateFilterHashTable(QUATELIN.GenUtils.XMLSettings.Instance().GetSettingAsArray(QUATELIN.GenUtils.ApplicationSettings.DeniedIPs));
		}

		// helper function for UpdateFilters...
		private Hashtable CreateFilterHashTable(string[] sFilter)
		{
			// A null list gives an empty table; entries are trimmed and lower-cased, and blank
			// ones are skipped. Hashtable.Add throws on a duplicate key, so a list that names the
			// same address twice makes UpdateFilters throw.
			Hashtable htReturn = new Hashtable();
			string sCleanup = String.Empty;

			if (null == sFilter)
			{
				// assume none.
				return htReturn;
			}

			// simply create a hashtable of the items in the specified string array (pre-cleaned)
			for(int i = 0; i < sFilter.Length; i++)
			{
				sCleanup = sFilter[i].Trim().ToLower();
				if (0 < sCleanup.Length)
				{
					htReturn.Add(sCleanup, null);
				}
			}

			return htReturn;
		}

		// true if we are allowed to connect to an IP address (from the socket)
		private bool AllowConnection(string sIP)
		{
			string sTemp = sIP.Trim().ToLower();
			string sCleanUp = sTemp.Substring(0, sIP.IndexOf(":"));

			// localhost can always connect.
			if (sCleanUp.Equals("127.0.0.1"))
				return true;

			// until proven otherwise (either by allowing turning the connection down)
			if (!m_htAllowed.ContainsKey(sCleanUp))
			{
				// if "not" allowed we need to evaluate the deny list.
				if ((m_htDenied.ContainsKey(sCleanUp)) ||
					(m_htDenied.ContainsKey("*")))
					return false;
			}

			// all else fails
			return true;

		}

		public void WriteLog (string sMessage)
		{
			// Forwards to the logger supplied at construction.
			m_zLogger.WriteLog(sMessage);
		}
	} // end class
}
