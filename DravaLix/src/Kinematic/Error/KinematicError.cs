/*
 * Builds user-facing texts for kinematic faults from templates fetched through App.LoadString.
 * EndSwitchMinException stores a zero-based joint index, two values and a unit, and only combines
 * them into its Message when that property is read. KinematicErrorHelper exposes fixed texts as
 * static properties and joint-specific texts as Get methods that insert the joint index plus one.
 * Most templates are fetched on first use and held in static fields through the `field ?? (field =
 * load)` pattern, so whatever App.LoadString returns first is what later callers see. The rollover
 * text is the one exception and is fetched on every call.
 */
using DravaLix;

namespace Kinematic.Error
{
    /// <summary>
    /// Formats the long end-switch-min text with a one-based joint number and the actual and limit
    /// values rounded to one decimal place.
    /// </summary>
    public class EndSwitchMinException : KinematicError
    {
        /// <summary>
        /// Zero-based joint index; Message adds one before showing it, so an index of 0 appears as
        /// 1.
        /// </summary>
        private readonly int JointNum;
        private readonly double ActualValue;
        /// <summary>
        /// Despite its name, this value fills the third placeholder of the end-switch-min template.
        /// Like the actual value, it is rounded with "0.#" in the current culture, so the decimal
        /// separator follows the thread's culture.
        /// </summary>
        private readonly double MaxValue;
        /// <summary>
        /// Inserted into the text exactly as given, with no formatting or null check of its own.
        /// </summary>
        private readonly string Unit;

        /// <summary>
        /// This field starts as null and is filled on the first Message read. If App.LoadString
        /// returns null, the field stays null, the load is tried again on the next read, and
        /// string.Format receives a null format, which it rejects with ArgumentNullException.
        /// </summary>
        private static string BufferedMessage;
        /// <summary>
        /// The constructor only stores its arguments. No template is loaded and no text is
        /// formatted until Message is read, so building the exception does not touch App.
        /// </summary>
        public EndSwitchMinException(int jointNum, double actualValue, double maxValue, string unit)
        {
            JointNum = jointNum;
            ActualValue = actualValue;
            MaxValue = maxValue;
            Unit = unit;
        }

        /// <summary>
        /// The template is loaded once and kept in a static field shared by all instances, so a
        /// language change after the first use is not reflected. Placeholder 0 is the joint number
        /// plus one, so joint index 2 shows as "3"; 1 and 2 use the "0.#" format, giving 12.345 as
        /// "12.3" and 5.0 as "5"; 3 is the unit.
        /// </summary>
        public override string Message => string.Format(EndSwitchMinException.BufferedMessage ?? (
                EndSwitchMinException.BufferedMessage = App.LoadString("RobotMasterKinErrEndSwitchMinLong")),
                JointNum + 1, ActualValue.ToString("0.#"), MaxValue.ToString("0.#"), Unit);

    }

    /// <summary>
    /// Gives localized texts for kinematic faults. Each text is loaded on first access and cached
    /// in a static field for the rest of the process, and the cache is never refreshed.
    /// </summary>
    public class KinematicErrorHelper
    {
        /// <summary>
        /// The fields are not locked, so two threads reading a text at the same moment may both
        /// load it; the last value written wins.
        /// </summary>
        private static string normalUIString;
        private static string unknownUIString;
        private static string generalUIString;
        private static string jointLimitMinUIString;
        private static string jointLimitMaxUIString;
        private static string jointDiffMinUIString;
        private static string jointDiffMaxUIString;
        private static string centerSingularityUIString;
        private static string outOfReachUIString;
        /// <summary>
        /// This is a separate cache from outOfReachUIString. It holds the template with a joint
        /// placeholder and is used only by GetOutOfReachUIString, so the plain and per-joint texts
        /// can be loaded independently.
        /// </summary>
        private static string outOfReachUIStringJointNum;
        private static string wristSingularityUIString;
        private static string virtualBoxXPosUIString;
        private static string virtualBoxXNegUIString;
        private static string virtualBoxYPosUIString;
        private static string virtualBoxYNegUIString;
        private static string virtualBoxZPosUIString;
        private static string virtualBoxZNegUIString;
        /// <summary>
        /// The Short variants use their own keys, with a "Short" suffix, and their own fields, so
        /// reading a short text never fills or replaces the cache of the matching long text.
        /// </summary>
        private static string virtualBoxXPosShortUIString;
        private static string virtualBoxXNegShortUIString;
        private static string virtualBoxYPosShortUIString;
        private static string virtualBoxYNegShortUIString;
        private static string virtualBoxZPosShortUIString;
        private static string virtualBoxZNegShortUIString;
        private static string jointNANUIString;
        private static string brakeActiveUIString;
        private static string motionNotAllowedUIString;
        private static string jointVelMaxUIString;
        /// <summary>
        /// This field holds the four-placeholder template used by the long GetJointVelMaxUIString
        /// overload, kept apart from jointVelMaxUIString.
        /// </summary>
        private static string jointVelMaxLongUIString;
        /// <summary>
        /// This cache is separate from EndSwitchMinException.BufferedMessage, which loads a
        /// different key.
        /// </summary>
        private static string endSwitchMinUIString;
        private static string endSwitchMaxUIString;
        private static string deltaLinkateLimitUIString;

        public static string NormalUIString
        {
            get
            {
                // The `??` returns the cached field when it is set. Otherwise the assignment
                // stores the loaded text and yields it as the result. Every other property and Get
                // method in this class, except GetRolloverUIString, repeats this pattern with its
                // own field and key.
                return normalUIString ?? (normalUIString = App.LoadString("RobotMasterKinErrNormal"));
            }
        }

        public static string UnknownUIString
        {
            get
            {
                return unknownUIString ?? (unknownUIString = App.LoadString("RobotMasterKinErrUnknown"));
            }
        }

        public static string GeneralUIString
        {
            get
            {
                return generalUIString ?? (generalUIString = App.LoadString("RobotMasterKinErrGeneralNoMessage"));
            }
        }

        public static string JointLimitMinUIString
        {
            get
            {
                return jointLimitMinUIString ?? (jointLimitMinUIString = App.LoadString("RobotMasterKinErrJointMinLimit"));
            }
        }

        public static string JointLimitMaxUIString
        {
            get
            {
                return jointLimitMaxUIString ?? (jointLimitMaxUIString = App.LoadString("RobotMasterKinErrJointMaxLimit"));
            }
        }

        public static string PalletizerJointDiffMinUIString
        {
            get
            {
                // The palletizer properties cache into fields named without the palletizer prefix.
                // The two keys differ only in their Min/Max ending and are read as written.
                return jointDiffMinUIString ?? (jointDiffMinUIString = App.LoadString("RobotMasterKinErrPalletizerDiff23Min"));
            }
        }

        public static string PalletizerJointDiffMaxUIString
        {
            get
            {
                return jointDiffMaxUIString ?? (jointDiffMaxUIString = App.LoadString("RobotMasterKinErrPalletizerDiff23Max"));
            }
        }

        public static string CenterSingularityUIString
        {
            get
            {
                return centerSingularityUIString ?? (centerSingularityUIString = App.LoadString("RobotMasterKinErrCenterSingularity"));
            }
        }

        public static string OutOfReachUIString
        {
            get
            {
                return outOfReachUIString ?? (outOfReachUIString = App.LoadString("RobotMasterKinErrOutOfReach"));
            }
        }

        /// <summary>
        /// Joint numbers are zero-based on input and shown one-based, so a jointNum of 0 is shown
        /// as joint 1.
        /// </summary>
        public static string GetOutOfReachUIString(int jointNum)
        {
            // The template's placeholder 0 receives jointNum + 1, so jointNum 4 yields "5".
            // Addition is unchecked by default, so int.MaxValue would wrap to int.MinValue rather
            // than throw.
            return string.Format(outOfReachUIStringJointNum ?? (outOfReachUIStringJointNum = App.LoadString("RobotMasterKinErrOutOfReachJoint")), jointNum + 1);
        }

        public static string WristSingularityUIString
        {
            get
            {
                return wristSingularityUIString ?? (wristSingularityUIString = App.LoadString("RobotMasterKinErrWristSingularity"));
            }
        }

        public static string VirtualBoxXPosUIString
        {
            get
            {
                // The direction is part of the key string itself, as the literal "+" or "-"
                // character. The X, Y and Z properties differ only in that letter and sign.
                return virtualBoxXPosUIString ?? (virtualBoxXPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxX+"));
            }
        }

        public static string VirtualBoxXNegUIString
        {
            get
            {
                return virtualBoxXNegUIString ?? (virtualBoxXNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxX-"));
            }
        }

        public static string VirtualBoxYPosUIString
        {
            get
            {
                return virtualBoxYPosUIString ?? (virtualBoxYPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxY+"));
            }
        }

        public static string VirtualBoxYNegUIString
        {
            get
            {
                return virtualBoxYNegUIString ?? (virtualBoxYNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxY-"));
            }
        }

        public static string VirtualBoxZPosUIString
        {
            get
            {
                return virtualBoxZPosUIString ?? (virtualBoxZPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ+"));
            }
        }

        public static string VirtualBoxZNegUIString
        {
            get
            {
                return virtualBoxZNegUIString ?? (virtualBoxZNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ-"));
            }
        }

        public static string VirtualBoxXPosShortUIString
        {
            get
            {
                return virtualBoxXPosShortUIString ?? (virtualBoxXPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxX+Short"));
            }
        }

        public static string VirtualBoxXNegShortUIString
        {
            get
            {
                return virtualBoxXNegShortUIString ?? (virtualBoxXNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxX-Short"));
            }
        }

        public static string VirtualBoxYPosShortUIString
        {
            get
            {
                return virtualBoxYPosShortUIString ?? (virtualBoxYPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxY+Short"));
            }
        }

        public static string VirtualBoxYNegShortUIString
        {
            get
            {
                return virtualBoxYNegShortUIString ?? (virtualBoxYNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxY-Short"));
            }
        }

        public static string VirtualBoxZPosShortUIString
        {
            get
            {
                return virtualBoxZPosShortUIString ?? (virtualBoxZPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ+Short"));
            }
        }

        public static string VirtualBoxZNegShortUIString
        {
            get
            {
                return virtualBoxZNegShortUIString ?? (virtualBoxZNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ-Short"));
            }
        }

        public static string JointNANUIString
        {
            get
            {
                return jointNANUIString ?? (jointNANUIString = App.LoadString("RobotMasterKinErrNAN"));
            }
        }

        public static string BrakeActiveUIString
        {
            get
            {
                return brakeActiveUIString ?? (brakeActiveUIString = App.LoadString("RobotMasterKinErrBrakeActive"));
            }
        }

        public static string MotionNotAllowedUIString
        {
            get
            {
                return motionNotAllowedUIString ?? (motionNotAllowedUIString = App.LoadString("RobotMasterKinErrMotionNotAllowed"));
            }
        }

        /// <summary>
        /// This getter and the four-argument overload below cache different templates, so the short
        /// and long texts can be used side by side.
        /// </summary>
        public static string GetJointVelMaxUIString(int jointNum)
        {
            // This overload fills only placeholder 0 with the one-based joint number. For example,
            // jointNum 2 is shown as "3".
            return string.Format(jointVelMaxUIString ?? (jointVelMaxUIString = App.LoadString("RobotMasterKinErrJointVelMax")), jointNum + 1);
        }
        public static string GetJointVelMaxUIString(int jointNum, double velLast, double velMax, string unit)
        {
            // Placeholder order is joint, last velocity, maximum velocity, unit. For example,
            // jointNum 0, velLast 12.34, velMax 10.0 and unit "deg/s" give "1", "12.3", "10" and
            // "deg/s".
            return string.Format(jointVelMaxLongUIString ?? (jointVelMaxLongUIString = App.LoadString("RobotMasterKinErrJointVelMaxLong")), jointNum + 1, velLast.ToString("0.#"), velMax.ToString("0.#"), unit);
        }
        /// <summary>
        /// The maximum value and the unit are built into the text on every call, so each call
        /// shows its own maximum, unit and joint number.
        /// </summary>
        public static string GetRolloverUIString(int jointNum, double maxValue, string unit)
        {
            // No field caches this text, so App.LoadString runs on every call and is handed the
            // rounded maximum and the unit. The string it returns is then used as a format whose
            // placeholder 0 receives jointNum + 1. For example, maxValue 359.96 is passed as
            // "360".
            return string.Format(App.LoadString("RobotMasterKinErrRollover", maxValue.ToString("0.#"), unit), jointNum + 1);
        }

        public static string GetEndSwitchMinUIString(int jointNum)
        {
            // This is the short end-switch-min text carrying only the joint number.
            // EndSwitchMinException formats the long text with the values and unit instead.
            return string.Format(endSwitchMinUIString ?? (endSwitchMinUIString = App.LoadString("RobotMasterKinErrEndSwitchMin")), jointNum + 1);
        }

        public static string GetEndSwitchMaxUIString(int jointNum)
        {
            // This mirrors GetEndSwitchMinUIString with its own key and field, so loading one does
            // not fill the other.
            return string.Format(endSwitchMaxUIString ?? (endSwitchMaxUIString = App.LoadString("RobotMasterKinErrEndSwitchMax")), jointNum + 1);
        }

        /// <summary>
        /// The template is read from the "RobotMasterKinErrLinkageLimit" key into a field spelled
        /// deltaLinkateLimitUIString.
        /// </summary>
        public static string GetDeltaLinkageLimitUIString(int jointNum)
        {
            // This works like the other per-joint getters: jointNum 1 fills placeholder 0 with
            // "2".
            return string.Format(deltaLinkateLimitUIString ?? (deltaLinkateLimitUIString = App.LoadString("RobotMasterKinErrLinkageLimit")), jointNum + 1);
        }
    }

}
