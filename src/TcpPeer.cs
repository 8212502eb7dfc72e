/*
 * TCP peer: a TcpNetService that adds no behaviour.
 */
using System.Net.Sockets;

namespace Typhoon.Client.Network
{
    public class TcpPeer : TcpNetService
    {
        public TcpPeer() : base()
        {
        }
    }

}
