using System.Collections;

namespace Telronex
{
    using WF = System.Windows.Forms;

    /// <summary>
    /// General purpose list sorting class.
    /// Based very loosely on the code from MSDN that can be found at
    /// http://msdn.microsoft.com/en-us/library/ms996467.aspx
    /// </summary>
    public class ColumnSorter : IComparer
    {
        #region Private Fields

        /// <summary>
        /// The direction is static, so it is shared by every sorter instance rather than kept per
        /// column.
        /// </summary>
        private static bool _direction;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initialises the column sorter for the provided list control
        /// </summary>
        /// <param name="column">The column to sort on</param>
        public ColumnSorter(int column)
        {
            // Each new sorter flips the shared direction, so building one per column click
            // alternates between ascending and descending.
            _direction = !_direction;
            this.Column = column;
        }

        #endregion Public Constructors

        #region Private Properties

        private int Column { get; set; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// This method is inherited from the IComparer interface,
        /// and is where the actual comparison logic is performed.
        /// </summary>
        /// <param name="x">The first item to compare</param>
        /// <param name="y">The second item to compare</param>
        /// <returns>An integer indicating the outcome of the comparison</returns>
        public int Compare(object x, object y)
        {
            // convert the parameters to the right type
            WF.ListViewItem itemX = x as WF.ListViewItem;
            WF.ListViewItem itemY = y as WF.ListViewItem;

            // Comparison is by the text of the chosen sub item, so numbers and addresses sort as
            // strings, e.g. "10" before "9".
            int result = string.Compare(itemX.SubItems[Column].Text, itemY.SubItems[Column].Text);
            // A false direction reverses the order by negating the string comparison.
            if (!_direction)
            {
                // invert the result
                return result * -1;
            }
            else
            {
                return result;
            }
        }

        #endregion Public Methods
    }
}
