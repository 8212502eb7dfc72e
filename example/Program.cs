/*
 * Sends each word after HOST and PORT to the server as its own packet and prints every packet that
 * comes back. The optional --encrypt flag may appear anywhere among the arguments. The connect
 * handler sends the packets, and the packet handler counts the replies. The main loop pumps Loom
 * and the peer every 10 ms until a handler sets result, which is returned: 0 when all replies have
 * arrived, 1 when the connection fails, 2 for bad usage.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Typhoon.Client.Base;
using Typhoon.Client.Network;

namespace Typhoon.Client.Example
{
	/// <summary>
	/// The game loop's part: sends each word as a packet and prints what comes back.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			List<string> words = new List<string>(args);
			// Remove drops the first "--encrypt" and reports whether it was there, so "h 9
			// --encrypt a" leaves h, 9, a.
			bool encrypt = words.Remove("--encrypt");
			if (words.Count < 3)
			{
				Console.WriteLine("usage: HOST PORT [--encrypt] WORD...");
				return 2;
			}

			string host = words[0];
			int port = int.Parse(words[1]);
			words.RemoveRange(0, 2);
			TcpPeer peer = new TcpPeer();
			peer.Encrypt = encrypt;
			int received = 0;
			int result = -1;

			peer.LogHandler += log => Console.WriteLine("log: " + log);
			peer.OnAsyncConnected += (sender, e) =>
			{
				if (e == null || e.SocketError != SocketError.Success)
				{
					Console.WriteLine("connect failed: " + (e == null ? "the address could not be used" : e.SocketError.ToString()));
					result = 1;
					return;
				}
				// The tests call this before sending too; with Encrypt it puts the handshake bytes
				// 0xC0 0xF1 on the wire ahead of the packets.
				peer.OnConnectSucess();
				for (int i = 0; i < words.Count; i++)
					peer.Send(new NetPacket((ushort)(i + 1), Encoding.UTF8.GetBytes(words[i])));
			};
			peer.PacketHandler += packet =>
			{
				Console.WriteLine("received command {0}: {1}", packet.Head.Command, Encoding.UTF8.GetString(packet.Message));
				// Replies are counted, not matched to commands, so any words.Count packets end the
				// loop.
				if (++received == words.Count)
					result = 0;
			};

			peer.StartService(host, port);
			while (result < 0)
			{
				// Queued peer callbacks run here, on this thread; the tests check this for
				// OnAsyncConnected.
				Loom.Update();
				if (peer.IsRunning())
					peer.Update();
				Thread.Sleep(10);
			}
			peer.StopService();
			return result;
		}
	}
}
