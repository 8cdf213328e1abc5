// Stand-in for LumiSoft.Net's STUN_Client: one RFC 5389 Binding Request, no NAT-type tests.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace LumiSoft.Net.STUN.Client
{
    public class STUN_Client
    {
        private static readonly byte[] MagicCookie = { 0x21,0x12,0xA4,0x42 };

        /// <summary>
        /// Sends a Binding Request from socket to host:port, retransmitting it for about two seconds,
        /// and returns the mapped address of the answer with the same transaction id.
        /// </summary>
        public static STUN_Result Query(string host,int port,Socket socket)
        {
            IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            EndPoint remoteEP = new IPEndPoint(address,port);
            byte[] request = new byte[20];
            request[1] = 0x01;
            MagicCookie.CopyTo(request,4);
            byte[] transactionId = new byte[12];
            new Random().NextBytes(transactionId);
            transactionId.CopyTo(request,8);

            byte[] buffer = new byte[1024];
            for(int attempt = 0;attempt < 4;attempt++){
                socket.SendTo(request,remoteEP);
                while(socket.Poll(500000,SelectMode.SelectRead)){
                    EndPoint fromEP = new IPEndPoint(IPAddress.Any,0);
                    int count = socket.ReceiveFrom(buffer,ref fromEP);
                    if(count < 20 || buffer[0] != 0x01 || buffer[1] != 0x01 || !buffer.Skip(8).Take(12).SequenceEqual(transactionId)){
                        continue;
                    }
                    IPEndPoint publicEP = ReadMappedAddress(buffer,Math.Min(count,20 + (buffer[2] << 8 | buffer[3])));
                    // The stub has only these two outcomes besides UdpBlocked. LumiSoft's own
                    // client runs further tests after this answer to tell firewall and cone or
                    // symmetric NAT types apart.
                    STUN_NetType netType = publicEP != null && publicEP.Equals(socket.LocalEndPoint) ? STUN_NetType.OpenInternet : STUN_NetType.BehindNat;

                    return new STUN_Result(netType,publicEP);
                }
            }

            return new STUN_Result(STUN_NetType.UdpBlocked,null);
        }

        /// <summary>
        /// Reads XOR-MAPPED-ADDRESS, else MAPPED-ADDRESS, from the attributes of a response.
        /// </summary>
        private static IPEndPoint ReadMappedAddress(byte[] message,int end)
        {
            IPEndPoint mapped = null;
            for(int offset = 20;offset + 4 <= end;){
                int type   = message[offset] << 8 | message[offset + 1];
                int length = message[offset + 2] << 8 | message[offset + 3];
                int value  = offset + 4;
                if(value + length > end){
                    break;
                }
                // An IPv4 address: reserved byte, family 0x01, port, 4 address bytes.
                if((type == 0x0020 || type == 0x0001) && length >= 8 && message[value + 1] == 0x01){
                    byte[] ip = new byte[4];
                    Array.Copy(message,value + 4,ip,0,4);
                    int port = message[value + 2] << 8 | message[value + 3];
                    if(type == 0x0020){
                        for(int i = 0;i < 4;i++){
                            ip[i] ^= MagicCookie[i];
                        }
                        port ^= 0x2112;

                        return new IPEndPoint(new IPAddress(ip),port);
                    }
                    mapped = new IPEndPoint(new IPAddress(ip),port);
                }
                offset = value + (length + 3) / 4 * 4;
            }

            return mapped;
        }
    }
}
