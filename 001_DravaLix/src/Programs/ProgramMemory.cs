using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// contains all the variables @ runtime
    /// </summary>
    public sealed class ProgramMemory
    {
        /// <summary>
        /// logging
        /// </summary>
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Events for adding/deleting/changing variables
        /// </summary>
        public event VariableUpdateHandler VariableChanged;
        public event VariableUpdateHandler VariableRemoved;
        public event VariableUpdateHandler VariableAdded;

        /// <summary>
        /// Robot number this memory follows; OnPoseChanged compares the robot number passed with
        /// each pose change against it and ignores poses of other robots.
        /// </summary>
        int m_RobotNr = 0;
        
        /// <summary>
        /// set up system variable #cycles and register event handler
        /// </summary>
        void CreateSystemVariable_Cycles()
        {
            // store first time
            m_NumberVariables.Add("#cycles", new MemoryPosition("#cycles", DataTypes.Blackboard.Instance.ProgramVariable_Cycles));
            // register for changes
            DataTypes.Blackboard.Instance.ProgramVariableChanged_Cycles += new DataTypes.ChangedHandler(OnProgramVariableChanged_Cycles);
            if (VariableAdded != null)
            {
                VariableAdded("#cycles");
            }
        }

        /// <summary>
        /// Called by the Blackboard on every cycle-count change. Store finds the existing key and
        /// so raises VariableChanged, not VariableAdded.
        /// </summary>
        void OnProgramVariableChanged_Cycles()
        {
            // The fresh MemoryPosition replaces the previous entry, so holders of the old object
            // keep the stale value.
            Store(new MemoryPosition("#cycles", DataTypes.Blackboard.Instance.ProgramVariable_Cycles));
        }
    
        /// <summary>
        /// Destroy the system number variable and remove event handler
        /// </summary>
        void DestroySystemVariable_Cycles()
        {
            // A new delegate built on the same target and method removes the one added at
            // creation, because delegate removal compares target and method.
            DataTypes.Blackboard.Instance.ProgramVariableChanged_Cycles -= new DataTypes.ChangedHandler(OnProgramVariableChanged_Cycles);
            // Remove returns false when the key is absent, so calling this twice does not throw.
            // VariableRemoved is still raised.
            m_NumberVariables.Remove("#cycles");
            if (VariableRemoved != null)
            {
                VariableRemoved("#cycles");
            }
        }
        /// <summary>
        /// set up system variable #partsgood and register event handler
        /// </summary>
        void CreateSystemVariable_PartsGood()
        {
            // Dictionary Add throws on a duplicate key, so this must not run again before the
            // matching Destroy has run.
            m_NumberVariables.Add("#partsgood", new MemoryPosition("#partsgood", DataTypes.Blackboard.Instance.ProgramVariable_PartsGood));
            // register for changes
            DataTypes.Blackboard.Instance.ProgramVariableChanged_PartsGood += new DataTypes.ChangedHandler(OnProgramVariableChanged_PartsGood);
            if (VariableAdded != null)
            {
                VariableAdded("#partsgood");
            }
        }

        void OnProgramVariableChanged_PartsGood()
        {
            Store(new MemoryPosition("#partsgood", DataTypes.Blackboard.Instance.ProgramVariable_PartsGood));
        }

        /// <summary>
        /// Destroy the system number variable and remove event handler
        /// </summary>
        void DestroySystemVariable_PartsGood()
        {
            DataTypes.Blackboard.Instance.ProgramVariableChanged_PartsGood -= new DataTypes.ChangedHandler(OnProgramVariableChanged_PartsGood);
            m_NumberVariables.Remove("#partsgood");
            if (VariableRemoved != null)
            {
                VariableRemoved("#partsgood");
            }
        }
        /// <summary>
        /// set up system variable #partsfail and register event handler
        /// </summary>
        void CreateSystemVariable_PartsFail()
        {
            // store first time
            m_NumberVariables.Add("#partsfail", new MemoryPosition("#partsfail", DataTypes.Blackboard.Instance.ProgramVariable_PartsFail));
            // register for changes
            DataTypes.Blackboard.Instance.ProgramVariableChanged_PartsFail += new DataTypes.ChangedHandler(OnProgramVariableChanged_PartsFail);
            if (VariableAdded != null)
            {
                VariableAdded("#partsfail");
            }
        }

        void OnProgramVariableChanged_PartsFail()
        {
            Store(new MemoryPosition("#partsfail", DataTypes.Blackboard.Instance.ProgramVariable_PartsFail));
        }

        /// <summary>
        /// Destroy the system number variable and remove event handler
        /// </summary>
        void DestroySystemVariable_PartsFail()
        {
            DataTypes.Blackboard.Instance.ProgramVariableChanged_PartsFail -= new DataTypes.ChangedHandler(OnProgramVariableChanged_PartsFail);
            m_NumberVariables.Remove("#partsfail");
            if (VariableRemoved != null)
            {
                VariableRemoved("#partsfail");
            }
        }
        /// <summary>
        /// set up system variable #position and register event handler
        /// </summary>
        void CreateSystemVariable_Position()
        {
            // GetPose fills the state passed by ref. Only this robot's pose is read, not that of
            // others.
            DataTypes.RobotState posi = new DataTypes.RobotState();
            DataTypes.Blackboard.Instance.GetPose(m_RobotNr, ref posi);

            // store first time
            m_PositionVariables.Add("#position", new MemoryPosition("#position", posi));
            // register for changes
            DataTypes.Blackboard.Instance.PoseChanged += new Kinematic.RobotChangedHandler(OnPoseChanged);
            if (VariableAdded != null)
            {
                VariableAdded("#position");
            }
        }

        /// <summary>
        /// PoseChanged fires for every robot, so only events for this memory's robot number update
        /// #position.
        /// </summary>
        void OnPoseChanged(int robotNr)
        {
            if (robotNr == m_RobotNr)
            {
                DataTypes.RobotState posi = new DataTypes.RobotState();
                DataTypes.Blackboard.Instance.GetPose(m_RobotNr, ref posi);
                Store(new MemoryPosition("#position", posi));
            }
        }

        /// <summary>
        /// Destroy the system position variable and remove event handler
        /// </summary>
        void DestroySystemVariable_Position()
        {
            DataTypes.Blackboard.Instance.PoseChanged -= new Kinematic.RobotChangedHandler(OnPoseChanged);
            // destroy data
            m_PositionVariables.Remove("#position");
            if (VariableRemoved != null)
            {
                VariableRemoved("#position");
            }
        }

        /// <summary>
        /// creates the system variables if not existing before
        /// </summary>
        void CreateSystemVariables()
        {
            // Each Create uses Add, which throws if the key already exists. Clear therefore
            // destroys these before calling this again.
            CreateSystemVariable_Position();
            CreateSystemVariable_Cycles();
            CreateSystemVariable_PartsGood();
            CreateSystemVariable_PartsFail();
        }

        /// <summary>
        /// destroys the system variables if existing
        /// </summary>
        void DestroySystemVariables()
        {
            // The handlers are unsubscribed here too. Otherwise a cleared memory would keep
            // receiving Blackboard events and re-storing its values.
            DestroySystemVariable_Position();
            DestroySystemVariable_Cycles();
            DestroySystemVariable_PartsGood();
            DestroySystemVariable_PartsFail();
        }

        /// <summary>
        /// Number of stored variables
        /// </summary>
        public int CountNumberVariables
        {
            get
            {
                return m_NumberVariables.Count;
            }
        }
        /// <summary>
        /// Number of stored variables
        /// </summary>
        public int CountPositionVariables
        {
            get
            {
                return m_PositionVariables.Count;
            }
        }

        /// <summary>
        /// List of all variables. used for creating variable panel
        /// </summary>
        public IEnumerable<MemoryPosition> NumberVariables
        {
            get
            {
                // This is the live value collection of the sorted list. A Store during enumeration
                // invalidates the enumerator, and the collection is read without the lock.
                return m_NumberVariables.Values;
            }
        }
        /// <summary>
        /// List of all variables. used for creating variable panel
        /// </summary>
        public IEnumerable<MemoryPosition> PositionVariables
        {
            get
            {
                return m_PositionVariables.Values;
            }
        }

        /// <summary>
        /// List of position variables (always lower case!)
        /// </summary>
        SortedList<string, MemoryPosition> m_PositionVariables = new SortedList<string, MemoryPosition>();
        /// <summary>
        /// List of number variables (always lower case!)
        /// </summary>
        SortedList<string, MemoryPosition> m_NumberVariables = new SortedList<string, MemoryPosition>();

        /// <summary>
        /// constructor of Program Memory. stores system variables
        /// </summary>
        public ProgramMemory(int robotNr)
        {
            // The robot number must be set before CreateSystemVariables, because the #position
            // setup reads the pose of this robot.
            m_RobotNr = robotNr;
            CreateSystemVariables();
        }

        /// <summary>
        /// clears the memory
        /// </summary>
        public void Clear()
        {
            // The lock is on the instance. Handlers raised inside it run while it is held, and
            // Store called from Blackboard events takes the same lock.
            lock (this)
            {
                // System variables are destroyed first, which raises VariableRemoved for them. The
                // loops below only see user variables.
                DestroySystemVariables();

                // fire delete commands
                var r = m_PositionVariables.Keys.ToArray();
                m_PositionVariables.Clear();
                if (VariableRemoved != null)
                {
                    foreach (var p in r)
                    {
                        VariableRemoved(p);
                    }
                }
                var q = m_NumberVariables.Keys.ToArray();
                m_NumberVariables.Clear();
                if (VariableRemoved != null)
                {
                    foreach (var p in q)
                    {
                        VariableRemoved(p);
                    }
                }

                // System variables are recreated last, so after Clear exactly #position, #cycles,
                // #partsgood and #partsfail remain, with VariableAdded raised for each.
                CreateSystemVariables();
            }
        }

        /// <summary>
        /// stores a new variable in program memory
        /// </summary>
        /// <param name="variable">variable to store</param>
        public void Store(MemoryPosition variable)
        {
            lock (this)
            {
                // A name lives in only one of the two lists. An existing entry of either type is
                // removed first, so a number can replace a position of the same name and the
                // reverse.
                bool alreadyExisting = false;
                // Only "number" and "position" are accepted. Any other type throws before anything
                // is changed.
                if (variable.Type == "number")
                {
                    if (m_NumberVariables.ContainsKey(variable.Name))
                    {
                        m_NumberVariables.Remove(variable.Name);
                        alreadyExisting = true;
                    }
                    if (m_PositionVariables.ContainsKey(variable.Name))
                    {
                        m_PositionVariables.Remove(variable.Name);
                        alreadyExisting = true;
                    }

                    // Keys are stored as given. The getters look names up lower-cased, so a name
                    // stored with capitals cannot be found by them.
                    m_NumberVariables.Add(variable.Name, variable);
                }
                else if (variable.Type == "position")
                {
                    if (m_NumberVariables.ContainsKey(variable.Name))
                    {
                        m_NumberVariables.Remove(variable.Name);
                        alreadyExisting = true;
                    }
                    if (m_PositionVariables.ContainsKey(variable.Name))
                    {
                        m_PositionVariables.Remove(variable.Name);
                        alreadyExisting = true;
                    }

                    m_PositionVariables.Add(variable.Name, variable);
                }
                else
                {
                    throw new NotImplementedException();
                }

                // Replacing an existing name raises VariableChanged. A new name raises
                // VariableAdded. Handlers run inside the lock.
                if (alreadyExisting)
                {
                    if (VariableChanged != null)
                    {
                        VariableChanged(variable.Name);
                    }
                }
                else
                {
                    if (VariableAdded != null)
                    {
                        VariableAdded(variable.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The lookup is case-insensitive only for names stored in lower case. Unknown names are
        /// logged and throw.
        /// </summary>
        public double GetNumber(string variableName)
        {
            // check if exists in numbers
            if (!m_NumberVariables.ContainsKey(variableName.ToLowerInvariant()))
            {
                m_Log.ErrorFormat("A number variable named {0} does not exist!", variableName);
                throw new Exception("Number variable " + variableName + " not defined.");
            }
            // The lookup is not locked, so a concurrent Store can change the lists between the
            // check and the read.
            return m_NumberVariables[variableName.ToLowerInvariant()].Number;
        }

        /// <summary>
        /// Number is checked first, but Store keeps each name in one list only, so the order does
        /// not decide the result.
        /// </summary>
        public string GetVariableType(string variableName)
        {
            // check if exists in numbers
            if (m_NumberVariables.ContainsKey(variableName.ToLowerInvariant()))
            {
                return "number";
            }
            if (m_PositionVariables.ContainsKey(variableName.ToLowerInvariant()))
            {
                return "position";
            }
            m_Log.ErrorFormat("A variable named {0} does not exist!", variableName);
            throw new Exception("Variable " + variableName + " not defined.");
        }

        /// <summary>
        /// Unknown names are logged and throw, the same as GetNumber.
        /// </summary>
        public DataTypes.RobotState GetPosition(string variableName)
        {
            // check if exists in positions
            if (!m_PositionVariables.ContainsKey(variableName.ToLowerInvariant()))
            {
                m_Log.ErrorFormat("A position variable named {0} does not exist!", variableName);
                throw new Exception("Position variable " + variableName + " not defined.");
            }
            return m_PositionVariables[variableName.ToLowerInvariant()].Pos;
        }
    }
}
