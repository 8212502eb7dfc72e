/*
 * Tests TcpPeer over loopback: connecting, reporting failures, echo round trips, encryption,
 * resending after an interruption, and reconnecting. Most tests use the echo server from
 * GameServer.Start. Some open their own listener to get a refused, reset or raw connection.
 * Connect and Pump drive the same loop as a program would, Loom.Update and then peer.Update, so
 * the peer's callbacks run on the test thread. The class registers itself as an IPacketHandler to
 * check that it sees the same packets as the PacketHandler event.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Typhoon.Client.Base;
using Typhoon.Client.Stubs;
using Xunit;

namespace Typhoon.Client.Network.Tests
{
	/// <summary>
	/// The jobs, through TcpPeer and the main loop, against the stand-in game server.
	/// </summary>
	public class TcpPeerTests : IPacketHandler
	{
		/// <summary>
		/// Static, so every test shares one echo server; port 0 lets the system pick a free port.
		/// That server drops the 0xC0 0xF1 handshake and echoes every other byte.
		/// </summary>
		private static readonly int mPort = ((IPEndPoint)GameServer.Start(0).LocalEndpoint).Port;
		/// <summary>
		/// Filled by HandPackage once the test registers this instance with RegisterPacketHandler.
		/// </summary>
		private List<NetPacket> mHandled = new List<NetPacket>();

		void IPacketHandler.HandPackage(NetPacket packet)
		{
			mHandled.Add(packet);
		}

		private static NetPacket Packet(ushort command, string text)
		{
			return new NetPacket(command, Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// Each packet becomes "command:text " with a trailing space, so (7,"hello") and (8,"")
		/// give "7:hello 8: ".
		/// </summary>
		private static string Texts(List<NetPacket> packets)
		{
			string text = "";
			foreach (NetPacket packet in packets)
				text += packet.Head.Command + ":" + Encoding.UTF8.GetString(packet.Message) + " ";
			return text;
		}

		/// <summary>
		/// Runs the main loop until done holds; fails after 5 seconds.
		/// </summary>
		private static void Pump(TcpPeer peer, Func<bool> done)
		{
			// The deadline is checked on each pass, so a packet that never arrives fails the test
			// instead of hanging it.
			DateTime end = DateTime.Now.AddSeconds(5);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Loom.Update();
				if (peer.IsRunning())
					peer.Update();
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Starts the peer and runs the loop until OnAsyncConnected is raised on this thread.
		/// </summary>
		private static SocketError Connect(TcpPeer peer, int port)
		{
			// args stays null until the handler runs; thread records which thread the handler ran
			// on.
			SocketAsyncEventArgs args = null;
			int thread = 0;
			EventHandler<SocketAsyncEventArgs> handler = (sender, e) => { args = e; thread = Environment.CurrentManagedThreadId; };
			peer.OnAsyncConnected += handler;
			Assert.True(peer.StartService("127.0.0.1", port));
			Pump(peer, () => args != null);
			// Unsubscribing lets Connect be called again on the same peer without handlers piling
			// up.
			peer.OnAsyncConnected -= handler;
			Assert.Equal(Environment.CurrentManagedThreadId, thread);
			return args.SocketError;
		}

		[Fact]
		public void EachStartConnectsAndStopCloses()
		{
			TcpPeer peer = new TcpPeer();
			// StartService is called 20 times with no StopService in between, and each call must
			// connect again.
			for (int i = 0; i < 20; i++)
			{
				Assert.Equal(SocketError.Success, Connect(peer, mPort));
				Assert.True(peer.IsRunning());
			}

			peer.StopService();
			Assert.False(peer.IsRunning());
			Assert.Equal(ENetServiceState.Stop, peer.ServiceState);
		}

		[Fact]
		public void BadAddressAndRefusedPortAreReported()
		{
			TcpPeer peer = new TcpPeer();
			object sender = peer;
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			peer.OnAsyncConnected += (s, e) => { sender = s; args = e; };
			// An unresolvable host makes StartService return false and raise the handler with a
			// null sender and null args. These overwrite the non-null starting values.
			Assert.False(peer.StartService("no such host!", mPort));
			Assert.Null(sender);
			Assert.Null(args);

			// Starting and then stopping a listener yields a port that now refuses connections.
			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			closed.Stop();
			Assert.Equal(SocketError.ConnectionRefused, Connect(peer, ((IPEndPoint)closed.LocalEndpoint).Port));
			Assert.Equal(ENetServiceState.Stop, peer.ServiceState);
		}

		[Fact]
		public void SentPacketsComeBackWhole()
		{
			TcpPeer peer = new TcpPeer();
			List<string> logs = new List<string>();
			List<NetPacket> received = new List<NetPacket>();
			peer.LogHandler += log => logs.Add(log.ToString());
			peer.PacketHandler += received.Add;
			peer.RegisterPacketHandler(this);
			Connect(peer, mPort);

			Assert.True(peer.Send(Packet(7, "hello")));
			Assert.True(peer.Send(Packet(8, "")));
			// 65535 is the largest length the ushort length field in the head can hold.
			Assert.True(peer.Send(new NetPacket(9, new byte[65535])));
			Pump(peer, () => received.Count == 3);
			Assert.Equal("7:hello 8: ", Texts(received.GetRange(0, 2)));
			Assert.Equal(65535, received[2].Message.Length);
			// The registered handler must see the same packets, in the same order, as the event.
			Assert.Equal(received, mHandled);
			Assert.Contains("[INFO]: SendData Packet cmd = 8", logs);

			// A connection that the server has reset: Send reports the failure.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Connect(peer, ((IPEndPoint)listener.LocalEndpoint).Port);
			Socket server = listener.AcceptSocket();
			// A linger time of zero makes Close reset the connection. The sleep lets the reset
			// arrive before Send is tried.
			server.LingerState = new LingerOption(true, 0);
			server.Close();
			listener.Stop();
			Thread.Sleep(100);
			Assert.False(peer.Send(Packet(7, "lost")));
			peer.StopService();
		}

		[Fact]
		public void EncryptedSessionCiphersFramesAfterHandshake()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpPeer peer = new TcpPeer();
			peer.Encrypt = true;
			Connect(peer, ((IPEndPoint)listener.LocalEndpoint).Port);
			TcpClient server = listener.AcceptTcpClient();
			peer.OnConnectSucess();
			peer.Send(Packet(7, "hello"));
			// 11 bytes are the 2 handshake bytes, the 4-byte head and 5 message bytes; the message
			// starts at offset 6.
			byte[] wire = new byte[11];
			server.GetStream().ReadExactly(wire, 0, 11);
			Assert.Equal(0xC0, wire[0]);
			Assert.Equal(0xF1, wire[1]);
			Assert.NotEqual("hello", Encoding.UTF8.GetString(wire, 6, 5));
			server.Close();
			listener.Stop();

			List<NetPacket> received = new List<NetPacket>();
			peer.PacketHandler += received.Add;
			// The same peer goes on to the echo server. The echoed packets must come back with
			// their original text.
			Connect(peer, mPort);
			peer.OnConnectSucess();
			peer.Send(Packet(7, "hello"));
			peer.Send(Packet(8, "world"));
			Pump(peer, () => received.Count == 2);
			Assert.Equal("7:hello 8:world ", Texts(received));
			peer.StopService();
		}

		[Fact]
		public void InterruptedPacketsAreResentInOrder()
		{
			TcpPeer peer = new TcpPeer();
			int interrupts = 0;
			List<NetPacket> received = new List<NetPacket>();
			peer.OnInterrupt += () => interrupts++;
			peer.PacketHandler += received.Add;
			// Sending before any connection fails. The packets are kept, and OnInterrupt is raised
			// only once for both failures.
			Assert.False(peer.Send(Packet(1, "first")));
			Assert.False(peer.Send(Packet(2, "second")));
			Assert.Equal(1, interrupts);

			Connect(peer, mPort);
			// It is called twice, but the first, second and third packets must still arrive in
			// that order.
			peer.SendInterruptPacket();
			peer.SendInterruptPacket();
			peer.Send(Packet(3, "third"));
			Pump(peer, () => received.Count == 3);
			Assert.Equal("1:first 2:second 3:third ", Texts(received));

			peer.StopService();
			peer.Send(Packet(4, "lost"));
			// After StopService it must return within 5 seconds; running it on a task keeps a
			// blocking call from hanging the test.
			Assert.True(Task.Run(peer.SendInterruptPacket).Wait(5000));
		}

		private class ReconnectingPeer : TcpPeer
		{
			/// <summary>
			/// ReConnect is only reachable from a subclass, so this one exposes it.
			/// </summary>
			public bool CallReConnect()
			{
				return ReConnect();
			}
		}

		[Fact]
		public void ReConnectSendsAndReceivesAgain()
		{
			ReconnectingPeer peer = new ReconnectingPeer();
			List<NetPacket> received = new List<NetPacket>();
			peer.PacketHandler += received.Add;
			Connect(peer, mPort);
			Assert.True(peer.CallReConnect());
			peer.Send(Packet(5, "again"));
			Pump(peer, () => received.Count == 1);
			Assert.Equal("5:again ", Texts(received));
			peer.StopService();
		}
	}
}
