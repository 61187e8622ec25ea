using System;
using System.Linq;

namespace Hardware
{
    /// <summary>
    /// This structure is a representation for a SDO parameter (read from CiA-402 dictionaty files)
    /// <summary>
    public struct SDOparameter
    {

        /// <summary>
        /// Index of parameter
        /// </summary>
        public int index;

        /// <summary>
        /// Subindex of parameter
        /// </summary>
        public int subindex;

        /// <summary>
        /// Name of parameter
        /// </summary>
        public string name;

        /// <summary>
        /// Object type of parameter
        /// <summary>
        public sdoObjectType objectType;

        /// <summary>
        /// data type of parameter
        /// <summary>
        public sdoDataType dataType;

        /// <summary>
        /// access type 
        /// <summary>
        public sdoAccessType access;

        /// <summary>
        /// default value
        /// <summary>
        public int defaultValue;

        /// <summary>
        /// low limit
        /// <summary>
        public int lowLimit;

        /// <summary>
        /// high limit
        /// <summary>
        public int highLimit;

        /// <summary>
        /// PDO mapping for this parameter
        /// <summary>
        public int PDOMapping;
        /// <summary>
        /// number of subindices within current list
        /// <summary>
        public int cntSubIndices;
    }
}
