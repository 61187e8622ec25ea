namespace DataTypes
{
    /// <summary>
    /// This type comprises small push-elements that represent status variables.
    /// <summary>
    public struct PLCInterfaceNumbers
    {
        /// <summary>
        /// interface activated or not
        /// <summary>
        public bool flagActive;

        /// <summary>
        /// interface connects automatically or not
        /// </summary>
        public bool flagAutoConnect;
        /// <summary>
        /// <summary>
        /// input number for the PLC request reference signal 
        /// <summary>
        public int InRequestReference;

        /// <summary>
        /// input number for the PLC play signal 
        /// <summary>
        public int InPlay;

        /// <summary>
        /// input number for the PLC enable signal 
        /// <summary>
        public int InEnable;

        /// <summary>
        /// output number for the PLC no error message
        /// <summary>
        public int OutNoError;

        /// <summary>
        /// output number for the PLC program running message
        /// <summary>
        public int OutProgrammRunning;

        /// <summary>
        /// output number for the PLC robot is referenced message
        /// <summary>
        public int OutRobotIsReferenced;

        /// <summary>
        /// Sequence for the refernce cycle
        /// <summary>
        public int[] RefSequence;
    }
}
