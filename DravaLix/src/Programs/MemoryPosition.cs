using DataTypes;

namespace Programs
{
    /// <summary>
    /// Named memory cell holding either a robot position or a number; Type records which one was
    /// set last. A class, so lookups can answer null for a missing variable and a cell can be
    /// changed and stored again.
    /// </summary>
    public class MemoryPosition
    {
        /// <summary>
        /// kind of value a new cell is created for
        /// </summary>
        public enum MemoryType
        {
            Number,
            Position
        }

        private string m_Name;
        private string m_Type;      // position, number

        private RobotState m_Pos;
        private double m_Number;

        public RobotState Pos
        {
            get { return m_Pos; }
            // Setting Pos or Number switches Type but leaves the other value in place.
            set
            {
                m_Pos = value;
                m_Type = "position";
            }
        }
        public double Number
        {
            get { return m_Number; }
            set
            {
                m_Number = value;
                m_Type = "number";
            }
        }
        public string Name
        {
            get { return m_Name; }
        }
        public string Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// The number as exchanged with remote partners (Modbus, vision, remote controller); for a
        /// cell of this memory it is the number itself.
        /// </summary>
        public double RemoteNumber
        {
            get { return Number; }
            set { Number = value; }
        }

        /// <summary>
        /// The position as exchanged with remote partners; for a cell of this memory it is the
        /// position itself.
        /// </summary>
        public RobotState RemotePos
        {
            get { return Pos; }
            set { Pos = value; }
        }

        /// <summary>
        /// empty cell of the given kind: number 0 or a default position
        /// </summary>
        public MemoryPosition(string name, MemoryType type)
        {
            m_Name = name.ToLowerInvariant();
            m_Number = 0.0;
            m_Pos = new RobotState();
            m_Type = (type == MemoryType.Number) ? "number" : "position";
        }
        public MemoryPosition(MemoryPosition other)
        {
            m_Name = other.m_Name;
            m_Type = other.m_Type;
            m_Number = other.m_Number;
            // The position is copied through RobotState's copy constructor rather than shared with
            // the source.
            m_Pos = new RobotState(other.m_Pos);
        }
        public MemoryPosition(string name, double number)
        {
            // Names are stored lower-case, so lookups by name are case-insensitive only if the
            // caller lower-cases too; a null name throws here.
            m_Name = name.ToLowerInvariant();
            m_Number = number;
            m_Pos = new RobotState();
            m_Type = "number";
        }
        public MemoryPosition(string name, RobotState pos)
        {
            m_Name = name.ToLowerInvariant();
            m_Number = 0.0;
            m_Pos = new RobotState(pos);
            m_Type = "position";
        }
    }
}
