/*
 * Carries one unit's DiscoveryInformation to event handlers; the constructor sets the reference
 * once, and handlers can read it but not replace it.
 */
namespace Telronex
{
    using System;

    public class UnitStatusEventArgs : EventArgs
    {
        #region Public Constructors

        public UnitStatusEventArgs(DiscoveryInformation disco)
        {
            DiscoveryInformation = disco;
        }

        #endregion Public Constructors

        #region Public Properties

        public DiscoveryInformation DiscoveryInformation { get; private set; }

        #endregion Public Properties
    }
}
