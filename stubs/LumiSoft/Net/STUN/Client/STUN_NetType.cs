// Stand-in for LumiSoft.Net's STUN_NetType: only the values that StunCheck's STUN client gives.
namespace LumiSoft.Net.STUN.Client
{
    public enum STUN_NetType
    {
        /// <summary>No answer came: UDP is blocked.</summary>
        UdpBlocked,

        /// <summary>The public end point is the local one.</summary>
        OpenInternet,

        /// <summary>The public end point differs from the local one: behind a NAT.</summary>
        BehindNat,
    }
}
