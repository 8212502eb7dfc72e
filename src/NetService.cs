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

	public delegate void LogHandler(object log);

	public delegate void PacketHandler(NetPacket packet);

	public interface IPacketHandler
	{
		void HandPackage(NetPacket packet);
	}
}
