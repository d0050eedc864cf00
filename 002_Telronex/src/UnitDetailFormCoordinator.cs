/*
 * Edits a unit's name and group name on top of the base coordinator. The base Save calls these
 * overrides in order: IsDirty, then Validate, then SaveProtected, which sends each changed field
 * to the device at UnitIPAddress and then resets every field's baseline.
 */
namespace Telronex
{
    using System.Collections.Generic;
    using System.Linq;

    using CyneTro;

    /// <summary>
    /// Coordinates the updating of Unit Details
    /// </summary>
    public class UnitDetailFormCoordinator : ConfigurationBaseCoordinator
    {
        #region Public Methods
        /// <summary>
        /// GetParams runs when this method is called, but the name and text pairs are built only
        /// when the result is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetDeviceParamaters()
        {
            var parameters = CyneTro.GetParams(this.UnitIPAddress);
            return from u in parameters
                   select new KeyValuePair<string, string>(u.Name, u.ToString());
        }
        #endregion Public Methods
        #region Public Constructors

        /// <summary>
        /// Initialises an instance of the UnitDetailBaseCoordinator class
        /// </summary>
        /// <param name="parms">The discovery information to use when populating this instance</param>
        public UnitDetailFormCoordinator(DiscoveryInformation parms)
            : base(parms)
        {
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override bool IsDirtyProtected()
        {
            return (this.UnitGroupNameField.IsDirty || this.UnitNameField.IsDirty);
        }

        protected override void SaveProtected()
        {
            if (IsDirty)
            {
                if (UnitNameField.IsDirty)
                {
                    // The trimmed edited name goes into the field's RTParam first, because
                    // SetParam sends the parameter object and not the string.
                    UnitNameField.Parameter.Value = UnitName;
                    CyneTro.SetParam(UnitIPAddress, UnitNameField.Parameter);
                }

                if (UnitGroupNameField.IsDirty)
                {
                    UnitGroupNameField.Parameter.Value = UnitGroupName;
                    CyneTro.SetParam(UnitIPAddress, UnitGroupNameField.Parameter);
                }
            }
        }

        protected override bool ValidateProtected()
        {
            // The name must be 1 to 15 characters, as the exception message states.
            if (string.IsNullOrWhiteSpace(UnitName) || UnitName.Length > 15)
            {
                // The group name is not checked here; a 16-character name, or one of only spaces
                // that the setter trims to empty, throws.
                throw new UnitNameCannotBeEmptyException();
            }

            return true;
        }

        #endregion Protected Methods
    }
}
