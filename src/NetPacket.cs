namespace Typhoon.Client.Network
{
	/// <summary>
	/// Head of a packet: its command and the 4 bytes that go on the wire.
	/// </summary>
	public class NetPacketHead
	{
		public ushort Command;
		/// <summary>
		/// Message length, then command, each a little-endian ushort.
		/// </summary>
		public byte[] Bytes;
	}

	/// <summary>
	/// One packet: a head and its message.
	/// </summary>
	public class NetPacket
	{
		public NetPacketHead Head;
		public byte[] Message;

		public NetPacket(ushort command, byte[] message)
		{
			Message = message;
			Head = new NetPacketHead();
			Head.Command = command;
			Head.Bytes = new byte[] { (byte)message.Length, (byte)(message.Length >> 8), (byte)command, (byte)(command >> 8) };
		}
	}
}
