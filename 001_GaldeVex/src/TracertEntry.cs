using System.Net.NetworkInformation;

namespace GaldeVex
{
    /// <summary>Tracertのエントリ</summary>
    public class TracertEntry
    {
        /// <summary>HopId</summary>
        public int HopID { get; set; }

        /// <summary>Address</summary>
        public string Address { get; set; }

        /// <summary>Hostname</summary>
        public string Hostname { get; set; }

        /// <summary>Replied Hostname</summary>
        public string RepliedHostname { get; set; }

        /// <summary>Time between the reply was received and the request was sent.</summary>
        public long ReplyTime { get; set; }

        /// <summary>The IPStatus received from the pinging.</summary>
        public IPStatus ReplyStatus { get; set; }
    }
}
