namespace Telronex
{
    using System.Net;

    /// <summary>
    /// Holds the address and subnet mask of a local network interface; both are fixed at
    /// construction.
    /// </summary>
    public class NetworkInterfaceCard
    {
        #region Constructors

        public NetworkInterfaceCard(IPAddress address, IPAddress subnet)
        {
            this.IPAddress = address;
            this.SubnetMask = subnet;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the IP address of this NIC
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// Gets the subnet mask of this NIC
        /// </summary>
        public IPAddress SubnetMask { get; private set; }

        #endregion
    }
}
