using System;

namespace Hardware
{
    /// <summary>
    /// Generic CANopen SDO helper for CiA 402 drives: decodes the statusword of a drive into its
    /// state machine state.
    /// </summary>
    public class HardwareProtocolCANopenSDO
    {
        public HardwareProtocolCANopenSDO()
        {
        }

        /// <summary>
        /// Decodes the CiA 402 statusword ec (bits 0..3, 5 and 6), stores it and the state text in
        /// joint and returns the state text.
        /// </summary>
        public string ParseStatusWord(ref JointData joint, uint ec)
        {
            string status;

            if ((ec & 0x4F) == 0x00)
                status = "not_ready_to_switch_on";
            else if ((ec & 0x4F) == 0x40)
                status = "switch_on_disabled";
            else if ((ec & 0x6F) == 0x21)
                status = "ready_to_switch_on";
            else if ((ec & 0x6F) == 0x23)
                status = "switched_on";
            else if ((ec & 0x6F) == 0x27)
                status = "operation_enabled";
            else if ((ec & 0x6F) == 0x07)
                status = "quick_stop_active";
            else if ((ec & 0x4F) == 0x0F)
                status = "fault_reaction_active";
            else if ((ec & 0x4F) == 0x08)
                status = "fault";
            else
                status = "unknown";

            joint.CANopenStatusWord = ec;
            joint.status = status;
            return status;
        }
    }
}
