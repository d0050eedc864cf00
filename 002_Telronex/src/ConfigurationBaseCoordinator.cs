namespace Telronex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using CyneTro;

    /// <summary>
    /// Coordinates the updating of the configuration forms
    /// </summary>
    public class ConfigurationBaseCoordinator
    {
        #region Public Constants

        public const string DEV_FIRMWARE = "DEV_FIRMWARE";
        public const string DEV_GROUP = "DEV_GROUPNAME";
        public const string DEV_NAME = "DEV_NODENAME";
        public const string DEV_UPTIME = "DEV_UPTIME";
        public const string NET_ADDRESS = "NET_ADDR";
        public const string TYPE_UNKNOWN = "Unknown";

        #endregion Public Constants

        #region Private Fields
        
        /// <summary>
        /// Each field pairs a device parameter with its edited value so changes can be detected per
        /// setting.
        /// </summary>
        private Field _groupName;
        private Field _netAddress;
        private Field _subnetMask;
        private Field _unitName;

        #endregion Private Fields

        #region Public Events

        public event EventHandler<CancelEventArgs> OnBeginSave;

        #endregion Public Events

        #region Public Constructors

        /// <summary>
        /// Initialises an instance of the ConfigurationBaseCoordinator class
        /// </summary>
        /// <param name="parms">The discovery information for the given unit</param>
        public ConfigurationBaseCoordinator(DiscoveryInformation parms)
        {
            this.DiscoveryInformation = parms;
           
            // instantiate base level fields
            UnitNameField = new Field(Parameters[ConfigurationBaseCoordinator.DEV_NAME]);
            UnitGroupNameField = new Field(Parameters[ConfigurationBaseCoordinator.DEV_GROUP]);
            UnitIPAddressField = new Field(Parameters[ConfigurationBaseCoordinator.NET_ADDRESS]);
            SubnetMaskField = new Field(new RTParam(typeof(long), "SUBNET", "SUBNET", "255.255.255.0"));
        }

        #endregion Public Constructors

        #region Public Properties

        public string FormattedUnitUpTime
        {
            get
            {
                return this.DiscoveryInformation.Uptime;
            }
        }

        /// <summary>
        /// Gets whether this instance has 'dirty' fields - those with values that are different to their original values
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return this.IsDirtyProtected();
            }
        }

        /// <summary>
        /// Gets or sets the subnet mask
        /// </summary>
        public string SubnetMask
        {
            get
            {
                return this.SubnetMaskField.Value;
            }
            set
            {
                this.SubnetMaskField.Value = value;
            }
        }

        public string UnitFirmwareVersion
        {
            get
            {
                // Falls back to the unknown marker when the device did not report its firmware.
                return this.GetParameter(ConfigurationBaseCoordinator.DEV_FIRMWARE);
            }
        }

        public string UnitGroupName
        {
            get
            {
                return this.UnitGroupNameField.Value;
            }
            set
            {
                // Trimmed on entry, so padded input compares equal to the trimmed original.
                this.UnitGroupNameField.Value = value.Trim();
            }
        }

        public string UnitIPAddress
        {
            get
            {
                return this.UnitIPAddressField.Value;
            }
            set
            {
                this.UnitIPAddressField.Value = value;
            }
        }

        public string UnitName
        {
            get
            {
                return this.UnitNameField.Value;
            }
            set
            {
                // Trimmed on entry, so a name of only spaces becomes empty and is refused by
                // validation.
                this.UnitNameField.Value = value.Trim();
            }
        }

        public string UnitUpTime
        {
            get
            {
                return this.GetParameter(ConfigurationBaseCoordinator.DEV_UPTIME);
            }
        }

        #endregion Public Properties

        #region Protected Properties

        /// <summary>
        /// Gets the original discovery information for this instance
        /// </summary>
        protected DiscoveryInformation DiscoveryInformation { get; set; }

        protected Dictionary<string, RTParam> Parameters
        {
            get
            {
                return this.DiscoveryInformation.Parameters;
            }
        }

        /// <summary>
        /// Gets or sets a reference to the Field representing the subnet
        /// </summary>
        protected Field SubnetMaskField
        {
            get
            {
                return this._subnetMask;
            }
            private set
            {
                this._subnetMask = value;
            }
        }

        /// <summary>
        /// Gets a reference to the group name field
        /// </summary>
        protected Field UnitGroupNameField
        {
            get
            {
                return this._groupName;
            }
            private set
            {
                this._groupName = value;
            }
        }

        /// <summary>
        /// Gets a reference to the IP address field
        /// </summary>
        protected Field UnitIPAddressField
        {
            get
            {
                return this._netAddress;
            }
            private set
            {
                this._netAddress = value;
            }
        }

        /// <summary>
        /// Gets a reference to the unit name field
        /// </summary>
        protected Field UnitNameField
        {
            get
            {
                return this._unitName;
            }
            private set
            {
                this._unitName = value;
            }
        }

        #endregion Protected Properties

        #region Public Methods

        /// <summary>
        /// Saves the data contained within this instance to the unit
        /// </summary>
        /// <returns>True if save is successful, false otherwise</returns>
        public bool Save()
        {
            bool saved = false;

            // has anything changed
            if (this.IsDirty)
            {
                // yup, lets save them changes
                if (Validate())
                {
                    CancelEventArgs args = new CancelEventArgs();
                    if (OnBeginSave != null)
                    {
                        // Subscribers can set Cancel to abort the save; the fields then stay
                        // dirty.
                        OnBeginSave(this, args);
                    }

                    if (!args.Cancel)
                    {
                        // Baselines are reset only after the save call returns, so if it throws
                        // the changes remain dirty and can be retried.
                        SaveProtected();

                        // we've saved it so update the original values with the new values
                        this.UnitNameField.Update();
                        this.UnitGroupNameField.Update();
                        this.UnitIPAddressField.Update();
                        this.SubnetMaskField.Update();

                        saved = true;
                    }
                }
            }
            else
            {
                saved = true;
            }

            return saved;
        }

        public bool Validate()
        {
            return ValidateProtected();
        }

        #endregion Public Methods

        #region Protected Methods

        protected string GetParameter(string paramName)
        {
            RTParam outValue;
            // Returns the unknown marker rather than null when the key is absent.
            string toReturn = ConfigurationBaseCoordinator.TYPE_UNKNOWN;
            if (Parameters.TryGetValue(paramName, out outValue))
            {
                toReturn = outValue.ToString();
            }

            return toReturn;
        }

        /// <summary>
        /// The base class has no editable state, so derived coordinators must override these to
        /// save anything.
        /// </summary>
        protected virtual bool IsDirtyProtected()
        {
            return false;
        }

        protected virtual void SaveProtected()
        {
            return;
        }

        protected virtual bool ValidateProtected()
        {
            // Returning false by default means a base coordinator never saves its dirty fields.
            return false;
        }

        #endregion Protected Methods
    }
}
