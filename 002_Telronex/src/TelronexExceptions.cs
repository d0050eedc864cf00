namespace Telronex
{
    using System;

    /// <summary>
    /// The base of the exceptions that the program shows to the user; its message is the text shown.
    /// </summary>
    public class TelronexException : Exception
    {
        #region Public Constructors

        public TelronexException(string message)
            : base(message)
        {
        }

        public TelronexException(string message, Exception ex)
            : base(message, ex)
        {
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// An InvalidIPAddressException signifies that an attempt has been made to assign an illegally formatted IP address to a given unit
    /// </summary>
    public class InvalidIPAddressException : TelronexException
    {
        #region Public Constructors

        /// <summary>
        /// The same message is used whether or not an inner exception is supplied.
        /// </summary>
        private const string EXCEPTION_MESSAGE = "The selected IP Address is invalid it should be in the format of X.X.X.X where X is a number between 0 and 255 such as 192.168.1.50.";

        public InvalidIPAddressException()
            : base(EXCEPTION_MESSAGE)
        {
        }

        public InvalidIPAddressException(Exception ex)
            : base(EXCEPTION_MESSAGE, ex)
        {
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// An InvalidSubnetException signifies that an attempt has been made to assign an illegal subnet mask to a given unit
    /// </summary>
    public class InvalidSubnetException : TelronexException
    {
        #region Public Constructors

        private const string EXCEPTION_MESSAGE = "The selected subnet mask is invalid it should be in the format of X.X.X.X where X is a number between 0 and 255 such as 255.255.255.0.";

        public InvalidSubnetException()
            : base(EXCEPTION_MESSAGE)
        {
        }

        public InvalidSubnetException(Exception ex)
            : base(EXCEPTION_MESSAGE, ex)
        {
        }

        #endregion Public Constructors
    }

    /// <summary>
    /// An UnitNameCannotBeEmptyException signifies that the unit name field cannot be empty
    /// </summary>
    public class UnitNameCannotBeEmptyException : TelronexException
    {
        #region Public Constructors

        /// <summary>
        /// Raised for an empty name and for one longer than 15 characters, as the message says.
        /// </summary>
        private const string EXCEPTION_MESSAGE = "The selected unit name must be between 1 and 15 characters in length.";

        public UnitNameCannotBeEmptyException()
            : base(EXCEPTION_MESSAGE)
        {
        }

        public UnitNameCannotBeEmptyException(Exception ex)
            : base(EXCEPTION_MESSAGE, ex)
        {
        }

        #endregion Public Constructors
    }
}
