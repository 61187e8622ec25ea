/*
 * Shows program and uptime statistics for the active robot and refreshes them whenever kinematics,
 * blackboard or project events fire. Every handler leads to UpdateProgram, UpdateSystem or both.
 * Each of these moves the work onto the control's dispatcher thread when needed, then calls its
 * Invoke method. That method reads values from the remote hardware interface when the active robot
 * is a remote controller, and otherwise from the local blackboard and interpreter. With no active
 * robot, the uptime fields and the program-starts field show the NA text.
 */
using Kinematic;
using Programs;
using Scene;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    public partial class StatisticsControl : UserControl
    {
        /// <summary>
        /// Parameterless delegate used to queue the Invoke methods on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        public StatisticsControl()
        {
            InitializeComponent();

            // Connection, robot list and remote info changes can alter both panels, so they
            // refresh everything; run state changes only touch program statistics.
            Kinematic.KinematicsManager.Instance.ConnectionChanged += UpdateAll;
            Kinematic.KinematicsManager.Instance.RobotListChanged += UpdateAll;
            Kinematic.KinematicsManager.Instance.RemoteOperationInfoChanged += UpdateAll;
            Kinematic.KinematicsManager.Instance.RunStateChanged += UpdateProgram;

            DataTypes.Blackboard.Instance.ActiveRobotChanged += UpdateAll;
            DataTypes.Blackboard.Instance.UptimeChanged += UpdateSystem;
            DataTypes.Blackboard.Instance.ProgramStatisticsChanged += UpdateProgram;

            ProjectManager.Instance.ProjectLoaded += UpdateProgram;
        }

        private void UpdateAll() {
            UpdateProgram();
            UpdateSystem();
        }

        /// <summary>
        /// Overload matching events that pass a robot number; the number is ignored and both panels
        /// refresh for whichever robot is active now.
        /// </summary>
        private void UpdateAll(int robotNr) {
            UpdateProgram();
            UpdateSystem();
        }

        /// <summary>
        /// Negative counts mean unavailable: -1 shows NA, while 0 shows "0".
        /// </summary>
        private string PositiveOrNA(int value) {
            return value >= 0 ? value.ToString() : UnitsProvider.Instance.NA;
        }

        private void UpdateProgram(int robotNr) => UpdateProgram();

        private void UpdateProgram() {
            // Events may arrive on worker threads, but the text blocks can only be set on the
            // dispatcher thread, so the update is queued with BeginInvoke and this call returns
            // before it runs.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateProgram));

                return;
            }

            InvokeUpdateProgram();
        }

        private void InvokeUpdateProgram() {
            int totalProgramStarts, programStarts;
            TimeSpan lastProgramDuration;
            double partsGood, partsBad;
            RobotMaster activeRobot = KinematicsManager.Instance.GetActiveRobot();
            if (activeRobot != null) {
                MemoryPosition memPartsGood = activeRobot.Memory.GetNumberVariable(ProgramMemory.SYSTEM_VARIABLE_PARTS_GOOD);
                MemoryPosition memPartsBad = activeRobot.Memory.GetNumberVariable(ProgramMemory.SYSTEM_VARIABLE_PARTS_BAD);
                if (activeRobot.IsRemoteController()) {
                    totalProgramStarts = activeRobot.HardwareInterfaceRemote.opInfoTotalProgramStarts;
                    programStarts = activeRobot.HardwareInterfaceRemote.opInfoProgramStarts;
                    // Turns milliseconds into 100 ns ticks: ms * 10,000,000 / 1000, so 1500 ms
                    // becomes 15,000,000 ticks, or 1.5 s; casting to long first keeps the
                    // multiplication out of int range.
                    lastProgramDuration = new TimeSpan((long)activeRobot.HardwareInterfaceRemote.opInfoLastProgramDurationMs * 10000000 / 1000);
                    // A missing variable counts as 0, and values are cut to whole parts before
                    // being stored as double.
                    partsGood = (int)(memPartsGood?.RemoteNumber ?? 0);
                    partsBad = (int)(memPartsBad?.RemoteNumber ?? 0);
                } else {
                    totalProgramStarts = DataTypes.Blackboard.Instance.TotalProgramStarts;
                    programStarts = DataTypes.Blackboard.Instance.ProgramStarts;
                    lastProgramDuration = activeRobot.Ipo.LastProgramDuration;
                    partsGood = (int)(memPartsGood?.Number ?? 0);
                    partsBad = (int)(memPartsBad?.Number ?? 0);
                }

                tTotalProgramStarts.Text = PositiveOrNA(totalProgramStarts);
                tProgramStarts.Text = PositiveOrNA(programStarts);
                tProgramDuration.Text = UnitsProvider.Instance.DurationFormatter(lastProgramDuration, UnitsProvider.TimePrecision.HundredthSeconds);
                // Shares use double division; when both counts are 0 the total is 0 and 0 is shown
                // instead of dividing by zero. For example, 3 good and 1 bad give 3 with a P2
                // share of 0.75 (75.00 percent) and 1 with 0.25.
                double partsTotal = partsGood + partsBad;
                tPartsGood.Text = string.Format("{0} ({1:P2})", (int)partsGood, partsTotal > 0 ? partsGood / partsTotal : 0);
                tPartsBad.Text = string.Format("{0} ({1:P2})", (int)partsBad, partsTotal > 0 ? partsBad / partsTotal : 0);
            } else {
                // Only program starts is reset here; the other program fields keep their previous
                // text.
                tProgramStarts.Text = UnitsProvider.Instance.NA;
            }
        }

        private void UpdateSystem() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateSystem));

                return;
            }

            InvokeUpdateSystem();
        }

        private void InvokeUpdateSystem() {
            TimeSpan uptimeComplete, uptimeLast, uptimeEnabled, uptimeMotion;
            RobotMaster activeRobot = KinematicsManager.Instance.GetActiveRobot();

            if (activeRobot != null) {
                if (activeRobot.IsRemoteController()) {
                    // Uptimes are whole minutes; TimeSpan(0, m, 0) turns 90 into 1 hour 30 minutes
                    // before formatting at minute precision.
                    uptimeComplete = new TimeSpan(0, activeRobot.HardwareInterfaceRemote.opInfoUpTimeComplete, 0);
                    uptimeEnabled = new TimeSpan(0, activeRobot.HardwareInterfaceRemote.opInfoUpTimeEnabled, 0);
                    uptimeMotion = new TimeSpan(0, activeRobot.HardwareInterfaceRemote.opInfoUpTimeMotion, 0);
                    uptimeLast = new TimeSpan(0, activeRobot.HardwareInterfaceRemote.opInfoUpTimeLast, 0);
                } else {
                    uptimeComplete = new TimeSpan(0, DataTypes.Blackboard.Instance.UptimeComplete, 0);
                    uptimeLast = new TimeSpan(0, DataTypes.Blackboard.Instance.UptimeLast, 0);
                    uptimeEnabled = new TimeSpan(0, DataTypes.Blackboard.Instance.UptimeEnabled, 0);
                    uptimeMotion = new TimeSpan(0, DataTypes.Blackboard.Instance.UptimeMotion, 0);
                }

                tUptimeComplete.Text = UnitsProvider.Instance.DurationFormatter(uptimeComplete, UnitsProvider.TimePrecision.Minutes);
                tUptimeEnabled.Text = UnitsProvider.Instance.DurationFormatter(uptimeEnabled, UnitsProvider.TimePrecision.Minutes);
                tUptimeMotion.Text = UnitsProvider.Instance.DurationFormatter(uptimeMotion, UnitsProvider.TimePrecision.Minutes);
                tUptimeLast.Text = UnitsProvider.Instance.DurationFormatter(uptimeLast, UnitsProvider.TimePrecision.Minutes);
            } else {
                tUptimeComplete.Text = UnitsProvider.Instance.NA;
                tUptimeEnabled.Text = UnitsProvider.Instance.NA;
                tUptimeMotion.Text = UnitsProvider.Instance.NA;
                tUptimeLast.Text = UnitsProvider.Instance.NA;
            }
        }
    }
}
