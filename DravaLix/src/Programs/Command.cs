using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Commands as base classes and utility functions to create and ready then from xml
    /// </summary>
    public abstract class Command
    {
        /// <summary>
        /// logging
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// number of this command. needed for storing/loading
        /// </summary>
        public int cmdNr;
        public bool valid;

        /// <summary>
        /// Number of axes a position holds: a1 to a6 plus e1 to e3.
        /// </summary>
        public const int NRAxis = 9;

        /// <summary>
        /// The interpolator that loaded this command; set by the interpreter's loader.
        /// </summary>
        public Interpolator pIPO = null;

        /// <summary>
        /// When true, the stream writers append a Successor attribute listing all three successor
        /// indices.
        /// </summary>
        public bool flagDebugSuccessor = true;

        private string _description = "";

        /// <summary>
        /// type of this command
        /// </summary>
        public CommandType cmdType = CommandType.cmdTypeLogic;

        /// <summary>
        /// Number of joints. The arrays below hold 9 entries: axes a1 to a6 plus e1 to e3, as
        /// GetVariablePositionElement maps them.
        /// </summary>
        public int nrOfJoints = 6;

        /// <summary>
        /// predecessor and successors. if don't exist, -2
        /// </summary>
        public int _predecessor = -2;

        /// <summary>
        /// -2 marks an absent link. The writers follow a successor only when it is above 0.
        /// </summary>
        public Int32 Predecessor
        {
            get { return _predecessor; }
            set { _predecessor = value; }
        }

        public Int32 Successor
        {
            get { return _successor; }
            set { _successor = value; }
        }

        public Int32 Successor2
        {
            get { return _successor2; }
            set { _successor2 = value; }
        }

        public Int32 Successor3
        {
            get { return _successor3; }
            set { _successor3 = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public int _successor = -2;
        public int _successor2 = -2;
        public int _successor3 = -2;

        /// <summary>
        /// used for interpolation in circular moves
        /// </summary>
        public DataTypes.Vector3 sensorOffset = new DataTypes.Vector3();


        /// <summary>
        /// needed for Blending moves
        /// </summary>
        public double cartMaxVelocity = 100;   // max velocity of tool centre point  [mm/s]
        /// <summary>
        /// Must be set before the variable getters are called. They throw when it is null.
        /// </summary>
        public ProgramMemory Memory = null;

        public double[] jointMaxVelocities = new double[NRAxis]; // max velocity of joints  [mm/s]

        public float accelerationPercent = 50;    // acceleration in % of maximum acceleration
        public float smoothness = 50;             // only for ptp moves

        public double velPercent = 20;
        public double velMms = 10;
        public double velDegree = 90;

        public Command()
        {
        }
        public Command(string cmd)
        {
        }
        public Command(DataTypes.RobotState dp, double vel)
        {
        }

        /// <summary>
        /// Read an command from xml
        /// </summary>
        /// <param name="reader">currently opened xml reader</param>
        /// <exception cref="NotImplementedException"></exception>
        /// <returns></returns>
        public static Command FromXML(XmlTextReader reader)
        {
            // The current element name selects the command type. All commands are read
            // non-silently, and unknown elements throw NotImplementedException with the name.
            if (reader.Name == "Linear")
                return new CommandLinear(reader, false);
            else if (reader.Name == "Joint")
                return new CommandJoint(reader, false);
            else if (reader.Name == "Relative")
                return new CommandRelative(reader, false);
            else if (reader.Name == "ExMotion")
                return new CommandExternalMotion(reader, false);
            else if (reader.Name == "Loop")
                return new CommandLoop(reader, false);
            else if (reader.Name == "EndLoop")
                return new FakeCommandEndLoop(reader, false);
            else if (reader.Name == "Matrix")
                return new CommandMatrix(reader, false);
            else if (reader.Name == "MatrixEnd")
                return new FakeCommandMatrixEnd(reader, false);
            else if (reader.Name == "Output")
                return new CommandDIO(reader, false);
            else if (reader.Name == "Gripper")
                return new CommandGripper(reader, false);
            else if (reader.Name == "Wait")
                return new CommandWait(reader, false);
            else if (reader.Name == "Comment")
                return new CommandComment(reader, false);
            else if (reader.Name == "Camera")
                return new CommandCamera(reader, false);
            else if (reader.Name == "Pause")
                return new CommandPause(reader, false);
            else if (reader.Name == "Stop")
                return new CommandStop(reader, false);
            else if (reader.Name == "Sensor")
                return new CommandSensor(reader, false);
            else if (reader.Name == "Store")
                return new CommandStoreData(reader, false);
            else if (reader.Name == "MathOperator")
                return new CommandMathFunction(reader, false);
            else if (reader.Name == "Action")
                return new CommandAction(reader, false);
            else if (reader.Name == "Sub")
                return new CommandSub(reader, false);
            else if (reader.Name == "Plugin")
                return new CommandPlugin(reader, false);
            else if (reader.Name == "If")
                return new CommandIf(reader, false);
            else if (reader.Name == "Else")
                return new FakeCommandElse(reader, false);
            else if (reader.Name == "EndIf")
                return new FakeCommandEndIf(reader, false);
            else if (reader.Name == "Circular")
                return new CommandCircular(reader, false);
            else if (reader.Name == "Circ")
                return CommandCirc.FromXMLWithReferences(reader);
            else if (reader.Name == "SetVel")
                return new CommandSetVelocity(reader, false);
            else if (reader.Name == "MatrixDefinition")
                return new CommandMatrixDefinition(reader, false);
            else if (reader.Name == "MatrixQuery")
                return new CommandMatrixQuery(reader, false);
            else throw new NotImplementedException(reader.Name);
        }

        /// <summary>
        /// Write the command values to an open xml writer
        /// </summary>
        /// <param name="writer">xml writer</param>
        /// <returns></returns>
        public abstract bool WriteToXml(XmlTextWriter writer);


        /// <summary>
        /// The base writes nothing and counts 0. Subclasses return how many commands they wrote,
        /// following Successor.
        /// </summary>
        public virtual Int32 WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            return 0;
        }

        public abstract void ReadXML(XmlTextReader reader, bool silent);

        /// <summary>
        /// Throws if Memory was never set. Unknown names throw from ProgramMemory.
        /// </summary>
        public double GetVariableNumberValue(string nm)
        {
            if (Memory == null)
            {
                log.ErrorFormat("Memory: not initialized! Searching for {0}", nm);
                throw new Exception("Command: memory not initialized!");
            }
            return Memory.GetNumber(nm);
        }
        public DataTypes.RobotState GetVariablePosition(string nm)
        {
            if (Memory == null)
            {
                log.ErrorFormat("Memory: not initialized! Searching for {0}", nm);
                throw new Exception("Command: memory not initialized!");
            }
            return Memory.GetPosition(nm);
        }
        /// <summary>
        /// x, y and z come from the translation column of the pose matrix. a, b and c come from the
        /// orientation angles, a1 to a6 from axis indices 0 to 5, and e1 to e3 from indices 6 to 8.
        /// The match ignores case.
        /// </summary>
        public float GetVariablePositionElement(string nm, string elem)
        {
            if (Memory == null)
            {
                log.ErrorFormat("Memory: not initialized! Searching for {0}", nm);
                throw new Exception("Command: memory not initialized!");
            }
            DataTypes.RobotState variablePos = Memory.GetPosition(nm);
            float value = 0;
            if (elem.ToLowerInvariant() == "x")
                value = (float)variablePos.mat[0, 3];
            else if (elem.ToLowerInvariant() == "y")
                value = (float)variablePos.mat[1, 3];
            else if (elem.ToLowerInvariant() == "z")
                value = (float)variablePos.mat[2, 3];
            else if (elem.ToLowerInvariant() == "a")
                value = (float)variablePos.A;
            else if (elem.ToLowerInvariant() == "b")
                value = (float)variablePos.B;
            else if (elem.ToLowerInvariant() == "c")
                value = (float)variablePos.C;
            else if (elem.ToLowerInvariant() == "a1")
                value = (float)variablePos.axis[0];
            else if (elem.ToLowerInvariant() == "a2")
                value = (float)variablePos.axis[1];
            else if (elem.ToLowerInvariant() == "a3")
                value = (float)variablePos.axis[2];
            else if (elem.ToLowerInvariant() == "a4")
                value = (float)variablePos.axis[3];
            else if (elem.ToLowerInvariant() == "a5")
                value = (float)variablePos.axis[4];
            else if (elem.ToLowerInvariant() == "a6")
                value = (float)variablePos.axis[5];
            else if (elem.ToLowerInvariant() == "e1")
                value = (float)variablePos.axis[6];
            else if (elem.ToLowerInvariant() == "e2")
                value = (float)variablePos.axis[7];
            else if (elem.ToLowerInvariant() == "e3")
                value = (float)variablePos.axis[8];
            else
            {
                // An unrecognised element is logged and throws, so a misspelt element stops the
                // caller.
                string msg = "Memory: wrong element access: " + nm + "." + elem;
                log.ErrorFormat(msg);
                throw new Exception(msg);
            }
            return value;
        }

        public void StoreVariableInProgramMemory(MemoryPosition mp)
        {
            // There is no null check here, unlike the getters above.
            Memory.Store(mp);
        }

        /// <summary>
        /// Escapes a text for use inside an XML attribute written by string concatenation, so
        /// conditions such as "a &lt; 3" give valid XML.
        /// </summary>
        public static string EscapeXml(string text)
        {
            if (text == null) return "";
            return System.Security.SecurityElement.Escape(text);
        }

        /// <summary>
        /// Target position of a motion command, starting from the current position, together with
        /// its velocities, acceleration and smoothness. The base keeps the current position.
        /// </summary>
        public virtual void GetTargetPosition(DataTypes.RobotState currentPosition, ref DataTypes.RobotState targetPosition, ref float velMms, ref float velPercent, ref float acc, ref float smooth)
        {
            targetPosition = new DataTypes.RobotState(currentPosition);
            velMms = (float)this.velMms;
            velPercent = (float)this.velPercent;
            acc = accelerationPercent;
            smooth = smoothness;
        }

        /// <summary>
        /// Zeroes the axes this robot does not have: robot axes from nrOfJoints up to a6 and every
        /// external axis e1 to e3 the active robot lacks.
        /// </summary>
        public void EliminateNonexistentJoints(ref DataTypes.RobotState position)
        {
            Kinematic.RobotMaster robot = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            for (int j = 0; j < NRAxis; j++)
            {
                bool exists;
                if (robot != null)
                    exists = robot.HasJoint(j);
                else
                    exists = j < nrOfJoints;
                if (!exists) position.axis[j] = 0;
            }
        }

        public virtual void Init(ReplayMode mode)
        {
            // Do nothing
        }

        /// <summary>
        /// Set the this commands maximum joint velocities
        /// </summary>
        /// <param name="jmaxv">array of joint velocities</param>
        /// <param name="cartMax">cartesian maximum velocity</param>
        public void InitJointMaxVelocities(double[] jmaxv, double cartMax)
        {
            // A fresh 9-slot array is created each time. Slots past jmaxv's length stay 0, and an
            // input longer than 9 throws IndexOutOfRange.
            jointMaxVelocities = new double[NRAxis];
            var n = jmaxv.Length;
            for (int i = 0; i < n; i++)
            {
                jointMaxVelocities[i] = jmaxv[i];
            }
            cartMaxVelocity = cartMax;
        }

        /// <summary>
        /// Interpolate between current and target position
        /// </summary>
        /// <param name="dt">timespan</param>
        /// <param name="ovr">current override</param>
        /// <param name="cp">current position</param>
        /// <param name="mode">current replay mode</param>
        /// <returns></returns>
        public virtual Int32 Interpolate(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            // Returning the successor index moves execution on. InterpolateLogic returns -1
            // instead.
            return Successor;
        }

        public virtual Int32 InterpolateLogic(TimeSpan dt, double ovr, ref DataTypes.RobotState cp, ReplayMode mode)
        {
            // -1 tells the caller to stay on this command.
            return -1;
        }

        /// <summary>
        /// Make copy of this command
        /// </summary>
        /// <returns></returns>
        public virtual Command Clone()
        {
            // Returns the same instance, so callers get a shared object unless a subclass
            // overrides this.
            return this;
        }

        /// <summary>
        /// Get the distance between two points
        /// </summary>
        /// <param name="p1">first point</param>
        /// <param name="p2">second point</param>
        /// <returns>distance between the given points</returns>
        public double dist(Point p1, Point p2)
        {
            return Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));
        }
    }
}
