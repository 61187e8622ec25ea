/*
 * Holds one snapshot of robot status and statistics as display strings, together with the static
 * topic paths those values belong under. GetData refreshes the snapshot in place. It reads the
 * active robot number from the Blackboard singleton, gets the robot and its hardware interface
 * from the KinematicsManager singleton, and takes the uptime counters from Blackboard system
 * variables. Equals compares two snapshots string by string across all eleven values.
 */
using DataTypes;
using Kinematic;
using DravaLix.Utils;
using log4net;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace fenneto
{
    /// <summary>
    /// Data structure that keeps all elements for the telemetry topics.
    /// </summary>
    class TelemetryData
    {
        //Topics.
        public static string StatusLastMessageTopic { get; } = "/Status/LastMessage";
        /// <summary>
        /// Each topic path pairs with the value property of the same name, grouped under "/Status/"
        /// and "/Statistics/".
        /// </summary>
        public static string StatusErrorStringTopic { get; } = "/Status/ErrorString";
        public static string StatusErrorCodesTopic { get; } = "/Status/ErrorCodes";
        public static string StatusTemperaturesPCBTopic { get; } = "/Status/TemperaturesPCB";
        public static string StatusProgramRunningTopic { get; } = "/Status/ProgramRunning";
        public static string StatusCurrentCommandTopic { get; } = "/Status/CurrentCommand";
        public static string StatisticsUpTimeCompleteTopic { get; } = "/Statistics/UpTimeComplete";
        public static string StatisticsUpTimeLastTopic { get; } = "/Statistics/UpTimeLast";
        public static string StatisticsUpTimeEnabledTopic { get; } = "/Statistics/UpTimeEnabled";
        public static string StatisticsUpTimeMotionTopic { get; } = "/Statistics/UpTimeMotion";
        public static string StatisticsProgramStartsTopic { get; } = "/Statistics/ProgramStarts";

        //Image topics
        public static string ImageEnvironmentTopic = "/Pictures/2DEnvironment";
        /// <summary>
        /// Unlike the topics above, the two picture topics are plain static fields and have no
        /// matching value property in this class.
        /// </summary>
        public static string ImageWorkareaTopic = "/Pictures/2DWorkarea";

        //Values
        /// <summary>
        /// StatusLastMessage
        /// </summary>
        public string StatusLastMessage { get; set; }

        /// <summary>
        /// StatusErrorString
        /// </summary>
        public string StatusErrorString { get; set; }
        /// <summary>
        /// StatusErrorCodes
        /// </summary>
        public string StatusErrorCodes { get; set; }
        /// <summary>
        /// StatusTemperaturesPCB
        /// </summary>
        public string StatusTemperaturesPCB { get; set; }
        /// <summary>
        /// StatusProgramRunning
        /// </summary>
        public string StatusProgramRunning { get; set; }
        /// <summary>
        /// StatusCurrentCommand
        /// </summary>
        public string StatusCurrentCommand { get; set; }
        /// <summary>
        /// StatusStatisticsUpTimeComplete
        /// </summary>
        public string StatisticsUpTimeComplete { get; set; }
        /// <summary>
        /// StatisticsUpTimeLast
        /// </summary>
        public string StatisticsUpTimeLast { get; set; }
        /// <summary>
        /// StatisticsUpTimeEnabled
        /// </summary>
        public string StatisticsUpTimeEnabled { get; set; }
        /// <summary>
        /// StatisticsUpTimeMotion
        /// </summary>
        public string StatisticsUpTimeMotion { get; set; }
        /// <summary>
        /// StatisticsProgramStarts
        /// </summary>
        public string StatisticsProgramStarts { get; set; }

        /// <summary>
        /// Checks the equality.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>True if equal </returns>
        public bool Equals(TelemetryData other)
        {
            // Uses string ==, so values match only on identical text, and two nulls count as
            // equal; the topic paths are not compared. This method takes a TelemetryData rather
            // than overriding object.Equals, so GetHashCode and collection lookups are unaffected.
            return (StatusLastMessage == other.StatusLastMessage)
                && (StatusErrorString == other.StatusErrorString)
                && (StatusErrorCodes == other.StatusErrorCodes)
                && (StatusTemperaturesPCB == other.StatusTemperaturesPCB)
                && (StatusProgramRunning == other.StatusProgramRunning)
                && (StatusCurrentCommand == other.StatusCurrentCommand)
                && (StatisticsUpTimeComplete == other.StatisticsUpTimeComplete)
                && (StatisticsUpTimeLast == other.StatisticsUpTimeLast)
                && (StatisticsUpTimeEnabled == other.StatisticsUpTimeEnabled)
                && (StatisticsUpTimeMotion == other.StatisticsUpTimeMotion)
                && (StatisticsProgramStarts == other.StatisticsProgramStarts);
        }

        /// <summary>
        /// Gets the actual data from the robot.
        /// </summary>
        public void GetData()
        {
            // When the active robot number is not valid, the whole status block is skipped and the
            // status values keep whatever the previous call left; only the statistics below are
            // refreshed.
            int nr = Blackboard.Instance.ActiveRobot;
            if (KinematicsManager.Instance.IsValidRobotNr(nr))
            {
                RobotMaster rob = KinematicsManager.Instance.Robot(nr);
                // Without a hardware interface, the error and temperature strings keep their
                // previous values, while program and command data are still updated.
                if (rob.HardwareInterface != null)
                {
                    StatusLastMessage = rob.HardwareInterface.GetErrorShort();
                    StatusErrorString = rob.HardwareInterface.GetErrorShort();
                    // The buffer holds 16 entries, but only the first three are joined, giving
                    // text such as "E1 - E2 - E3".
                    string[] errors = new string[16];
                    rob.HardwareInterface.GetError(ref errors);
                    StatusErrorCodes = errors[0] + " - " + errors[1] + " - " + errors[2];
                    double[] temperature = new double[16];
                    rob.HardwareInterface.GetTemperature(ref temperature);
                    // The "0." format rounds to whole degrees, so 41.6 becomes "42°C"; only the
                    // first three sensors are shown.
                    StatusTemperaturesPCB = temperature[0].ToString("0.") + "°C  " + temperature[1].ToString("0.") + "°C  " + temperature[2].ToString("0.") + "°C";
                }
                int prog = rob.Ipo.ActiveProgram;
                // CurrentCommand is shifted to a one-based number, so a value of -1 gives 0, which
                // the check below reports as "not running".
                int cmd = rob.CurrentCommand + 1;  //actual cmd
                int numCmd = rob.NumberOfCommands;

                StatusProgramRunning = rob.ActiveProgramName;
                // Strips any directory part and keeps only the file name, so "C:\progs\weld.prg"
                // becomes "weld.prg"; the next check does the same for forward slashes.
                if (StatusProgramRunning.Contains("\\")) {
                    StatusProgramRunning = StatusProgramRunning.Substring(StatusProgramRunning.LastIndexOf('\\')+1);
                }
                if (StatusProgramRunning.Contains("/"))
                {
                    StatusProgramRunning = StatusProgramRunning.Substring(StatusProgramRunning.LastIndexOf('/') + 1);
                }
                if ((cmd > 0) && (numCmd > 0)) {
                    // For example, CurrentCommand 4, NumberOfCommands 12 and active program 2 give
                    // "Cmd 5 of 12 in Prog 2".
                    StatusCurrentCommand = "Cmd " + cmd.ToString() + " of " + numCmd.ToString() + " in Prog " + prog.ToString();
                } else {
                    StatusCurrentCommand = "not running";
                }
            }

            // System variables 0 to 3 are formatted through GetHourString, while variable 4 is
            // written out with ToString as it is.
            StatisticsUpTimeComplete = Blackboard.Instance.GetHourString(Blackboard.Instance.GetSystemVar(0));
            StatisticsUpTimeLast = Blackboard.Instance.GetHourString(Blackboard.Instance.GetSystemVar(1));
            StatisticsUpTimeEnabled = Blackboard.Instance.GetHourString(Blackboard.Instance.GetSystemVar(2));
            StatisticsUpTimeMotion = Blackboard.Instance.GetHourString(Blackboard.Instance.GetSystemVar(3));
            StatisticsProgramStarts = Blackboard.Instance.GetSystemVar(4).ToString();
        }
    }
}
