using System;
using DravaLix;
using log4net;

namespace Kinematic.Error
{
    /// <summary>base class for all kinematic exceptions</summary>
    public abstract class KinematicError : Exception
    {
    }

    /// <summary> thrown if point is outside of reachability area </summary>
    public class OutOfReachException : KinematicError
    {
        /// <summary>
        /// Each exception type caches its localized text in a static field shared by all of its
        /// instances. The text is loaded on the first read of Message and reused after that.
        /// </summary>
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinExOutOfReach");
                }
                return BufferedMessage;
            }
        }
    }

    /// <summary> thrown if point is too close to robots first vertical axis for controlled movements </summary>
    public class CenterSingularityException : KinematicError
    {
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinExCenterSingularity");
                }
                return BufferedMessage;
            }
        }
    }

    /// <summary> thrown if point is too close to robots wrist horizontal axis for controlled movements </summary>
    public class WristSingularityException : KinematicError
    {
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinErrWristSingularity");
                }
                return BufferedMessage;
            }
        }
    }

    //--------------------------------------

    /// <summary> thrown if there is no trilateration (intersection of circles) so we cant calculate arm length </summary>
    public class TrilaterationException : KinematicError
    {
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinErrTrilateration");
                }
                return BufferedMessage;
            }
        }
    }

    /// <summary>
    ///   Thrown if limit for difference between join two and three is exceeded the the maximum.
    /// </summary>
    public class PalletizerJointDiff23MaxException : KinematicError
    {
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinErrPalletizerDiff23Max");
                }
                return BufferedMessage;
            }
        }

    }

    //--------------------------------------
    /// <summary>
    ///   Thrown if limit for difference between join two and three is exceeded the the minimum.
    /// </summary>
    public class PalletizerJointDiff23MinException : KinematicError
    {
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinErrPalletizerDiff23Min");
                }
                return BufferedMessage;
            }
        }
    }

    //--------------------------------------

    /// <summary>
    ///   Thrown if the parallel linkage of the ball 'ball-bar-linkage' geometry could not be constructed (because one constrains is violated).
    /// </summary>
    public class DeltaLinkageException : KinematicError
    {
        // default message for this error
        static private string BufferedMessage;

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("KinExBallJointLinkage");
                }
                return BufferedMessage;
            }
        }
    }

    //--------------------------------------

    /// <summary> thrown if joint crosses absolute maxed rotation limit </summary>
    public class RolloverException : KinematicError
    {
        readonly int JointNum;
        readonly double ActualValue;
        readonly double MaxValue;
        readonly string Unit;

        static private string BufferedMessage;

        /// <summary>
        /// The values are stored for formatting the message, which happens only when Message is
        /// read.
        /// </summary>
        public RolloverException(int jointNum, double actualValue, double maxValue, string unit)
        {
            JointNum = jointNum;
            ActualValue = actualValue;
            MaxValue = maxValue;
            Unit = unit;
        }

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("RobotMasterKinErrRolloverLong");
                }
                // The joint number is shown 1-based. Values are shown with at most one decimal.
                // The loaded text is expected to use placeholders {0} to {3}.
                return String.Format(BufferedMessage, JointNum + 1, ActualValue.ToString("0.#"), MaxValue.ToString("0.#"), Unit);
            }
        }
    }

    //--------------------------------------

    /// <summary> thrown if maximum amount of joint deviation between model and real robot is exceeded </summary>
    public class EndSwitchMaxException : KinematicError
    {
        readonly int JointNum;
        readonly double ActualValue;
        readonly double MaxValue;
        readonly string Unit;

        static private string BufferedMessage;

        public EndSwitchMaxException(int jointNum, double actualValue, double maxValue, string unit)
        {
            JointNum = jointNum;
            ActualValue = actualValue;
            MaxValue = maxValue;
            Unit = unit;
        }

        public override string Message
        {
            get
            {
                if (BufferedMessage == null)
                {
                    BufferedMessage = App.LoadString("RobotMasterKinErrEndSwitchMaxLong");
                }
                // The format is the same as in RolloverException: a 1-based joint, the actual and
                // maximum values with one decimal, then the unit.
                return String.Format(BufferedMessage, JointNum + 1, ActualValue.ToString("0.#"), MaxValue.ToString("0.#"), Unit);
            }
        }
    }

    //--------------------------------------

}
