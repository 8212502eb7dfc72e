// Stand-in for the game server, not the real one: it listens on 127.0.0.1, drops a client's
// handshake (0xC0 0xF1) and echoes every other byte back as it comes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Typhoon.Client.Stubs
{
	/// <summary>
	/// Echo server standing in for the game server.
	/// </summary>
	public static class GameServer
	{
		public static void Main(string[] args)
		{
			TcpListener listener = Start(int.Parse(args[0]));
			Console.WriteLine("GameServer stand-in listening on {0}", listener.LocalEndpoint);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on 127.0.0.1 at port (0 picks a free one) and serves each client on its own thread.
		/// </summary>
		public static TcpListener Start(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accept = new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Thread echo = new Thread(() => Echo(client));
					echo.IsBackground = true;
					echo.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
			return listener;
		}

		private static void Echo(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					byte[] buffer = new byte[4096];
					stream.ReadExactly(buffer, 0, 2);
					if (buffer[0] != 0xC0 || buffer[1] != 0xF1)
						stream.Write(buffer, 0, 2);

					int read;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
						stream.Write(buffer, 0, read);
				}
				catch (IOException)
				{
				}
			}
		}
	}
}
