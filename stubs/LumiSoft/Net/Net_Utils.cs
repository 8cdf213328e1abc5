// Stand-in for LumiSoft.Net's Net_Utils: only the member that StunCheck calls.
using System.Net;
using System.Net.Sockets;

namespace LumiSoft.Net
{
    public class Net_Utils
    {
        /// <summary>
        /// Creates a socket of the given protocol for localEP's address family, bound to localEP.
        /// </summary>
        public static Socket CreateSocket(IPEndPoint localEP,ProtocolType protocolType)
        {
            SocketType socketType = protocolType == ProtocolType.Udp ? SocketType.Dgram : SocketType.Stream;
            Socket socket = new Socket(localEP.AddressFamily,socketType,protocolType);
            socket.Bind(localEP);

            return socket;
        }
    }
}
