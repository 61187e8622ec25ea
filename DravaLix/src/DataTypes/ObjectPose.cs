namespace DataTypes
{
    /// <summary>
    /// This data type is a struct for pose of object incl. basic information
    /// <summary>
    public struct ObjectPose
    {
        /// <summary>
        /// name of model (e.g. name of tcf file)
        /// <summary>
        public string name;

        /// <summary>
        /// object type with subdirectory information (e.g. robus/RCS/RP)
        /// <summary>
        public string typeWithDir;

        /// <summary>
        /// just name of object type (e.g. RP)
        /// <summary>
        public string typeSimple;

        /// <summary>
        /// type of Gripper
        /// <summary>
        public string gripperType;

        /// <summary>
        /// Identifier string of the object, kept apart from the name and type fields.
        /// </summary>
        public string id;

        /// <summary>
        /// position of object in local system
        /// <summary>
        public DataTypes.RobotState posLocal;

        /// <summary>
        /// position of object in global system
        /// <summary>
        public DataTypes.RobotState posGlobal;

        /// <summary>
        /// position of second object when existing, as for ELU
        /// <summary>
        public DataTypes.RobotState posGlobalSecondary;

        /// <summary>
        /// Translational part of the object offset, paired with offsetOri for the orientation part.
        /// </summary>
        public Vector3 offsetTrans;

        /// <summary>
        /// Orientation part of the offset, stored as a Vector3 rather than a matrix.
        /// </summary>
        public Vector3 offsetOri;

        /// array of joint velocities
        /// <summary>
        public double[] jointVel;
    }
}
