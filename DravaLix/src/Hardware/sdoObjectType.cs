using System.Linq;

namespace Hardware
{
    /// <summary>
    /// This type contains the data type of an SDO parameter (read from CiA-402 dictionary file structures)
    /// <summary>
    public enum sdoObjectType
    {
        /// <summary>
        /// mainIndex is zero, so a default SDOparameter has objectType mainIndex.
        /// </summary>
        mainIndex,
        parameter
    }
}
