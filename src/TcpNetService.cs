/*
 * TCP client built on NetService. StartService opens the socket through the base, then connects
 * asynchronously and reports the result through OnAsyncConnected. ReceiveData, called by the base
 * Update, reads the bytes that are available into the shared m_NetDataBuffer, deciphering them
 * when Encrypt is on. SendData sends a packet as its 4 head bytes plus message; while the
 * connection is down it queues packets for SendInterruptPacket and fires OnInterrupt once.
 */
#region Using Directives
using Typhoon.Client.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
#endregion

namespace Typhoon.Client.Network
{
    public class TcpNetService: NetService
    {
        /// <summary>
        /// 网络断开连接回调事件
        /// </summary>
        public event NetService.InterruptCallBack OnInterrupt;

		/// <summary>
		/// Raised with the connect result; when StartService cannot resolve the address it is
		/// raised with a null sender and null args.
		/// </summary>
		public event EventHandler<SocketAsyncEventArgs> OnAsyncConnected;

        /// <summary>
        /// Packets that SendData received while the connection was down, each held once until
        /// SendInterruptPacket.
        /// </summary>
        protected List<NetPacket> mInterruptPacket = new List<NetPacket>();

        public TcpNetService() : base(SocketType.Stream, ProtocolType.Tcp)
        {

        }

        ~TcpNetService()
        {
            // Closes the socket on collection even if StopService was never called.
            StopService();
        }

        /// <summary>
        /// 接收tcp数据
        /// </summary>
        protected override void ReceiveData()
        {
            if (!IsRunning())
            {
                Log("[ERROR]: ReceiveData() is called while net service is not running.");
                return;
            }

            // Reads only while a whole m_TempBuffer still fits after m_NetDataOffset; otherwise
            // nothing is read this call and bytes wait in the socket until Update has consumed
            // complete packets.
            if ((m_NetDataBuffer.Length - m_NetDataOffset) >= m_TempBuffer.Length)
            {
                try
                {
                    // Checking Available keeps Receive from blocking the caller when nothing has
                    // arrived.
                    if (mSocket.Available > 0)
                    {
                        int last = mSocket.Receive(m_TempBuffer);
                        if (last > 0)
                        {
                            // Only the first last bytes are copied; with Encrypt on, they come
                            // from the array RecEncrypt returns.
                            byte[] data = m_TempBuffer;
                            if (m_bEncrypt)
                                data = CEncryptClient.instance.RecEncrypt(data, last, true);

                            Array.Copy(data, 0, m_NetDataBuffer, m_NetDataOffset, last);
                            m_NetDataOffset += last;
                        }
                    }
                }
                catch (SocketException e)
                {
                    Log("[ERROR] {0} Error code: {1}.", e.Message, e.ErrorCode);
                }
            }
        }

        public override void OnConnectSucess()
        {
            // Without Encrypt no prefix is sent.
            if (!m_bEncrypt) return;

            if (!IsRunning())
            {
                if (OnInterrupt != null)
                {
                    // OnInterrupt is cleared after firing, so listeners are told once and must
                    // subscribe again for the next interruption.
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: SendData() is called while net service is not running. Packet cmd = Encrypt");
                return;
            }

            CEncryptClient.instance.Init();

            try
            {
                MemoryStream ms = new MemoryStream();
                ms.WriteByte(192);
                ms.WriteByte(241);
                ms.Seek(0, SeekOrigin.Begin);
                // The two prefix bytes go out plain, not through SendEncrypt.
                mSocket.Send(ms.GetBuffer(), 0, 2, SocketFlags.None);

                ms.Close();
            }
            catch (SocketException e)
            {
                // A failed prefix send drops and closes the socket and notifies OnInterrupt
                // subscribers.
                mSocket.Disconnect(true);
                mSocket.Close();
                if (OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: Socket error when calling Send() with exception.");
                Log(e.ToString());
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="packet"></param>
        protected override bool SendData(NetPacket packet)
        {
            Log("[INFO]: SendData Packet cmd = " + packet.Head.Command);
            Log("[INFO]: IsRunning this.ServiceStat:{0} this.mSocket:{1} this.mSocket.Connected:{2}", 
                                                this.ServiceState,this.mSocket != null,
                                                this.mSocket != null && this.mSocket.Connected );
            // A packet given again while still down, for example by SendInterruptPacket, is not
            // queued twice.
            if (!IsRunning())
            {
                // Queued once for SendInterruptPacket.
                if (!mInterruptPacket.Contains(packet))
                    mInterruptPacket.Add(packet);

                if (OnInterrupt != null)
                {
                    OnInterrupt();
                    OnInterrupt = null;
                }

                Log("[ERROR]: SendData() is called while net service is not running. Packet cmd = " + packet.Head.Command + " ");
                return false;
            }

            if (packet == null || packet.Head == null || packet.Message == null)
            {
                Log("[ERROR]: SendData() is called with invalid packet.");
                return false;
            }
                
			// Same layout that Update parses on receive: 4 header bytes, then the body.
			MemoryStream ms = new MemoryStream();
			ms.Write(packet.Head.Bytes, 0, 4);
			ms.Write(packet.Message, 0, packet.Message.Length);

            ms.Seek(0, SeekOrigin.Begin);

            try
            {
                // GetBuffer returns the stream's whole internal array, which can be longer than
                // the data, so ms.Length bounds every send.
                if (m_bEncrypt)
                    mSocket.Send(CEncryptClient.instance.SendEncrypt(ms.GetBuffer(), (int)ms.Length, true), 0, (int)ms.Length, SocketFlags.None);
                else
					mSocket.Send(ms.GetBuffer(), 0, (int)ms.Length, SocketFlags.None);
            }
            catch (SocketException e)
            {
                Log("[ERROR]: Socket error when calling Send() with exception. ");
                Log(e.ToString() + " ");
                ms.Close();
                return false;
            }

            ms.Close();
            // Only a stopped service, an invalid packet or a failed Send gives false.
            return true;
        }

        public void SendInterruptPacket()
        {
            // Each queued packet goes through SendData again; the queue is then cleared whatever
            // those calls returned.
            for(int index=0; index < mInterruptPacket.Count; index++)
            {
                SendData(mInterruptPacket[index]);
            }

            mInterruptPacket.Clear();
        }

        public override bool StartService(string addr, int port)
        {
            if (!base.StartService(addr, port))
            {
                // Listeners hear a resolve failure through the same event as a connect result.
                if (OnAsyncConnected != null)
                    OnAsyncConnected.Invoke(null, null);
                return false;
            }
            try
            {
				SocketAsyncEventArgs socketAsyncConnected = new SocketAsyncEventArgs();
				socketAsyncConnected.Completed += AsyncConnected;//定义回调事件
                socketAsyncConnected.RemoteEndPoint = mIPEndPoint;
                Log("[INFO]: ConnectAsync IP:{0} Port:{1} AddressFamily:{2}", mIPEndPoint.Address, mIPEndPoint.Port, mIPEndPoint.AddressFamily);
                // ConnectAsync returns false when it finished synchronously, and then Completed is
                // not raised, so AsyncConnected is called here directly.
                if (!mSocket.ConnectAsync(socketAsyncConnected)) AsyncConnected(mSocket, socketAsyncConnected);
            }
			catch (SocketException e)  
			{
				// A synchronous socket error stops the service without raising OnAsyncConnected.
				base.StopService();
				Log("[ERROR]: Socket connect with error: " + e.ToString() + " ");
				return false;
			}
            return true;
        }

		private void AsyncConnected(object sender, SocketAsyncEventArgs acceptEventArgs)
		{
            // A failed connect stops the service, but the result is still reported below.
            if(acceptEventArgs.SocketError != SocketError.Success)
            {
                base.StopService();
            }

            // Logging and OnAsyncConnected are handed to Loom.QueueOnMainThread rather than run on
            // the thread that completed the connect.
            Loom.QueueOnMainThread(() => 
            {
				if(acceptEventArgs != null)
                	Log("[INFO]: acceptEventArgs.SocketError:{0}", acceptEventArgs.SocketError);

				if (OnAsyncConnected != null)
				{
					OnAsyncConnected.Invoke (sender, acceptEventArgs);
				}
			}
            );
		}

        protected bool ReConnect()
        {
            // The old connection is shut down and closed before a blocking Connect of a fresh socket
            // to the same endpoint.
            mSocket.Shutdown(SocketShutdown.Both);
            mSocket.Disconnect(true);
            mSocket.Close();
            mSocket = new Socket(mIPEndPoint.AddressFamily, mSocketType, mProtocolType);
            // Connect blocks and throws on failure, so true is returned only once connected.
            mSocket.Connect(mIPEndPoint); 
            return true;
        }
    }
}
