using System.Net;

namespace LumiSoft.Net.STUN.Client
{
    /// <summary>
    /// This class represents STUN Binding request result.
    /// </summary>
    public class STUN_Result
    {
        /// <summary>
        /// Defaults are replaced by the constructor.
        /// </summary>
        private IPEndPoint   m_pPublicEndPoint = null;
        private STUN_NetType m_NetType         = STUN_NetType.OpenInternet;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="netType">STUN net type.</param>
        /// <param name="publicEndPoint">Public IP end point.</param>
        public STUN_Result(STUN_NetType netType,IPEndPoint publicEndPoint)
        {
            // Values are stored as given; publicEndPoint may be null.
            m_NetType         = netType;
            m_pPublicEndPoint = publicEndPoint;
        }

        #region Properties Implementation

        /// <summary>
        /// STUN net type.
        /// </summary>
        public STUN_NetType NetType
        {
            get{ return m_NetType; }
        }

        /// <summary>
        /// Public IP end point.
        /// </summary>
        public IPEndPoint PublicEndPoint
        {
            // Null when the constructor received no endpoint, so callers check it before use.
            get{ return m_pPublicEndPoint; }
        }

        #endregion
    }
}
