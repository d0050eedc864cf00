/*
 * Holds one discovered unit's details as settable properties; the constructor copies them from a
 * DiscoveredEventArgs, and the configuration coordinators later read them, building their fields
 * from Parameters.
 */
namespace Telronex
{
    using System.Net;
    using System.Collections.Generic;

    using CyneTro;
    using CyneTro.Messaging;

    /// <summary>
    /// Encapsulates the Discovery information that we get back from the DevScan discovery results.
    /// </summary>
    public class DiscoveryInformation
    {
        #region Public Constructors

        /// <summary>
        /// Leaves Parameters, ErrorState and OnOffState unset, so Parameters must be assigned
        /// before a ConfigurationBaseCoordinator is built, because its constructor looks up keys in
        /// it.
        /// </summary>
        public DiscoveryInformation(DiscoveredEventArgs args)
        {
            this.MACAddress = args.MACAddress;
            this.UnitIPAddress = args.DeviceAddress;
            this.UnitName = args.Name;
            this.GroupName = args.Group;
            this.FirmwareVersion = args.Firmware;
            // Uptime is kept as text, and FormattedUnitUpTime returns this string unchanged.
            this.Uptime = args.UpTime.ToString();
            this.ModelName = args.ModelName;
        }

        #endregion Public Constructors

        #region Public Properties

        public string ErrorState { get; set; }

        public string FirmwareVersion { get; set; }

        public string GroupName { get; set; }

        public byte[] MACAddress { get; set; }

        public string ModelName { get; set; }

        public string OnOffState { get; set; }

        public Dictionary<string, RTParam> Parameters { get; set; }

        public IPAddress UnitIPAddress { get; set; }

        public string UnitName { get; set; }

        public string Uptime { get; set; }

        #endregion Public Properties
    }
}
