using System;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// Called by ActivityTimer when no activity has been signalled for its idle time.
    /// </summary>
    internal delegate void IdleCallback();

    /// <summary>
    /// Raised by Cache with the key and data of the entry it dropped.
    /// </summary>
    internal delegate void ObjectRemovedCallback(object sender, object key, object data);

    /// <summary>
    /// How TextMsgBuffer writes a newline: as it is, or as CR LF.
    /// </summary>
    internal enum TMBEOL
    {
        NONE,
        CRLF
    }

    /// <summary>
    /// TextMsgBuffer token reading options: skip leading white space, leave the read position
    /// where it was, and pass over empty tokens.
    /// </summary>
    [Flags]
    internal enum TMBFLAGS
    {
        IGNOREWS = 1,
        PEEKONLY = 2,
        IGNOREEMPTY = 4
    }
}
