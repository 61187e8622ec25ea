/*
 * Holds the ordered commands of one program together with its file, program, robot, robot type,
 * gripper and parent fields. Every change to the list goes through the methods here, and each of
 * them raises CommandListChanged after the change when a handler is attached.
 */
using System.Collections.Generic;
using DataTypes;

namespace Programs
{
    // container for one Robot Program
    public class RobotProgram
    {
        // one program can have several commands
        private List<Command> m_Commands = new List<Command>();

        public string fileName;
        public string programName;
        public string programRobotName;
        public string programRobotType;
        public string programGripperType;
        public int parent;
        public int parentCmdNr;
        public event ChangedHandler CommandListChanged;

        public Command Command(int idx) { return m_Commands[idx]; }
        public int CountCommands { get { return m_Commands.Count; } }
        public void AddCommand(Command cmd)
        {
            m_Commands.Add(cmd);
            if (CommandListChanged != null) { CommandListChanged(); }
        }
        public void InsertCommand(int position, Command cmd)
        {
            m_Commands.Insert(position, cmd);
            if (CommandListChanged != null) { CommandListChanged(); }
        }
        public void RemoveCommand(int position)
        {
            // -1 removes the last command (Modbus "clear last command").
            m_Commands.RemoveAt(position < 0 ? m_Commands.Count + position : position);
            if (CommandListChanged != null) { CommandListChanged(); }
        }
        public void ClearCommands()
        {
            m_Commands.Clear();
            if (CommandListChanged != null) { CommandListChanged(); }
        }
        public List<Command> CommandList
        {
            // Returns a copy, so adding or removing through it neither changes this program nor
            // raises CommandListChanged; the Command objects themselves are the same instances.
            get { return new List<Command>(this.m_Commands); }
        }
    }
}
