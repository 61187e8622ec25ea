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
        /// input numbers for the PLC pause, alternative start and stop, shutdown, platform mission
        /// start and add-joint/add-linear-command signals
        /// <summary>
        public int InPause;
        public int InAltStart;
        public int InAltStop;
        public int InShutdown;
        public int InStartPlatformMission;
        public int InAddJointCommand;
        public int InAddLinearCommand;

        /// <summary>
        /// output numbers for the PLC error, program running, program not running and platform
        /// mission running messages
        /// <summary>
        public int OutError;
        public int OutProgramRunning;
        public int OutProgramNotRunning;
        public int OutPlatformMissionRunning;

        /// <summary>
        /// Sequence for the refernce cycle
        /// <summary>
        public int[] RefSequence;
    }
}
