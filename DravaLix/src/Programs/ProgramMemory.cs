using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataTypes;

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
        /// Names of the system number variables for good and failed parts
        /// </summary>
        public const string SYSTEM_VARIABLE_PARTS_GOOD = "#partsgood";
        public const string SYSTEM_VARIABLE_PARTS_BAD = "#partsfail";

        /// <summary>
        /// Which part of a stored cell is given: a number, the Cartesian pose (joints are computed
        /// from it), the joints (the Cartesian pose is computed from them) or both as they are.
        /// </summary>
        public enum StoreContentType
        {
            Number,
            PositionCartesian,
            PositionJoint,
            PositionBoth
        }

        /// <summary>
        /// Kinematic used to convert between joint and Cartesian values when storing; may be null,
        /// then positions are stored as given. Locked while in use.
        /// </summary>
        readonly Kinematic.RobotKinematic m_Kinematic = null;

        /// <summary>
        /// Matrix definitions stored by MatrixDefinition commands (names lower case)
        /// </summary>
        SortedList<string, MemoryMatrix> m_Matrices = new SortedList<string, MemoryMatrix>();

        /// <summary>
        /// number of Modbus exchange variables of each kind (mb_num_w1..16, mb_num_r1..16,
        /// mb_pos_w1..16, mb_pos_r1..16)
        /// </summary>
        const int ModbusVariableCount = 16;
        bool m_EnableModbusVariables = false;
        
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
            m_NumberVariables.Add("#partsgood", new MemoryPosition(SYSTEM_VARIABLE_PARTS_GOOD, DataTypes.Blackboard.Instance.ProgramVariable_PartsGood));
            // register for changes
            DataTypes.Blackboard.Instance.ProgramVariableChanged_PartsGood += new DataTypes.ChangedHandler(OnProgramVariableChanged_PartsGood);
            if (VariableAdded != null)
            {
                VariableAdded("#partsgood");
            }
        }

        void OnProgramVariableChanged_PartsGood()
        {
            Store(new MemoryPosition(SYSTEM_VARIABLE_PARTS_GOOD, DataTypes.Blackboard.Instance.ProgramVariable_PartsGood));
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
            // others; a robot's pose lives in blackboard slot 2 * robot number.
            DataTypes.RobotState posi = new DataTypes.RobotState();
            DataTypes.Blackboard.Instance.GetPose(2 * m_RobotNr, ref posi);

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
                DataTypes.Blackboard.Instance.GetPose(2 * m_RobotNr, ref posi);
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
        /// constructor with a kinematic for the joint/Cartesian conversion of stored positions
        /// </summary>
        public ProgramMemory(int robotNr, Kinematic.RobotKinematic kinematic)
            : this(robotNr)
        {
            m_Kinematic = kinematic;
        }

        /// <summary>
        /// When enabled, the Modbus exchange variables exist in memory (numbers 0 and default
        /// positions when new); disabling removes them. They are created again after Clear.
        /// </summary>
        public bool EnableModbusVariables
        {
            get { return m_EnableModbusVariables; }
            set
            {
                lock (this)
                {
                    m_EnableModbusVariables = value;
                    if (value)
                    {
                        CreateModbusVariables();
                    }
                    else
                    {
                        DestroyModbusVariables();
                    }
                }
            }
        }

        void CreateModbusVariables()
        {
            for (int i = 1; i <= ModbusVariableCount; i++)
            {
                foreach (string n in new string[] { "mb_num_w", "mb_num_r" })
                {
                    string name = n + i.ToString();
                    if (!m_NumberVariables.ContainsKey(name) && !m_PositionVariables.ContainsKey(name))
                        Store(new MemoryPosition(name, MemoryPosition.MemoryType.Number));
                }
                foreach (string n in new string[] { "mb_pos_w", "mb_pos_r" })
                {
                    string name = n + i.ToString();
                    if (!m_NumberVariables.ContainsKey(name) && !m_PositionVariables.ContainsKey(name))
                        Store(new MemoryPosition(name, MemoryPosition.MemoryType.Position));
                }
            }
        }

        void DestroyModbusVariables()
        {
            for (int i = 1; i <= ModbusVariableCount; i++)
            {
                foreach (string n in new string[] { "mb_num_w", "mb_num_r", "mb_pos_w", "mb_pos_r" })
                {
                    string name = n + i.ToString();
                    if (m_NumberVariables.Remove(name) | m_PositionVariables.Remove(name))
                    {
                        if (VariableRemoved != null)
                        {
                            VariableRemoved(name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores a cell; for positions the missing part is computed with the kinematic: from the
        /// Cartesian pose (A, B, C and the translation) the joints, or from the joints the pose.
        /// </summary>
        public void Store(MemoryPosition variable, StoreContentType content)
        {
            if (content == StoreContentType.Number)
            {
                if (variable.Type != "number")
                {
                    variable.Number = variable.Number;
                }
                Store(variable);
                return;
            }

            RobotState pos = variable.Pos;
            // A, B and C are the angles the writers set; the rotation of the matrix follows them.
            if (content != StoreContentType.PositionJoint)
            {
                pos.mat.ABCToMatrix((float)pos.A, (float)pos.B, (float)pos.C);
            }
            if (m_Kinematic != null && content != StoreContentType.PositionBoth)
            {
                try
                {
                    lock (m_Kinematic)
                    {
                        if (content == StoreContentType.PositionJoint)
                        {
                            m_Kinematic.SetJoints(pos.axis, true);
                            m_Kinematic.GetPosition(ref pos.mat);
                            pos.mat.MatrixToABC(ref pos.A, ref pos.B, ref pos.C);
                        }
                        else
                        {
                            double[] joints = (double[])pos.axis.Clone();
                            m_Kinematic.SetPosition(pos.mat, joints);
                            m_Kinematic.GetJoints(ref joints);
                            for (int i = 0; i < joints.Length && i < pos.axis.Length; i++)
                            {
                                pos.axis[i] = joints[i];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_Log.ErrorFormat("Variable {0}: could not convert position ({1}), stored as given", variable.Name, ex.Message);
                }
            }
            // setting Pos marks the cell as a position
            variable.Pos = pos;
            Store(variable);
        }

        /// <summary>
        /// the number cell of that name, or null
        /// </summary>
        public MemoryPosition GetNumberVariable(string variableName)
        {
            lock (this)
            {
                MemoryPosition mp;
                if (m_NumberVariables.TryGetValue(variableName.ToLowerInvariant(), out mp)) return mp;
                return null;
            }
        }

        /// <summary>
        /// the position cell of that name, or null
        /// </summary>
        public MemoryPosition GetPositionVariable(string variableName)
        {
            lock (this)
            {
                MemoryPosition mp;
                if (m_PositionVariables.TryGetValue(variableName.ToLowerInvariant(), out mp)) return mp;
                return null;
            }
        }

        /// <summary>
        /// Stores a matrix definition; static ones (from the logic program) survive Clear.
        /// </summary>
        public void StoreMatrixDefinition(string name, MatrixDefinition definition, bool isStatic)
        {
            lock (this)
            {
                m_Matrices[name.ToLowerInvariant()] = new MemoryMatrix(definition, isStatic);
            }
        }

        /// <summary>
        /// the matrix definition of that name, or null
        /// </summary>
        public MatrixDefinition GetMatrixDefinition(string name)
        {
            lock (this)
            {
                MemoryMatrix m;
                if (m_Matrices.TryGetValue(name.ToLowerInvariant(), out m)) return m.MatrixDefinition;
                return null;
            }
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

                // Matrices of the logic program stay, those of the motion program go.
                foreach (var key in m_Matrices.Keys.ToArray())
                {
                    if (!m_Matrices[key].flagStatic) m_Matrices.Remove(key);
                }

                // System variables are recreated last, so after Clear exactly #position, #cycles,
                // #partsgood and #partsfail remain, with VariableAdded raised for each, plus the
                // Modbus variables while they are enabled.
                CreateSystemVariables();
                if (m_EnableModbusVariables) CreateModbusVariables();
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
            lock (this)
            {
                // check if exists in numbers
                if (!m_NumberVariables.ContainsKey(variableName.ToLowerInvariant()))
                {
                    m_Log.ErrorFormat("A number variable named {0} does not exist!", variableName);
                    throw new Exception("Number variable " + variableName + " not defined.");
                }
                // The lookup holds the same lock as Store, so the lists cannot change between the
                // check and the read.
                return m_NumberVariables[variableName.ToLowerInvariant()].Number;
            }
        }

        /// <summary>
        /// Number is checked first, but Store keeps each name in one list only, so the order does
        /// not decide the result.
        /// </summary>
        public string GetVariableType(string variableName)
        {
            lock (this)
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
        }

        /// <summary>
        /// Unknown names are logged and throw, the same as GetNumber.
        /// </summary>
        public DataTypes.RobotState GetPosition(string variableName)
        {
            lock (this)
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
}
