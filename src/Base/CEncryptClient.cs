namespace Typhoon.Client.Base
{
	/// <summary>
	/// The protocol's stream cipher: XORs bytes with a key stream, one stream for each direction,
	/// both from the same key.
	/// </summary>
	public class CEncryptClient
	{
		public static CEncryptClient instance = new CEncryptClient();

		private const uint KEY = 0x54594850;
		private uint mSendState = KEY;
		private uint mRecState = KEY;

		/// <summary>
		/// Starts both key streams afresh.
		/// </summary>
		public void Init()
		{
			mSendState = KEY;
			mRecState = KEY;
		}

		public byte[] SendEncrypt(byte[] buffer, int length, bool move)
		{
			return Cipher(buffer, length, move, ref mSendState);
		}

		public byte[] RecEncrypt(byte[] buffer, int length, bool move)
		{
			return Cipher(buffer, length, move, ref mRecState);
		}

		/// <summary>
		/// XORs the first length bytes in place; move says whether the stream goes on past them.
		/// </summary>
		private static byte[] Cipher(byte[] buffer, int length, bool move, ref uint state)
		{
			uint next = state;
			for (int i = 0; i < length; i++)
			{
				next = next * 214013 + 2531011;
				buffer[i] ^= (byte)(next >> 16);
			}
			if (move)
				state = next;
			return buffer;
		}
	}
}
