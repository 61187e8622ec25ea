namespace Hardware
{
    /// <summary>
    /// Parameter knot for amplifier parameter page
    /// <summary>
    /// This structure holds all parameters contained in the Amplifier Parameter tab of the page Hardware/Hardware Settings.
    /// <summary>
    public struct ampParameter
    {
        /// <summary>
        /// ID number of amplifier
        /// </summary>
        public int id;

        public string version;

        public int comTimeOut;

        public int maxCurrent;

        public int maxLag;

        public int encErrorDetection;

        /// <summary>
        /// Controller gains are floats, unlike the integer settings around them. posP, posI and
        /// posD form the usual PID set.
        /// </summary>
        public float posP;

        public float posI;

        public float posD;

        public float posAWU;

        public bool encoder;

        public bool swapEncDir;

        public bool endSwitchRising;

        public bool stopOnEndSwitch;

        public bool useIndexAsRef;

        /// <summary>
        /// refStraight, refSinus and refHalf are separate flags. Nothing in this struct makes them
        /// exclusive.
        /// </summary>
        public bool refStraight;

        public bool refSinus;

        public bool refHalf;

        /// <summary>
        /// sinusRefTics and sinusRefMaxCycles sit with refSinus as its settings.
        /// </summary>
        public int sinusRefTics;

        public int sinusRefMaxCycles;

        public int offset;

        public int refSpeed;

        public int refSpeedSlow;

        public bool refFromBothSides;

        public int sgThreshold;

        public int csLoad;

        public int csStart;

        public int csIdle;

        public int csRef;

        public int startArea;

        public int minSupplyVoltage;

        public int maxTemp;

        public int microstepping;

    }//end struct
}
