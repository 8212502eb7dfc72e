using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Typhoon.Client.Base;

namespace Typhoon.Client.Network
{
	/// <summary>
	/// 网络服务状态.
	/// </summary>
	public enum ENetServiceState
	{
		/// <summary>
		/// Stop is 0, so it is the default value of this enum.
		/// </summary>
		Stop = 0,
		Running,
	}

	/// <summary>
	/// 网络协议预定义命令.
	/// </summary>
	internal enum ENetPredefinedCmd
	{
		/// <summary>
		/// The Start and End entries mark the range of predefined commands, not commands
		/// themselves.
		/// </summary>
		PredefineCommandStart = 0,
		Assemble,	//组装
		AssembleEnd,//组装结束
		Ping,	
		PingAck,
		Ack,
		Heartbeat,	//HB包
		PredefineCommandEnd,
	}

	/// <summary>
	/// Base of the network services: owns the socket, its state and the receive buffer.
	/// </summary>
	public abstract class NetService
	{
		public delegate void InterruptCallBack();

		/// <summary>
		/// Raised with every log line of the service.
		/// </summary>
		public event LogHandler LogHandler;

		/// <summary>
		/// Raised by Update with each whole packet received.
		/// </summary>
		public event PacketHandler PacketHandler;

		protected Socket mSocket;
		protected IPEndPoint mIPEndPoint;
		protected SocketType mSocketType;
		protected ProtocolType mProtocolType;
		protected byte[] m_TempBuffer = new byte[4096];
		/// <summary>
		/// Holds the longest frame (4 + 65535 bytes) plus one m_TempBuffer.
		/// </summary>
		protected byte[] m_NetDataBuffer = new byte[4 + 65535 + 4096];
		protected int m_NetDataOffset;
		protected bool m_bEncrypt;
		private List<IPacketHandler> m_PacketHandlers = new List<IPacketHandler>();

		public ENetServiceState ServiceState { get; protected set; }

		/// <summary>
		/// Whether frames are ciphered by CEncryptClient.
		/// </summary>
		public bool Encrypt
		{
			get { return m_bEncrypt; }
			set { m_bEncrypt = value; }
		}

		protected NetService(SocketType socketType, ProtocolType protocolType)
		{
			mSocketType = socketType;
			mProtocolType = protocolType;
		}

		public bool IsRunning()
		{
			return ServiceState == ENetServiceState.Running && mSocket != null && mSocket.Connected;
		}

		/// <summary>
		/// Opens a fresh socket for addr (an IP or a host name) and port; false when addr can't be used.
		/// </summary>
		public virtual bool StartService(string addr, int port)
		{
			IPAddress address;
			try
			{
				// An IP address is returned as it is, without a lookup.
				address = Dns.GetHostAddresses(addr)[0];
			}
			catch (Exception e)
			{
				Log("[ERROR]: Cannot resolve {0}: {1}", addr, e.Message);
				return false;
			}

			if (mSocket != null)
				mSocket.Close();
			mSocket = new Socket(address.AddressFamily, mSocketType, mProtocolType);
			mIPEndPoint = new IPEndPoint(address, port);
			m_NetDataOffset = 0;
			ServiceState = ENetServiceState.Running;
			return true;
		}

		public virtual void StopService()
		{
			if (mSocket != null)
				mSocket.Close();
			ServiceState = ENetServiceState.Stop;
		}

		public bool Send(NetPacket packet)
		{
			return SendData(packet);
		}

		public void RegisterPacketHandler(IPacketHandler handler)
		{
			m_PacketHandlers.Add(handler);
		}

		/// <summary>
		/// Called once a frame: receives, then hands on each whole packet in the buffer.
		/// </summary>
		public void Update()
		{
			ReceiveData();

			int offset = 0;
			while (m_NetDataOffset - offset >= 4)
			{
				int length = m_NetDataBuffer[offset] | m_NetDataBuffer[offset + 1] << 8;
				if (m_NetDataOffset - offset < 4 + length)
					break;

				ushort command = (ushort)(m_NetDataBuffer[offset + 2] | m_NetDataBuffer[offset + 3] << 8);
				byte[] message = new byte[length];
				Array.Copy(m_NetDataBuffer, offset + 4, message, 0, length);
				offset += 4 + length;

				NetPacket packet = new NetPacket(command, message);
				if (PacketHandler != null)
					PacketHandler(packet);
				foreach (IPacketHandler handler in m_PacketHandlers)
					handler.HandPackage(packet);
			}

			Array.Copy(m_NetDataBuffer, offset, m_NetDataBuffer, 0, m_NetDataOffset - offset);
			m_NetDataOffset -= offset;
		}

		/// <summary>
		/// Hands a log line to LogHandler; format is only formatted when args are given.
		/// </summary>
		protected void Log(string format, params object[] args)
		{
			if (LogHandler != null)
				LogHandler(args.Length > 0 ? string.Format(format, args) : format);
		}

		protected abstract void ReceiveData();

		protected abstract bool SendData(NetPacket packet);

		public abstract void OnConnectSucess();
	}

	public delegate void LogHandler(object log);

	public delegate void PacketHandler(NetPacket packet);

	public interface IPacketHandler
	{
		void HandPackage(NetPacket packet);
	}
}
