/*
 * Lists the programs and the position and number variables of the active robot, reading them from
 * the KinematicsManager and Blackboard singletons. The constructor subscribes to their change
 * events and then builds the initial rows. A robot-list or active-robot change rebuilds programs,
 * active flag and variables. A program-list change rebuilds only the program rows and the flag.
 * Variable added or removed events insert or drop single rows. Every rebuild goes through the
 * dispatcher, running directly on the UI thread or queued with BeginInvoke otherwise.
 * m_ProgramList mirrors the program panel by index, and the two sorted lists map variable names to
 * their rows so they can be found again and unregistered.
 */
using Kinematic;
using Programs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ProgramAndVariablesControl.xaml
    /// </summary>
    public partial class ProgramAndVariablesControl : UserControl
    {
        private delegate void UpdateInvoker();
        /// <summary>
        /// Program rows in the robot's program index order, so entry i always stands for program i
        /// when the active flag is computed.
        /// </summary>
        private System.Collections.Generic.List<ProgramControl> m_ProgramList = new List<ProgramControl>();
        /// <summary>
        /// Maps a variable name to its row. SortedList.Add throws on a duplicate key, so each name
        /// can appear only once here.
        /// </summary>
        private System.Collections.Generic.SortedList<string, PositionVariableControl> m_PositionVariables = new System.Collections.Generic.SortedList<string, PositionVariableControl>();

        private System.Collections.Generic.SortedList<string, NumberVariableControl> m_NumberVariables = new System.Collections.Generic.SortedList<string, NumberVariableControl>();

        public ProgramAndVariablesControl()
        {
            InitializeComponent();
            Kinematic.KinematicsManager.Instance.ProgramListChanged += OnProgramListChanged;
            Kinematic.KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            DataTypes.Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            Kinematic.KinematicsManager.Instance.ActiveProgramChanged += OnActiveProgramChanged;
            Kinematic.KinematicsManager.Instance.VariableAdded += OnVariableAdded;
            Kinematic.KinematicsManager.Instance.VariableRemoved += OnVariableRemoved;
            // Programs are built before the active flag is applied, because the flag is only set
            // on rows that already exist.
            InitializeVariables();
            UpdatePrograms();
            UpdateActiveProgram();
        }

        /// <summary>
        /// Delegate that carries the robot number and variable name through BeginInvoke.
        /// </summary>
        private delegate void VariableInvoker(int robotNr, string variableName);

        private void InvokeAddVariable(int robotNr, string variableName)
        {
            // Events for any robot other than the active one are ignored, since only the active
            // robot's variables are listed.
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot &&
                KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                string variableType = KinematicsManager.Instance.Robot(robotNr).Memory.GetVariableType(variableName);
                // No row is added when the memory reports no type for the name.
                if (variableType == null)
                {
                    return;
                }
                // Type strings other than "position" and "number" add nothing.
                switch (variableType)
                {
                    case "position":
                        {
                            PositionVariableControl pvi = new PositionVariableControl();
                            // Handlers are registered and RobotNr and Variable are set while
                            // DoNotUpdate is raised, and it is lowered only after both are in
                            // place. InvokeInitializeVariables uses the same order.
                            pvi.DoNotUpdate = true;
                            pvi.RegisterEventHandlers();
                            pvi.RobotNr = robotNr;
                            pvi.Variable = variableName;
                            pvi.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                            pvi.DoNotUpdate = false;
                            // Throws if a row with this name is already in the list.
                            m_PositionVariables.Add(variableName, pvi);
                            PositionVariableList.Children.Add(pvi);

                            break;
                        }

                    case "number":
                        {
                            NumberVariableControl pvi = new NumberVariableControl();
                            pvi.DoNotUpdate = true;
                            pvi.RegisterEventHandlers();
                            pvi.RobotNr = robotNr;
                            pvi.Variable = variableName;
                            pvi.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                            pvi.DoNotUpdate = false;
                            m_NumberVariables.Add(variableName, pvi);
                            NumberVariableList.Children.Add(pvi);
                            break;
                        }
                }
            }
        }

        private void InvokeRemoveVariable(int robotNr, string variableName)
        {
            if (robotNr == DataTypes.Blackboard.Instance.ActiveRobot &&
                KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                // Both lists are checked by name, so removal works without asking the memory for
                // the variable's type; a name in neither list is ignored.
                if (m_PositionVariables.ContainsKey(variableName))
                {
                    PositionVariableControl pvi = m_PositionVariables[variableName];
                    // Mirrors the RegisterEventHandlers call made when the row was created.
                    pvi.UnregisterEventHandlers();
                    m_PositionVariables.Remove(variableName);
                    PositionVariableList.Children.Remove(pvi);
                }
                if (m_NumberVariables.ContainsKey(variableName))
                {
                    NumberVariableControl pvi = m_NumberVariables[variableName];
                    pvi.UnregisterEventHandlers();
                    m_NumberVariables.Remove(variableName);
                    NumberVariableList.Children.Remove(pvi);
                }
            }
        }

        private void OnVariableRemoved(int robotNr, string variableName)
        {
            // BeginInvoke passes robotNr and variableName on to the queued call. Calls queued this
            // way run in the order they were queued.
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new VariableInvoker(InvokeRemoveVariable), robotNr, variableName);
            else InvokeRemoveVariable(robotNr, variableName);
        }

        private void OnVariableAdded(int robotNr, string variableName)
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new VariableInvoker(InvokeAddVariable), robotNr, variableName);
            else InvokeAddVariable(robotNr, variableName);
        }

        /// <summary>
        /// robotNr is not used; the flags are always recomputed for the active robot.
        /// </summary>
        private void OnActiveProgramChanged(int robotNr)
        {
            UpdateActiveProgram();
        }

        private void OnActiveRobotChanged()
        {
            UpdatePrograms();
            UpdateActiveProgram();
            InitializeVariables();
        }

        private void OnRobotListChanged()
        {
            UpdatePrograms();
            UpdateActiveProgram();
            InitializeVariables();
        }

        /// <summary>
        /// Variables are left untouched here; only the program rows and the active flag are redone.
        /// </summary>
        private void OnProgramListChanged(int robotNr)
        {
            UpdatePrograms();
            UpdateActiveProgram();
        }

        private void InvokeUpdatePrograms()
        {
            // Panel and list are cleared together so their indexes stay aligned. With an invalid
            // active robot, both stay empty.
            ProgramList.Children.Clear();
            m_ProgramList.Clear();
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                // Read once, so a robot with 3 programs gets rows for indexes 0, 1 and 2.
                int nProgs = KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Ipo.CountPrograms;

                for (int i = 0; i < nProgs; i++)
                {
                    ProgramControl pc = new ProgramControl();
                    // The row derives its own label from this file name.
                    pc.Filename = KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Ipo.Program(i).fileName;
                    pc.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                    ProgramList.Children.Add(pc);
                    m_ProgramList.Add(pc);
                }
            }
        }

        private void UpdatePrograms()
        {
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdatePrograms));
            else InvokeUpdatePrograms();
        }
        private void InvokeUpdateActiveProgram()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                for (int i = 0; i < m_ProgramList.Count; i++)
                {
                    // Only the row whose index equals ActiveProgram is marked, and a value that
                    // matches no index marks none.
                    m_ProgramList[i].IsActiveProgram = (i == KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Ipo.ActiveProgram);
                }
            }
        }

        private void UpdateActiveProgram()
        {
            // From another thread, UpdatePrograms and this call are queued in that order, so the
            // flags land on the freshly built rows.
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateActiveProgram));
            else InvokeUpdateActiveProgram();
        }

        private void InvokeInitializeVariables()
        {
            // Old rows are removed and their handlers unregistered before the rebuild. Both maps
            // end up empty, so the Add calls below cannot meet a leftover name.
            PositionVariableList.Children.Clear();
            foreach (PositionVariableControl pvi in m_PositionVariables.Values)
            {
                pvi.UnregisterEventHandlers();
            }
            m_PositionVariables.Clear();

            NumberVariableList.Children.Clear();
            foreach (NumberVariableControl nvi in m_NumberVariables.Values)
            {
                nvi.UnregisterEventHandlers();
            }
            m_NumberVariables.Clear();

            // With an invalid active robot, both variable lists stay empty.
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                // The lock on the robot's Memory object is held across both loops, so any code
                // locking the same object waits until both lists are built.
                lock (KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Memory)
                {
                    foreach (MemoryPosition variable in KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Memory.PositionVariables)
                    {
                        PositionVariableControl pvi = new PositionVariableControl();
                        pvi.DoNotUpdate = true;
                        pvi.RegisterEventHandlers();
                        pvi.RobotNr = DataTypes.Blackboard.Instance.ActiveRobot;
                        pvi.Variable = variable.Name;
                        pvi.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                        pvi.DoNotUpdate = false;
                        m_PositionVariables.Add(variable.Name, pvi);
                        PositionVariableList.Children.Add(pvi);
                    }
                    foreach (MemoryPosition variable in KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).Memory.NumberVariables)
                    {
                        NumberVariableControl nvi = new NumberVariableControl();
                        nvi.DoNotUpdate = true;
                        nvi.RegisterEventHandlers();
                        nvi.RobotNr = DataTypes.Blackboard.Instance.ActiveRobot;
                        nvi.Variable = variable.Name;
                        nvi.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                        nvi.DoNotUpdate = false;
                        m_NumberVariables.Add(variable.Name, nvi);
                        NumberVariableList.Children.Add(nvi);
                    }

                }
            }
        }
        private void InitializeVariables()
        {
            // Same dispatcher pattern as the other Update methods.
            if (this.Dispatcher.CheckAccess() == false) this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeInitializeVariables));
            else InvokeInitializeVariables();
        }
    }
}
