namespace Telronex
{
    using CyneTro;

    /// <summary>
    /// A utility class used to determine if a value that has been changed from its original state
    /// </summary>
    public class Field
    {
        #region Private Fields

        private string _value = string.Empty;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initialises an instance of the Field class
        /// </summary>
        /// <param name="parm">The RTParam class representing the current value of a device configuration parameter</param>
        public Field(RTParam parm)
        {
            this.Parameter = parm;
            // The original value is trimmed, so surrounding whitespace on the device value is not
            // counted as a change.
            this.OriginalValue = this.Parameter.ToString().Trim();
            this.Value = this.OriginalValue;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Gets whether the field has been changed
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // The comparison ignores case, so changing only letter case, e.g. "Lab" to "lab",
                // does not make the field dirty.
                return string.Compare(this.Value, this.OriginalValue, true) != 0;
            }
        }

        public RTParam Parameter { get; private set; }

        /// <summary>
        /// Gets or sets the value represented by this field
        /// </summary>
        public string Value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
            }
        }

        #endregion Public Properties

        #region Private Properties

        /// <summary>
        /// Gets or sets the original value of the field
        /// </summary>
        private string OriginalValue { get; set; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Resets the flag indicating whether the field has been changed
        /// </summary>
        public void Update()
        {
            // After a save the current value becomes the new baseline, so IsDirty is false until
            // the value is edited again.
            this.OriginalValue = this.Value;
        }

        #endregion Public Methods
    }
}
