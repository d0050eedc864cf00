namespace Telronex
{
    using System.Threading;

    /// <summary>
    /// Used to pass data in asynchronous calls to poll the status of a given unit
    /// </summary>
    public class UnitStatusData
    {
        #region Public Constructors

        /// <summary>
        /// Initialises a new instance of the UnitStatusData class
        /// </summary>
        /// <param name="disco">Information gained from a previous discovery call</param>
        /// <param name="ctx">The SynchronisationContext to use when polling the device</param>
        public UnitStatusData(DiscoveryInformation disco, SynchronizationContext ctx)
        {
            // The same discovery object is shared by reference, so changes made through it are
            // seen by every holder.
            this.DiscoveryInformation = disco;
            // The context may be null when none was supplied.
            SynchronisationContext = ctx;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets a reference to the discovery information that was found while originally disocvering the device. We'll overwrite the data with newer relavent data if the poll is successful.
        /// </summary>
        /// <value>An instance of the DiscoveryInformation class</value>
        public DiscoveryInformation DiscoveryInformation { get; private set; }

        /// <summary>
        /// Gets the synchronization context if one was provided
        /// </summary>
        /// <value>An instance of the SynchronisationContext class</value>
        public SynchronizationContext SynchronisationContext { get; private set; }

        #endregion Public Properties
    }
}
