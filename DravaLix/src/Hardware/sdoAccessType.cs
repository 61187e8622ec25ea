using System.Linq;

namespace Hardware
{
    /// <summary>
    /// This type characterises the read/write access type of SDO parameters from XML files
    /// <summary>
    public enum sdoAccessType
    {
        /// <summary>
        /// Read-only, write-only and read-write, with ro as the default.
        /// </summary>
        ro,
        wo,
        rw
    }
}
