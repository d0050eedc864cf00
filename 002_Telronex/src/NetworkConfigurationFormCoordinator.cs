namespace Telronex
{
    using System.Net;

    using CyneTro;

    /// <summary>
    /// Coordinates the updating of Unit Details
    /// </summary>
    public class NetworkConfigurationFormCoordinator : ConfigurationBaseCoordinator
    {
        #region Public Constructors

        /// <summary>
        /// Initialises an instance of the NetworkConfigurationBaseCoordinator class
        /// </summary>
        /// <param name="parms">The discovery information to use when populating this instance</param>
        public NetworkConfigurationFormCoordinator(DiscoveryInformation parms)
            : base(parms)
        {
            this.UseDHCP = false;
            this.OriginalDHCPState = false;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets or sets whether to use DHCP
        /// </summary>
        public bool UseDHCP
        {
            get;
            set;
        }

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// Gets or sets the original state of the DHCP flag
        /// </summary>
        private bool OriginalDHCPState { get; set; }

        #endregion Private Properties

        #region Protected Methods

        /// <summary>
        /// Only the address, mask and DHCP choice count here; name and group edits are ignored by
        /// this coordinator.
        /// </summary>
        protected override bool IsDirtyProtected()
        {
            return (this.UnitIPAddressField.IsDirty ||
                    this.SubnetMaskField.IsDirty ||
                    this.UseDHCP != this.OriginalDHCPState);
        }

        protected override void SaveProtected()
        {
            IPAddress unitIP, subnetMask, defaultGateway;

            // In DHCP mode the address and mask are sent as the any address, and the gateway is
            // always sent that way.
            unitIP = subnetMask = defaultGateway = IPAddress.Any;

            if (!this.UseDHCP)
            {
                // Parse is safe only because ValidateProtected ran first; with static addressing
                // an invalid string throws here.
                unitIP = IPAddress.Parse(this.UnitIPAddress);
                subnetMask = IPAddress.Parse(this.SubnetMask);
            }

            CyneTro.NetConfig(this.DiscoveryInformation.MACAddress, unitIP, subnetMask, defaultGateway, this.UseDHCP);

            // The DHCP baseline is updated after the device call, so if that call throws the DHCP
            // change still appears dirty.
            OriginalDHCPState = UseDHCP;
        }

        protected override bool ValidateProtected()
        {
            if (!UseDHCP)
            {
                if (!this.IsValidIPAddress(this.UnitIPAddress))
                {
                    throw new InvalidIPAddressException();
                }

                if (!this.IsValidIPAddress(this.SubnetMask))
                {
                    throw new InvalidSubnetException();
                }

                // The mask's one bits must all come before its zero bits.
                uint hostBits = ~(uint)IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(IPAddress.Parse(this.SubnetMask).GetAddressBytes(), 0));
                if ((hostBits & (hostBits + 1)) != 0)
                {
                    throw new InvalidSubnetException();
                }
            }

            return true;
        }

        #endregion Protected Methods

        public bool IsValidIPAddress(string addr)
        {
            IPAddress address;
            return (IPAddress.TryParse(addr, out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.GetAddressBytes()[0] > 0);
        }
    }
}
