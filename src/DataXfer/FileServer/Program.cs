/*
 * Console entry point that starts the file server from its arguments, writes log lines to the
 * console and stops the server on Enter.
 */
using System;

namespace QUATELIN.DataXfer.FileServer
{
	// the start: runs the server until Enter, logging to the console
	public class Program : LoggerI
	{
		public void WriteLog(string sMessage)
		{
			Console.WriteLine(sMessage);
		}

		static int Main(string[] args)
		{
			Server zServer = null;

			if (3 > args.Length)
			{
				Console.WriteLine("Usage: FileServer.exe <port> <folder> <password> [connect message] [write]");
				return 1;
			}

			zServer = new Server(args[0], args[1], args[2], (3 < args.Length) ? args[3] : String.Empty,
				!((4 < args.Length) && args[4].Equals("write")), new Program());

			if (!zServer.StartServer())
				return 1;

			Console.WriteLine("Server running: press Enter to stop.");
			Console.ReadLine();
			zServer.StopServer(false);

			return 0;
		}
	}
}
