using System;

namespace Typhoon.Client.Network
{
	/// <summary>
	/// 封包数据类型，统一在所有格式化消息包开头加2字节消息类型,
	/// 方便底层网络封包载负解析消息.
	/// </summary>
	internal enum EByteType
	{
		/// <summary>
		/// Each formatted message begins with a type tag taken from these values.
		/// </summary>
		TYPE_CMD = 1, //1个字节，可以指定高度2个字节代表. 保留字节,
		TYPE_BYTE = 2, // 1 Byte
		TYPE_SHORT = 3, // 2 Bytes
		TYPE_INT = 4, // 4 Bytes
		TYPE_LONG = 5, // 8 Bytes
		/// <summary>
		/// The first byte holds the string length.
		/// </summary>
		TYPE_STRING = 6, //前第一个字节为长度
		/// <summary>
		/// The first two bytes hold the array length.
		/// </summary>
		TYPE_BUFDATA = 7, // 前第一、二字节为数组的长度
	}
}
