namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// A TimedTable value that is asked before it expires: PreRemoval returns the milliseconds to
    /// keep it for (zero or less lets it go), and PostRemoval tells it that it was removed.
    /// </summary>
    internal interface ITimedObject
    {
        int PreRemoval();

        void PostRemoval();
    }
}
