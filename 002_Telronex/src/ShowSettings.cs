/*
 * Keeps two shared static flags that start false, and any code in the assembly can read or change
 * them; nothing here saves them between runs.
 */
namespace Telronex
{
    internal static class ShowSettings
    {
        #region Constructors

        static ShowSettings()
        {
            DontWarnNetworkChanges = false;
            DontWarnUnitChanges = false;
        }

        #endregion

        #region Properties

        public static bool DontWarnUnitChanges
        {
            get;
            set;
        }

        public static bool DontWarnNetworkChanges
        {
            get;
            set;
        }

        #endregion
    }
}
