// libraries

// namespaces 
namespace Hardware
{
    /// <summary>
    /// This enumeration holds possible joint types
    /// <summary>
    public enum jointTypes
    {
        /// <summary>
        /// servoDrive is zero, so a default jointData has typeOfJoint servoDrive.
        /// </summary>
        servoDrive,
        digitalInOut
    }
}
