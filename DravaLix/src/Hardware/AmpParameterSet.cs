using System.Collections.Generic;

namespace Hardware
{
    /// <summary>
    /// Amplifier parameters of one module: the basic settings of the first firmware generation
    /// (ParameterVer1Basic) and the object library of the second (ParameterVer2ObjectLibrary).
    /// </summary>
    public class AmpParameterSet
    {
        /// <summary>CAN id of the module.</summary>
        public int canId;

        /// <summary>Firmware version the module reported.</summary>
        public HardwareProtocol.FirmwareVersionInfo fw_versionV1;

        /// <summary>Object library entries (second firmware generation).</summary>
        public List<FwParameterV2> objLibary;

        public int comTimeOut;
        public int maxCurrent;
        public int maxLag;
        public int encErrorDetection = 1000;
        public float posP;
        public float posI;
        public float posD;
        public float posAWU;
        public bool encoder;
        public bool swapEncDir;
        public bool endSwitchRising;
        public bool stopOnEndSwitch;
        public bool useIndexAsRef;
        public bool useIniAndIndexAsRef;
        public bool refStraight;
        public bool refSinus;
        public bool refHalf;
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

        public AmpParameterSet()
        {
            fw_versionV1.fw_patch = -1;
            objLibary = new List<FwParameterV2>();
        }

        public AmpParameterSet(int canId, HardwareProtocol.ModuleIdentifier module, List<FwParameterV2> objLibary)
        {
            this.canId = canId;
            this.fw_versionV1 = module.FirmwareVersion;
            this.objLibary = objLibary ?? new List<FwParameterV2>();
        }

        /// <summary>CAN id under the name the object library files use.</summary>
        public int id
        {
            get { return canId; }
            set { canId = value; }
        }

        /// <summary>
        /// Firmware version as text, "v01.04" or "v01.04.02".
        /// </summary>
        public string version
        {
            get
            {
                return string.Format("v{0:D2}.{1:D2}", fw_versionV1.fw_major, fw_versionV1.fw_minor)
                    + (fw_versionV1.fw_patch != -1 ? string.Format(".{0:D2}", fw_versionV1.fw_patch) : "");
            }
        }
    }
}
