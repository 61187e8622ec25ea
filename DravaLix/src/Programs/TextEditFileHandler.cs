using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Xml;
using DataTypes;

namespace Programs {
    class TextEditFileHandler {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string filename { get; set; }
        public string filenameShort { get; set; }
        public int programNumber = 0;
        public DataGridView dataGridView;
        /// <summary>
        /// Holds the undo snapshots; SaveMemento replaces its current memento on every load.
        /// </summary>
        public CaretakerTE ctaker = new CaretakerTE();
        public bool flag9Axis = true;
        /// <summary>
        /// Set false after a load or a successful write; it is not set true anywhere in this class.
        /// </summary>
        public bool flagProgamChanged = false;

        // for text editor status
        private string syntaxHelpText = " ";
        public List<string> referencedFiles = new List<string>();
        private bool flagErrorFound = false;
        public bool flagProgamCorrect = false;
        public string toolStripTextBox = "";

        public TextEditFileHandler() {
            // "n/a" is the placeholder name. FileRead skips file access for it, and FileWrite
            // replaces it with a default path.
            filename = "n/a";
            filenameShort = filename;
        }
        /// <summary>
        /// Binds a one-row list so the grid has a blank line ready for input before any file is
        /// loaded.
        /// </summary>
        public void Init(DataGridView dgv) {
            dataGridView = dgv;
            List<txtCmd> dgvList = new List<txtCmd>();
            Programs.txtCmd cmd = new Programs.txtCmd();
            cmd.Nr = 0;
            dgvList.Add(cmd);
            dataGridView.DataSource = dgvList;
        }
        /// <summary>
        /// This fills the coordinate cells of the row as "label value" pairs: the label, one space,
        /// then the number. The serializers take Split(' ')[1] as the value, so neither part may
        /// contain a space. It always returns an empty string. Kinds other than "Linear" or "Joint"
        /// leave the row untouched.
        /// </summary>
        public string StringFromTarget( string kind, RobotState target, ref Programs.txtCmd cd) {
            string str = "";
            if(kind == "Linear") {                
                // Translation comes from the fourth column of the pose matrix. Example: mat[0,3] =
                // -340.04 gives "X -340", because "0.#" rounds to one decimal and drops a trailing
                // zero.
                cd.X = "X " + target.mat[0, 3].ToString("0.#");
                cd.Y = "Y " + target.mat[1, 3].ToString("0.#");
                cd.Z = "Z " + target.mat[2, 3].ToString("0.#");
                cd.A = "A " + target.A.ToString("0.##");
                cd.B = "B " + target.B.ToString("0.##");
                cd.C = "C " + target.C.ToString("0.##");
                // Both kinds fill E1 to E3 from axis[6..8], so target.axis must hold at least nine
                // entries.
                cd.E1 = "E1 " + target.axis[6].ToString("0.##");
                cd.E2 = "E2 " + target.axis[7].ToString("0.##");
                cd.E3 = "E3 " + target.axis[8].ToString("0.##");

                // These defaults are overwritten by the file values when the row is built during
                // load. They remain only for a caller that uses this method on its own.
                cd.vel = "200.0 mm/s";
                cd.acc = "40 %";
                cd.smooth = "50 %";
            }
            else if(kind == "Joint") {
                // In joint kind the X to C cells carry axes A1 to A6, which is why the Joint
                // serializer maps X to a1 and C to a6.
                cd.X = "A1 " + target.axis[0].ToString("0.##");
                cd.Y = "A2 " + target.axis[1].ToString("0.##");
                cd.Z = "A3 " + target.axis[2].ToString("0.##");
                cd.A = "A4 " + target.axis[3].ToString("0.##");
                cd.B = "A5 " + target.axis[4].ToString("0.##");
                cd.C = "A6 " + target.axis[5].ToString("0.##");
                cd.E1 = "E1 " + target.axis[6].ToString("0.##");
                cd.E2 = "E2 " + target.axis[7].ToString("0.##");
                cd.E3 = "E3 " + target.axis[8].ToString("0.##");

                cd.vel = "40 %";
                cd.acc = "40 %";
                cd.smooth = "50 %";
            }
            return str;
        }
        /// <summary>
        /// This expects "Pos: x y z &lt;skipped&gt; a b c", with single spaces: word 4 is never
        /// read. Parsing is culture-dependent, and any parse or index failure is swallowed, which
        /// can leave xyz partly updated.
        /// </summary>
        public void TargetFromString(string str, ref DataTypes.Vector3 xyz, ref DataTypes.Vector3 abc ) {
            try {
                string[] words = str.Split(' ');
                if(words[0] == "Pos:") {
                    xyz.x = float.Parse(words[1]);
                    xyz.y = float.Parse(words[2]);
                    xyz.z = float.Parse(words[3]);

                    abc.x = float.Parse(words[5]);
                    abc.y = float.Parse(words[6]);
                    abc.z = float.Parse(words[7]);
                }
            }
            catch(Exception) {
                // do nothing
            }
        }
        /// <summary>
        /// The three serializers are tried in this order. Only the struct one throws for an unknown
        /// command, so it must stay last or known commands would be rejected before being matched.
        /// </summary>
        private string GetXMLString(Programs.txtCmd cmd) {
            string str;
            str = GetXMLStringMotion(cmd);
            if(str.Length > 0) return str;
            str = GetXMLStringVariable(cmd);
            if(str.Length > 0) return str;
            str = GetXMLStringStruct(cmd);
            if(str.Length > 0) return str;
            return "";
        }
        private string GetXMLStringVariable(Programs.txtCmd cmd) {
            string str = "";
            // The trimmed name is written back into the row, which strips the display indentation
            // from the grid data as a side effect of saving.
            cmd.Cmd = cmd.Cmd.TrimStart(' ');
            // Output
            if(cmd.Cmd == "DigitalOut") {
                str = "<Output ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Channel=\"" + cmd.X + "\" ";
                str += "State=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Gripper
            else if(cmd.Cmd == "Gripper") {
                str = "<Gripper ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                // The position is the word after "Pos ". A cell without a space throws
                // IndexOutOfRange, and that is reported as a parse error for the row.
                str += "Position=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Wait
            else if(cmd.Cmd == "Wait") {
                str = "<Wait ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += " Type=\"Time\" ";
                // Unlike Gripper, Wait takes the first word, because the unit comes after the
                // number, as in "2.5 s".
                str += "Seconds=\"" + cmd.X.Split(' ')[0] + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Wait
            else if(cmd.Cmd == "WaitConditional") {
                str = "<Wait ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += " Type=\"Conditional\" ";
                // Conditions may contain comparison operators, so they are escaped here, as are
                // Descr and Comment.
                str += "Condition=\"" + ReplaceXMLEscapeChar(cmd.X)  + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Comment
            else if(cmd.Cmd == "Comment") {
                str = "<Comment ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Comment=\"" + ReplaceXMLEscapeChar(cmd.X) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // defPosVariable
            else if(cmd.Cmd == "DefPosVariable") {
                str = "<Store ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Type=\"position\" ";
                str += "Name=\"" + cmd.X + "\" ";
                str += "Value=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // defNumberVariable
            else if(cmd.Cmd == "DefNumberVariable") {
                str = "<Store ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Type=\"number\" ";
                str += "Name=\"" + cmd.X + "\" ";
                str += "Value=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // VariableAdd
            else if(cmd.Cmd == "VariableAdd") {
                str = "<MathOperator ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Function=\"Add\" ";
                str += "FirstOperand=\"" + cmd.X + "\" ";
                str += "SecondOperand=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // VariableSubtract
            else if(cmd.Cmd == "VariableSubtract") {
                str = "<MathOperator ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Function=\"Subtract\" ";
                str += "FirstOperand=\"" + cmd.X + "\" ";
                str += "SecondOperand=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // VariableSet
            else if(cmd.Cmd == "VariableSet") {
                str = "<MathOperator ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Function=\"Set\" ";
                str += "FirstOperand=\"" + cmd.X + "\" ";
                str += "SecondOperand=\"" + cmd.Y + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            return str;
        }
        private string GetXMLStringMotion(Programs.txtCmd cmd) {
            string str = "";
            cmd.Cmd = cmd.Cmd.TrimStart(' ');
            // LinearMotion
            if(cmd.Cmd == "Linear") {
                str = "<Linear ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                // Each coordinate takes the second word and each speed field the first word. This
                // mirrors the "X value" and "value unit" layouts that StringFromTarget and
                // FileRead produce.
                str += "x=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "y=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "z=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "a=\"" + cmd.A.Split(' ')[1] + "\" ";
                str += "b=\"" + cmd.B.Split(' ')[1] + "\" ";
                str += "c=\"" + cmd.C.Split(' ')[1] + "\" ";
                str += "e1=\"" + cmd.E1.Split(' ')[1] + "\" ";
                str += "e2=\"" + cmd.E2.Split(' ')[1] + "\" ";
                str += "e3=\"" + cmd.E3.Split(' ')[1] + "\" ";
                // The Linear element always writes vel in mm/s, while the Joint element uses the
                // velPercent attribute. The vel cell must match the unit its command kind was
                // loaded with.
                str += "vel=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // LinearMotion
            else if(cmd.Cmd == "LinearByVariable") {
                str = "<Linear ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Source=\"Variable\" ";
                str += "VariableName=\"" + cmd.X + "\" ";
                str += "vel=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // JointMotionVariable
            else if(cmd.Cmd == "JointByVariable") {
                str = "<Joint ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Source=\"Variable\" ";
                str += "VariableName=\"" + cmd.X + "\" ";
                str += "velPercent=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // JointMotion
            else if(cmd.Cmd == "Joint") {
                str = "<Joint ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "a1=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "a2=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "a3=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "a4=\"" + cmd.A.Split(' ')[1] + "\" ";
                str += "a5=\"" + cmd.B.Split(' ')[1] + "\" ";
                str += "a6=\"" + cmd.C.Split(' ')[1] + "\" ";
                str += "e1=\"" + cmd.E1.Split(' ')[1] + "\" ";
                str += "e2=\"" + cmd.E2.Split(' ')[1] + "\" ";
                str += "e3=\"" + cmd.E3.Split(' ')[1] + "\" ";
                str += "velPercent=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // COS Base
            else if(cmd.Cmd == "RelativeBase") {
                str = "<Relative ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "MoType=\"CartBase\" ";
                str += "x=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "y=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "z=\"" + cmd.Z.Split(' ')[1] + "\" ";
                // Relative Cartesian moves always write zero rotation; any values the user puts in
                // the A to C cells are ignored.
                str += "a=\"" + "0.0" + "\" ";
                str += "b=\"" + "0.0" + "\" ";
                str += "c=\"" + "0.0" + "\" ";
                str += "vel=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // COS Tool
            else if(cmd.Cmd == "RelativeTool") {
                str = "<Relative ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "MoType=\"CartTool\" ";
                str += "x=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "y=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "z=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "a=\"" + "0.0" + "\" ";
                str += "b=\"" + "0.0" + "\" ";
                str += "c=\"" + "0.0" + "\" ";
                str += "vel=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // COS Joint
            else if(cmd.Cmd == "RelativeJoint") {
                str = "<Relative ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "MoType=\"Joint\" ";
                str += "a1=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "a2=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "a3=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "a4=\"" + cmd.A.Split(' ')[1] + "\" ";
                str += "a5=\"" + cmd.B.Split(' ')[1] + "\" ";
                str += "a6=\"" + cmd.C.Split(' ')[1] + "\" ";
                str += "e1=\"" + cmd.E1.Split(' ')[1] + "\" ";
                str += "e2=\"" + cmd.E2.Split(' ')[1] + "\" ";
                str += "e3=\"" + cmd.E3.Split(' ')[1] + "\" ";
                str += "velPercent=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "acc=\"" + cmd.acc.Split(' ')[0] + "\" ";
                str += "smooth=\"" + cmd.smooth.Split(' ')[0] + "\" ";
                str += "AbortCondition=\"" + ReplaceXMLEscapeChar(cmd.condition) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Matrix
            else if(cmd.Cmd == "Matrix") {
                str = "<Matrix ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "CntX=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "CntY=\"" + cmd.Y.Split(' ')[1] + "\" ";
                // the variable names the Matrix command needs to be read again
                str += "VarPointA=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "VarPointB=\"" + cmd.A.Split(' ')[1] + "\" ";
                str += "VarPointC=\"" + cmd.B.Split(' ')[1] + "\" ";
                str += "VarTargetPos=\"" + cmd.C.Split(' ')[1] + "\" ";
                str += "VarCntX=\"" + cmd.E1.Split(' ')[1] + "\" ";
                str += "VarCntY=\"" + cmd.E2.Split(' ')[1] + "\" ";
                str += "Vel=\"" + cmd.vel.Split(' ')[0] + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // MatrixEnd
            else if(cmd.Cmd == "MatrixEnd") {
                // MatrixEnd and the other closing tags carry no Nr or Descr, which matches
                // FileRead, where they are built without reading attributes.
                str = "<MatrixEnd />";
            }
            return str;
        }
        private string GetXMLStringStruct(Programs.txtCmd cmd) {
            string str = "";
            cmd.Cmd = cmd.Cmd.TrimStart(' ');
            // Loop
            if(cmd.Cmd == "LoopCounting") {
                str = "<Loop ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Mode=\"Count\" ";
                int count = 0;
                string str2 = cmd.X.TrimStart(' ');
                string[] words = str2.Split(' ');
                // The repeat count is the second word of "Times: n" after trimming. A non-integer
                // throws FormatException, which is reported for this row.
                count = int.Parse(words[1]);
                str += "Times=\"" + count.ToString() + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Loop conditional
            else if(cmd.Cmd == "LoopConditional") {
                str = "<Loop ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Mode=\"DIn\" ";
                string expr = cmd.X;
                expr = expr.TrimStart(' ');
                str += "Condition=\"" + ReplaceXMLEscapeChar(expr) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // EndLoop
            else if(cmd.Cmd == "LoopEnd") {
                str = "<EndLoop />";
            }
            // Action
            else if(cmd.Cmd == "Action") {
                str = "<Action ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Function=\"" + cmd.X + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Command External
            else if(cmd.Cmd == "ExMotion") {
                str = "<ExMotion ";
                str += "Nr=\"" + cmd.Nr.ToString()+"\" ";
                str += "IP=\"" + cmd.X.Split(' ')[1] + "\" ";
                str += "Port=\"" + cmd.Y.Split(' ')[1] + "\" ";
                str += "Scale=\"" + cmd.Z.Split(' ')[1] + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Sensor
            else if(cmd.Cmd == "Sensor") {
                str = "<Sensor ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "State=\"" + cmd.X + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Sub
            else if(cmd.Cmd == "Sub") {
                str = "<Sub ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "File=\"" + cmd.X + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Plugin
            else if(cmd.Cmd == "PluginTargetPos") {
                str = "<Plugin ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Type=\"targetpos\" ";
                str += "PluginName=\"" + cmd.X + "\" ";
                str += "VarTargetPos=\"" + cmd.Y + "\" ";
                str += "VarModelClass=\"" + cmd.Z + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Plugin
            else if(cmd.Cmd == "PluginDataExchange") {
                str = "<Plugin ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Type=\"dataexchange\" ";
                str += "PluginName=\"" + cmd.X + "\" ";
                str += "VarNrOut=\"" + cmd.Y + "\" ";
                str += "VarPosOut1=\"" + cmd.Z + "\" ";
                str += "VarPosOut2=\"" + cmd.A + "\" ";
                str += "VarNrIn=\"" + cmd.B + "\" ";
                str += "VarPosIn1=\"" + cmd.C + "\" ";
                str += "VarPosIn2=\"" + cmd.E1 + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // If
            else if(cmd.Cmd == "If") {
                string expr = cmd.X;
                expr = expr.TrimStart(' ');
                str = "<If ";
                str += "Nr=\"" + cmd.Nr.ToString() + "\" ";
                str += "Condition=\"" + ReplaceXMLEscapeChar(expr) + "\" ";
                str += "Descr=\"" + ReplaceXMLEscapeChar(cmd.Description) + "\"";
                str += " />";
            }
            // Else
            else if(cmd.Cmd == "Else") {
                str = "<Else />";
            }
            // EndIf
            else if(cmd.Cmd == "EndIf") {
                str = "<EndIf />";
            }
            else {
                // Every command name that the motion and variable serializers do not match ends
                // here, including an empty Cmd, so this throw aborts the save with the row's name.
                throw new Exception("Unknown command: " + cmd.Cmd);
            }


            return str;
        }
        public void FileRead( int progNr, string fn) {
            programNumber = progNr;
            int maxCommandCount = 2500;
            int cmdIndex = 0;

            // check filename
            filename = fn;
            toolStripTextBox = "File loaded: " + fn;
            referencedFiles = new List<string>();
            // The short name is whatever follows the last backslash. A path with no backslash is
            // returned unchanged as its own short name.
            string[] words = fn.Split('\\');
            filenameShort = words[words.Length-1];
            List<Programs.txtCmd> dgvList = new List<Programs.txtCmd>();

            // check import
            if(fn == "n/a") {
                // With the "n/a" placeholder the grid is left as it is and no file is opened. Only
                // the syntax state and the changed flag are reset, and no snapshot is taken.
                CheckSyntaxComplete();
                flagProgamChanged = false;
                return;
            }
            XmlTextReader reader = null;
            try {
                reader = new XmlTextReader(filename);
                // Setting XmlResolver to null stops the reader from resolving external entities or
                // DTDs referenced by the program file.
                reader.XmlResolver = null;

                // MoveToContent skips the XML declaration and comments. The Read loop then visits
                // every element at any nesting level; element names that are not listed below,
                // such as Program and Header, are ignored.
                reader.MoveToContent();
                int depth = 0;
                while(reader.Read()) {
                    // The limit is checked before each node is read, and only counted commands
                    // raise cmdIndex. Reading therefore stops once more than 2500 indexed commands
                    // exist; closing elements do not count toward it.
                    if(cmdIndex > maxCommandCount)
                        throw new Exception("error: more than 2500 command lines not supported");
                    if(reader.NodeType == XmlNodeType.Element) {
                        Programs.txtCmd cmd = new Programs.txtCmd();
                        // Motions
                        if(reader.Name == "Linear") {
                            // read data
                            Programs.CommandLinear lm = new Programs.CommandLinear( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            if(lm.coordSource == "Variable") {
                                cmd.Cmd = "LinearByVariable";
                                cmd.X = lm.varName;
                            }
                            else {
                                cmd.Cmd = "Linear";
                                StringFromTarget("Linear", lm.targetPos, ref cmd);
                            }

                            // actual values
                            cmd.vel = lm.velMms.ToString() + " mm/s";
                            cmd.acc = lm.accelerationPercent.ToString() + " %";
                            cmd.smooth = lm.smoothness.ToString() + " %";
                            cmd.condition = lm.abortCondition;
                            cmd.Description = lm.Description;
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        else if(reader.Name == "Joint") {
                            // read data
                            Programs.CommandJoint lm = new Programs.CommandJoint( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            if(lm.coordSource == "Variable") {
                                cmd.Cmd = "JointByVariable";
                                cmd.X = lm.varName;
                            }
                            else {
                                cmd.Cmd = "Joint";
                                StringFromTarget("Joint", lm.targetPos, ref cmd);
                            }

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.condition = lm.abortCondition;
                            cmd.vel = lm.velPercent.ToString() + " %";
                            cmd.acc = lm.accelerationPercent.ToString() + " %";
                            cmd.smooth = lm.smoothness.ToString() + " %";
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        else if(reader.Name == "Relative") {
                            // read data
                            Programs.CommandRelative lm = new Programs.CommandRelative( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            if(lm.moType == CommandRelative.RelMoType.CartBase) {
                                cmd.Cmd = "RelativeBase";
                                StringFromTarget("Linear", lm.deltaPos, ref cmd);
                                cmd.vel = lm.velMms.ToString() + " mm/s";
                            }
                            else if(lm.moType == CommandRelative.RelMoType.CartTool) {
                                cmd.Cmd = "RelativeTool";
                                StringFromTarget("Linear", lm.deltaPos, ref cmd);
                                cmd.vel = lm.velMms.ToString() + " mm/s";
                            }
                            else if(lm.moType == CommandRelative.RelMoType.Joint) {
                                cmd.Cmd = "RelativeJoint";
                                StringFromTarget("Joint", lm.deltaPos, ref cmd);
                                cmd.vel = lm.velPercent.ToString() + " %";
                            }

                            // actual values
                            cmd.acc = lm.accelerationPercent.ToString() + " %";
                            cmd.smooth = lm.smoothness.ToString() + " %";
                            cmd.condition = lm.abortCondition;
                            cmd.Description = lm.Description;
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // External Command
                        else if(reader.Name == "ExMotion") {
                            // read data
                            Programs.CommandExternalMotion lm = new Programs.CommandExternalMotion( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "ExMotion";
                            cmd.X = "IP " + lm.serverAdr;
                            cmd.Y = "Port " + lm.port.ToString();
                            cmd.Z = "Scale " + lm.scale.ToString();

                            // actual values
                            cmd.Description = lm.Description;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Loop
                        else if(reader.Name == "Loop") {
                            // read data
                            Programs.CommandLoop lm = new Programs.CommandLoop( reader, false );

                            cmd =new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            // opMode 0 means counting mode, stored as "Times: n". The counting
                            // serializer later reads the number back as the second space-separated
                            // word, so that prefix must stay a single word followed by one space.
                            if(lm.opMode == 0) {
                                cmd.Cmd = "LoopCounting";
                                cmd.X = "Times: " + lm.loopCnt.ToString();
                            }
                            else {
                                cmd.Cmd = "LoopConditional";
                                // The loop's X cell starts out null for a new row, so += amounts
                                // to plain assignment of the expression here.
                                cmd.X += lm.expression;
                            }

                            // actual values
                            cmd.Description = lm.Description;


                            // A Loop row takes the current depth and then raises it for the
                            // following rows. The matching EndLoop lowers the depth again before
                            // it is stored, so opener and closer end up at the same indentation.
                            cmd.depth = depth++;
                            dgvList.Add(cmd);
                        }
                        // End Loop
                        else if(reader.Name == "EndLoop") {
                            cmd = new Programs.txtCmd();
                            // Closing rows (EndLoop, MatrixEnd, Else, EndIf) reuse the current
                            // cmdIndex without incrementing it, so they share their Nr with the
                            // next counted command. Nr is only a display and attribute value and
                            // is not used as a key here.
                            cmd.Nr = cmdIndex;
                            cmd.Cmd = "LoopEnd";
                            depth--;
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Matrix
                        else if(reader.Name == "Matrix") {
                            // read motion data
                            Programs.CommandMatrix lm = new Programs.CommandMatrix( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Matrix";
                            cmd.X = "RowsX " + lm.cntX.ToString();
                            cmd.Y = "ColsY " + lm.cntY.ToString();
                            cmd.Z = "PointA " + lm.varPointA;
                            cmd.A = "PointB " + lm.varPointB;
                            cmd.B = "PointC " + lm.varPointC;
                            cmd.C = "Target " + lm.varTargetPos;
                            cmd.E1 = "CntX " + lm.varCntX;
                            cmd.E2 = "CntY " + lm.varCntY;
                            cmd.vel = lm.velmms.ToString()+" mm/s";

                            // actual values
                            cmd.Description = lm.Description;

                            cmd.depth = depth;
                            depth++;
                            dgvList.Add( cmd );
                        }               
                        // Matrix End
                        else if(reader.Name == "MatrixEnd") {
                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex;
                            cmd.Cmd = "MatrixEnd";
                            depth--;
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command Output
                        else if(reader.Name == "Output") {
                            // read data
                            Programs.CommandDIO lm = new Programs.CommandDIO( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "DigitalOut";
                            if(lm.local) {
                                // Channel numbers are stored 0-based but shown 1-based. Example:
                                // channel 0 with local set displays as "DOut1".
                                cmd.X = "DOut" + (lm.channel + 1 ).ToString();
                            }
                            else {
                                cmd.X = "GSig" + (lm.channel + 1 ).ToString();
                            }
                            cmd.Y = lm.state.ToString();

                            // actual values
                            cmd.Description = lm.Description;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command gripper
                        else if(reader.Name == "Gripper") {
                            // read data
                            Programs.CommandGripper lm = new Programs.CommandGripper( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Gripper";
                            cmd.X = "Pos " + lm.targetPos.ToString();

                            // actual values
                            cmd.Description = lm.Description;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command wait
                        else if(reader.Name == "Wait") {
                            // read data
                            Programs.CommandWait lm = new Programs.CommandWait( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            if(lm.type == 0) {
                                cmd.Cmd = "Wait";
                                // waitTime is in milliseconds and is shown in seconds with at most
                                // one decimal. Example: 2500 gives "2.5 s". On save only the
                                // number before the space is written back as Seconds.
                                cmd.X = ( lm.waitTime / 1000.0 ).ToString("0.#") + " s";
                            }
                            else {
                                cmd.Cmd = "WaitConditional";
                                cmd.X = lm.expression;
                            }

                            // actual values
                            cmd.Description = lm.Description;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // command Comment
                        else if(reader.Name == "Comment") {
                            // read data
                            Programs.CommandComment lm = new Programs.CommandComment( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Comment";

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.X = lm.comment;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command Sensor
                        else if(reader.Name == "Sensor") {
                            // read data
                            Programs.CommandSensor lm = new Programs.CommandSensor( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Sensor";

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.X = lm.state.ToString();

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command Store data
                        else if(reader.Name == "Store") {
                            // read data
                            Programs.CommandStoreData lm = new Programs.CommandStoreData( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            // A varType other than "number" or "position" leaves Cmd null. Such a
                            // row is padded or defaulted to "" later and cannot be serialized on
                            // save.
                            if(lm.varType == "number") {
                                cmd.Cmd = "DefNumberVariable";
                            }
                            else if(lm.varType == "position") {
                                cmd.Cmd = "DefPosVariable";
                            }

                            cmd.X = lm.varName;
                            cmd.Y = lm.GetStringInitialValue();

                            // actual values
                            cmd.depth = depth;
                            cmd.Description = lm.Description;
                            dgvList.Add(cmd);
                        }
                        // Command Math function
                        else if(reader.Name == "MathOperator") {
                            // read data
                            Programs.CommandMathFunction lm = new Programs.CommandMathFunction( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;

                            // The function names are compared in lower case here, but the writer
                            // emits "Add", "Subtract" and "Set". A mismatch in case leaves Cmd
                            // unset.
                            if(lm.function == "add") cmd.Cmd = "VariableAdd";
                            else if(lm.function == "subtract") cmd.Cmd = "VariableSubtract";
                            else if(lm.function == "set") cmd.Cmd = "VariableSet";

                            cmd.Description = lm.Description;

                            cmd.X = lm.firstOperandString;
                            cmd.Y = lm.secondOperandString;

                            // actual values
                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // command Action
                        else if(reader.Name == "Action") {
                            // read data
                            Programs.CommandAction lm = new Programs.CommandAction( reader, false );

                        cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Action";

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.X = lm.function;

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command subroutine
                        else if(reader.Name == "Sub") {
                            // read data
                            Programs.CommandSub lm = new Programs.CommandSub( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "Sub";

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.X = lm.fileName;
                            // Each Sub file is collected for the caller in order of appearance,
                            // with duplicates kept. The list is reset at the start of every read.
                            referencedFiles.Add(lm.fileName);

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // Command plugin
                        else if(reader.Name == "Plugin") {
                            // read data
                            Programs.CommandPlugin lm = new Programs.CommandPlugin( reader, false );

                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            if(lm.pluginType == "targetpos") {
                                cmd.Cmd = "PluginTargetPos";

                                // actual values
                                cmd.Description = lm.Description;
                                cmd.X = lm.pluginName;
                                cmd.Y = lm.variablePosName;
                                cmd.Z = lm.variableModelClassName;
                            }
                            else if(lm.pluginType == "dataexchange") {
                                cmd.Cmd = "PluginDataExchange";

                                // actual values
                                cmd.Description = lm.Description;
                                cmd.X = lm.pluginName;
                                cmd.Y = lm.varNrOut;
                                cmd.Z = lm.varPosOut1;
                                cmd.A = lm.varPosOut2;
                                cmd.B = lm.varNrIn;
                                cmd.C = lm.varPosIn1;
                                cmd.E1 = lm.varPosIn2;
                            }
                            else log.ErrorFormat( "ERROR - Plugin type not known: {0}", lm.pluginType );

                            cmd.depth = depth;
                            dgvList.Add(cmd);
                        }
                        // command if
                        else if(reader.Name == "If") {
                            // read data
                            Programs.CommandIf lm = new Programs.CommandIf( reader, false );
                            
                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex++;
                            cmd.Cmd = "If";

                            // actual values
                            cmd.Description = lm.Description;
                            cmd.X = lm.expression;

                            cmd.depth = depth++;
                            dgvList.Add(cmd);
                        }
                        // Command else
                        else if(reader.Name == "Else") {
                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex;
                            cmd.Cmd = "Else";
                            // Else is shown one level out, at the If row's depth, and the depth is
                            // then restored so the else-branch body is indented like the
                            // then-branch. Example: an If at depth 0 gives a body at 1, Else at 0,
                            // else-body at 1, EndIf at 0.
                            cmd.depth = depth = depth-1;

                            depth++;
                            dgvList.Add(cmd);
                        }
                        // Command end if
                        else if(reader.Name == "EndIf") {
                            cmd = new Programs.txtCmd();
                            cmd.Nr = cmdIndex;
                            cmd.Cmd = "EndIf";
                            // EndIf closes the If block by dropping the depth permanently, unlike
                            // Else. If an EndIf comes without an If, the depth can go negative,
                            // and those rows fall into the last padding branch.
                            cmd.depth = depth = depth - 1;
                            
                            dgvList.Add(cmd);
                        }
                    }
                }
            }
            catch(Exception e) {
                string str = "Program Error";
                string str1 = "Error in reading program: ";
                str1 += Environment.NewLine;
                str1 += e.Message;
                MessageBox.Show(str1, str);
            }
            finally {
                if(reader != null)
                    reader.Close();
            }

            // add spaces in Cmd for better visibility. 
            // THIS IS IMPORTANT. To avoid needing to parse those strings later on
            // they are NOT displayed!!!
            for(int i=0;i<dgvList.Count();i++) {
                if( dgvList[i].depth == 0 ) {
                    dgvList[i].Cmd = dgvList[i].Cmd != null ? dgvList[i].Cmd : "";
                    continue;
                }
                else if(dgvList[i].depth == 1) dgvList[i].Cmd = "   " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 2) dgvList[i].Cmd = "      " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 3) dgvList[i].Cmd = "         " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 4) dgvList[i].Cmd = "            " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 5) dgvList[i].Cmd = "               " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 6) dgvList[i].Cmd = "                  " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 7) dgvList[i].Cmd = "                     " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 8) dgvList[i].Cmd = "                        " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 9) dgvList[i].Cmd = "                           " + dgvList[i].Cmd;
                else if(dgvList[i].depth == 10) dgvList[i].Cmd = "                              " + dgvList[i].Cmd;
                else dgvList[i].Cmd = "                                 " + dgvList[i].Cmd;
            }

            // add followup line
            Programs.txtCmd last = new Programs.txtCmd();
            last.Nr = dgvList.Count;
            dgvList.Add(last);

            // Replacing DataSource with a new list drops any edits bound to the previous list.
            // SaveMemento below snapshots this list, so the load itself becomes the first undo
            // state.
            dataGridView.DataSource = dgvList;	// set new list as source

            SaveMemento();
            CheckSyntaxComplete();
            // The flag is cleared last because setting the DataSource and the syntax check both
            // run before it, and the freshly loaded program must count as unchanged.
            flagProgamChanged = false;
        }
        public void FileWrite() {
            FileWrite(filename);
        }
        public void FileWrite(string filename) {
            StreamWriter ostrm = null;

            // check if default file name is set
            if(filename.Length == 0 || filename == "n/a") {
                // The relative default path depends on the working directory. The fallback is also
                // written back into the handler, so later saves go to the same file.
                filename = "..\\..\\Data\\Programs\\autoGen.xml";
                this.filename = filename;
                filenameShort = "autoGen.xml";
            }

            // generate tmp filename
            string str = filename + ".tmp";

            // check and open tmp file
            try {
                ostrm = new StreamWriter(str);
            }
            catch(Exception e) {
                // ostrm is still null whenever the constructor throws, so this branch only matters
                // if the code inside the try grows.
                if(ostrm != null) {
                    ostrm.Flush();
                    ostrm.Close();
                }
                string errorStr = "Cannot open tmp file to save program!";
                MessageBox.Show(errorStr);
                log.ErrorFormat("TextEdit: in writeProgram: {0}: {1}", errorStr, e.Message );
                return;
            }


            // try to write tmp file
            // do some operations that might throw an exeption and we might want to catch here
            try {
                // set Header Attributes
                string rname = "na", rtype = "na", mono = "na", gtype = "na";
                // Header values default to "na" when the blackboard getters leave them unchanged.
                // Note that the RobotType attribute is written from mono, not rtype.
                string version = "DravaLix " + DataTypes.Blackboard.instance.mainProgramVersion.ToString();

                DataTypes.Blackboard.instance.GetNameAndType(0, ref rname, ref rtype, ref mono);
                DataTypes.Blackboard.instance.GetGripperType(0, ref gtype);

                // write file as xml
                string dataStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                ostrm.WriteLine(dataStr);
                dataStr = "<!-- values in mm and degree -->";
                ostrm.WriteLine(dataStr);
                dataStr = "<Program>";
                ostrm.WriteLine(dataStr);
                dataStr = "\t<Header  RobotName=\"" + rname + "\" RobotType=\"" + mono + "\" GripperType=\"" + gtype + "\" Software=\"" + version + "\"/>";
                ostrm.WriteLine(dataStr);

                // write all data
                List<txtCmd> dlist = new List<txtCmd>();
                // The grid's DataSource must be a List<txtCmd>; any other binding makes this cast
                // throw, and the error is reported as a write failure.
                dlist = (List<txtCmd>)dataGridView.DataSource;

                
                int row = 0;
                try {
                    // The last grid row is always the empty follow-up line added on load or
                    // restore, so the loop stops one row short. If that row were written,
                    // GetXMLStringStruct would throw for its unknown command.
                    for(row = 0; row < dlist.Count() - 1; row++) {
                        ostrm.WriteLine( GetXMLString(dlist[row]) );
                    }
                }
                catch(Exception e) {
                    // This rethrow reports a 1-based line number, so row 0 shows as "line 1". Any
                    // exception inside a serializer, such as a Split(' ')[1] on a cell that has no
                    // space, ends up here and aborts the whole save before the real file is
                    // touched.
                    throw new Exception( "Parse error in line " + (row+1).ToString() + ", Command " + dlist[row].Cmd + ": " + Environment.NewLine + e.Message );
                }

                dataStr = "</Program>";
                ostrm.WriteLine(dataStr);

                // close tmp file
                ostrm.Flush();
                ostrm.Close();

                // check if file exist (if it is a new file)
                if(!File.Exists(filename)) {
                    ostrm = new StreamWriter(filename);
                    ostrm.Flush();
                    ostrm.Close();
                }
                
                
                // replace original file with new one
                File.Replace(str, filename, "tmpFileBak.xml");
                log.InfoFormat( "Program successfully written in {0}", filename );
                // The changed flag is cleared only after the swap succeeds. Any failure above
                // leaves it set, so the program still counts as unsaved.
                flagProgamChanged = false;
            }
            catch(Exception e) {
                // A writer closed above has no BaseStream left and is not flushed again.
                if(ostrm != null && ostrm.BaseStream != null) {
                    ostrm.Flush();
                    ostrm.Close();
                }

                // show error/exception message
                string errorStr = "Error in WriteProgram: " + Environment.NewLine + e.Message;
                MessageBox.Show(errorStr);
                log.ErrorFormat("TextEdit: {0}", errorStr);
            }
        }
        /// <summary>
        /// The memento is built from the list currently bound to the grid. Whether MementoTE copies
        /// the rows decides whether later edits change the snapshot.
        /// </summary>
        public MementoTE SaveMemento() {
            List<txtCmd> srclist= new List<txtCmd>();
            srclist = (List<txtCmd>)dataGridView.DataSource;
            MementoTE memento = new MementoTE( 0, srclist );
            ctaker.Memento = memento;
            return memento;
        }
        public void RestoreMemento(MementoTE memento) {
            // The restored list gets a fresh trailing empty row because FileWrite always skips the
            // last row. This mutates the memento's own list, so restoring the same memento twice
            // adds a second empty row.
            memento.list.Add(new txtCmd());
            // Clearing DataSource first forces the grid to rebind even if the restored list is the
            // same instance as the current one.
            dataGridView.DataSource = null;
            dataGridView.DataSource = memento.list;
            CheckSyntaxComplete();
        }
        /// <summary>
        /// This always reports the program as correct and never runs the per-line checks.
        /// </summary>
        public bool CheckSyntaxComplete() {
            flagProgamCorrect = true;
            return true;
        }
        /// <summary>
        /// Dispatches on the trimmed command name and colours the failing cells of that grid row.
        /// Cells 0 to 14 are reset to white first, so the grid must have at least 15 columns. Cell
        /// indexes: 1 is Cmd, 2 to 10 are X to E3, 11 to 13 are vel, acc and smooth.
        /// </summary>
        private bool CheckSyntaxForLine(List<txtCmd> list, int nrOfLine) {
            bool flagRes = false;
            List<int> wrongEntries = new List<int>();

            string cmd = list[nrOfLine].Cmd;
            cmd = cmd.TrimStart();
            cmd = cmd.TrimEnd();

            if(cmd == "Linear") {
                flagRes = CheckSyntaxLinear(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Relative") {
                flagRes = CheckSyntaxRelative(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Joint") {
                flagRes = CheckSyntaxJoint(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Gripper") {
                flagRes = CheckSyntaxGripper(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Wait") {
                flagRes = CheckSyntaxWait(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "DOut") {
                flagRes = CheckSyntaxDOut(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Loop") {
                flagRes = CheckSyntaxLoop(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "LoopEnd") {
                flagRes = CheckSyntaxLoopEnd(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "If") {
                flagRes = CheckSyntaxIf(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Else") {
                flagRes = CheckSyntaxElse(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "EndIf") {
                flagRes = CheckSyntaxEndIf(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Sub") {
                flagRes = CheckSyntaxSub(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Plugin") {
                flagRes = CheckSyntaxPlugin(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Store") {
                flagRes = CheckSyntaxStore(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "ExMotion") {
                flagRes = CheckSyntaxExMotion( list[nrOfLine], wrongEntries );
            }
            else if(cmd == "Matrix") {
                flagRes = CheckSyntaxMatrix(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "MatrixEnd") {
                flagRes = CheckSyntaxMatrixEnd(list[nrOfLine], wrongEntries);
            }
            else if(cmd == "Math") {
                flagRes = CheckSyntaxMath(list[nrOfLine], wrongEntries);
            }
            else {
                // The unknown-command result is discarded, so flagRes stays false and any
                // wrongEntries it adds get highlighted.
                CheckSyntaxUnknown(list[nrOfLine], wrongEntries);
            }

            // clear task background
            for(int i = 0; i < 15; i++) {
                dataGridView.Rows[nrOfLine].Cells[i].Style.BackColor = Color.White;
            }
            // Cells are coloured only when the check returns false; a check that returns true with
            // entries listed colours nothing.
            if(flagRes == false) {
                int n = wrongEntries.Count;
                for(int i = 0; i < n; i++) {
                    dataGridView.Rows[nrOfLine].Cells[wrongEntries[i]].Style.BackColor =
                        Color.OrangeRed;
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxLinear( txtCmd row, List<int> wrongEntries ) {
            float x=0;

            string[] strparts = row.X.Split(' ');
            // Each cell must be exactly "label number" with a single space. Example: "X -340.0"
            // passes; "X  -340.0" fails because the double space makes three parts.
            if((strparts.Length != 2) || (strparts[0] != "X") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Y") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Z") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(4);
            }
            strparts = row.A.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(5);
            }
            strparts = row.B.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "B") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(6);
            }
            strparts = row.C.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "C") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(7);
            }
            strparts = row.E1.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E1") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(8);
            }
            strparts = row.E2.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E2") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(9);
            }
            strparts = row.E3.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E3") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(10);
            }
            strparts = row.vel.Split(' ');
            // A Linear row's speed must be in mm/s, because the writer sends vel to the Linear
            // element in mm/s.
            if((strparts.Length != 2) || (strparts[1] != "mm/s") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(11);
            }
            strparts = row.acc.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(12);
            }
            strparts = row.smooth.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(13);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                // flagErrorFound is never reset here, so syntaxHelpText keeps the help of the
                // first failing row until something outside clears the flag.
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Linear Command:     26   |  Linear  |   X -340.0  |  Y 40.0  |  Z 280.0  |  A 0  |  B 90  |  C 0  | E1 10.0 | E2 20.0 | E3 20.0 | 40 % | 40 % | true | descrition " ;
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxRelative(txtCmd row, List<int> wrongEntries) {
            float x = 0;

            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "X") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Y") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Z") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(4);
            }
            strparts = row.vel.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "mm/s") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(11);
            }
            strparts = row.acc.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(12);
            }
            strparts = row.smooth.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(13);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Relative Command:     26   |  Relative  |  X -340.0  |  Y 40.0  |  Z 280.0  | 90 mm/s | 40 % | true | descrition ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxJoint(txtCmd row, List<int> wrongEntries) {
            float x = 0;

            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A1") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A2") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A3") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(4);
            }
            strparts = row.A.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A4") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(5);
            }
            strparts = row.B.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A5") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(6);
            }
            strparts = row.C.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "A6") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(7);
            }
            strparts = row.E1.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E1") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(8);
            }
            strparts = row.E2.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E2") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(9);
            }
            strparts = row.E3.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "E3") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(10);
            }
            strparts = row.vel.Split(' ');
            // Joint speed is checked in percent, matching the velPercent attribute the writer
            // emits.
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(11);
            }
            strparts = row.acc.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(12);
            }
            strparts = row.smooth.Split(' ');
            if((strparts.Length != 2) || (strparts[1] != "%") || !float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(13);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Joint Command:     26   |  Joint  |  A1 -10.0  |  A2 -10.0  |  A3 -10.0  |  A4 -10.0  |  A5 -10.0  |  A6 -10.0 | E1 10.0 | E2 20.0 | E3 20.0 | 40 % | 40 % | true | descrition ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxGripper(txtCmd row, List<int> wrongEntries) {
            bool flagRes = false;
            int i = 0;

            string[] strparts = row.X.Split(' ');
            // strparts[0] is always present after Split, so testing it first cannot throw. flagRes
            // stays false on every path, so a valid gripper row also counts as failed.
            if(( strparts[ 0 ] != "Pos") || (strparts.Length != 2) || !int.TryParse(strparts[1], out i)) {
                flagRes = false;
                wrongEntries.Add(2);
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Gripper Command:     1  |  Gripper  |  Pos 100   |";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxWait(txtCmd row, List<int> wrongEntries) {
            float x = 0;
            string[] strparts = row.X.Split(' ');
            // Only the first word is checked, so "2.5 s" and plain "2.5" both pass. The method
            // returns false in every case.
            if(!float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(2);
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Wait Command:     31   |   Wait   |   2.5 s   |";
                }
            }

            return false;
        }
        private bool CheckSyntaxDOut(txtCmd row, List<int> wrongEntries) {
            int i = 0;
            bool flag = true;

            string[] strparts = row.X.Split(' ');
            // These checks expect "Local:", "Ch:" and "State:" cells, a layout that FileRead never
            // produces for Output rows.
            if((strparts.Length != 2) || (strparts[0] != "Local:") || !bool.TryParse(strparts[1], out flag)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Ch:") || !int.TryParse(strparts[1], out i)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "State:") || !bool.TryParse(strparts[1], out flag)) {
                wrongEntries.Add(4);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Digital Out Command:     51   |  DOut  |  Local: true  |  Ch: 1  |  State: false  | ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxLoop(txtCmd row, List<int> wrongEntries) {
            int nr = 0;
            bool b = true;
            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Mode:")) {
                wrongEntries.Add(2);
            }

            // check for Count
            string mode = strparts[1];
            if(mode == "Count") {
                strparts = row.Y.Split(' ');
                if((strparts.Length != 2) || (strparts[0] != "Times:") || !int.TryParse(strparts[1], out nr)) {
                    wrongEntries.Add(3);
                }
            }
            // check DIn
            else if(mode == "DIn") {
                strparts = row.Y.Split(' ');
                if((strparts.Length != 2) || (strparts[0] != "Local:") || !bool.TryParse(strparts[1], out b)) {
                    wrongEntries.Add(3);
                }
                strparts = row.Z.Split(' ');
                if((strparts.Length != 2) || (strparts[0] != "Ch:") || !int.TryParse(strparts[1], out nr)) {
                    wrongEntries.Add(4);
                }
                strparts = row.A.Split(' ');
                if((strparts.Length != 2) || (strparts[0] != "State:") || !bool.TryParse(strparts[1], out b)) {
                    wrongEntries.Add(5);
                }
            }
            else {
                wrongEntries.Add(2);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Loop Command:     22 | Loop | Mode: Count | Times: 33 |     -or-     22 | Loop | Mode: DIn | Local: true | Ch: 3 | State: true |  ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxLoopEnd( txtCmd row, List<int> wrongEntries ) {
            bool flagRes = true;

            return flagRes;
        }
        private bool CheckSyntaxIf(txtCmd row, List<int> wrongEntries) {
            bool flagRes = true;

            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help If Command:     39   |  If  |  Condition  | ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxElse(txtCmd row, List<int> wrongEntries) {
            bool flagRes = true;

            return flagRes;
        }
        private bool CheckSyntaxEndIf(txtCmd row, List<int> wrongEntries) {
            bool flagRes = true;

            return flagRes;
        }
        private bool CheckSyntaxSub(txtCmd row, List<int> wrongEntries) {

            string[] strparts = row.X.Split(' ');
            // A single word is required, so a Sub file name containing a space is flagged.
            if((strparts.Length != 1)) {
                wrongEntries.Add(2);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Sub Command:     17   |  Sub  |  filename.xml  | ";
                }
            }

            return flagRes;
        }
        private bool CheckSyntaxPlugin(txtCmd row, List<int> wrongEntries) {
            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 1)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 1)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 1)) {
                wrongEntries.Add(4);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Plugin Command:     17   |  Plugin  |  PluginName  |  VarPosition  |  VarModelClass ";
                }
            }

            return flagRes;

        }
        private bool CheckSyntaxStore(txtCmd row, List<int> wrongEntries) {

            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 1)) {
                wrongEntries.Add(2);
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Store Command:     17   |  Store  |  VariableName  |   ";
                }
            }

            return flagRes;

        }
        private bool CheckSyntaxExMotion(txtCmd row, List<int> wrongEntries) {
            float x = 0;
            int i = 0;

            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "IP")) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Port") || !int.TryParse(strparts[1], out i)) {
                wrongEntries.Add(3);
            }
            strparts = row.Z.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "Scale") || !float.TryParse(strparts[1], out x)) {
                wrongEntries.Add(4);
            }
            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help External Motion Command:     84   |  ExMotion  |  IP 127.0.0.1  |  Port 1234  |  Scale 5.0  | ";
                }
            }

            return flagRes;

        }
        private bool CheckSyntaxMatrix(txtCmd row, List<int> wrongEntries) {
            int i = 0;

            string[] strparts = row.X.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "RowsX") || !int.TryParse(strparts[1], out i)) {
                wrongEntries.Add(2);
            }
            strparts = row.Y.Split(' ');
            if((strparts.Length != 2) || (strparts[0] != "ColsY") || !int.TryParse(strparts[1], out i)) {
                wrongEntries.Add(3);
            }
            // the variable names (columns Z to E2) are needed to write a Matrix that reads again
            string[] varCells = { row.Z, row.A, row.B, row.C, row.E1, row.E2 };
            string[] varKeys = { "PointA", "PointB", "PointC", "Target", "CntX", "CntY" };
            for(int v = 0; v < varCells.Length; v++) {
                strparts = varCells[v].Split(' ');
                if((strparts.Length != 2) || (strparts[0] != varKeys[v]) || (strparts[1].Length == 0)) {
                    wrongEntries.Add(4 + v);
                }
            }

            bool flagRes = true;
            if(wrongEntries.Count > 0) {
                flagRes = false;
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help Matrix Command:     31   |   Matrix   |   RowsX 3   |   ColsY 2   |   PointA a   |   PointB b   |   PointC c   |   Target t   |   CntX i   |   CntY j   ";
                }
            }

            return flagRes;
        }
        /// <summary>
        /// This always returns false, so the caller treats MatrixEnd rows as failed without marking
        /// any cell.
        /// </summary>
        private bool CheckSyntaxMatrixEnd( txtCmd row, List<int> wrongEntries ) {
            return false;
        }
        private bool CheckSyntaxMath(txtCmd row, List<int> wrongEntries) {
            float x = 0;

            string[] strparts = row.X.Split(' ');
            if(!float.TryParse(strparts[0], out x)) {
                wrongEntries.Add(2);
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    // The help text repeats the Wait syntax, and the method returns false whether
                    // or not the check passed.
                    syntaxHelpText = "Syntax Help Wait Command:     31   |   Wait   |   2.5 s   |";
                }
            }
            return false;
        }
        private bool CheckSyntaxUnknown(txtCmd row, List<int> wrongEntries) {
            bool flag = true;

            // Blank rows, such as the trailing follow-up line, produce no error. Only a non-empty
            // unknown name marks the Cmd cell.
            if((row.Cmd != null) && (row.Cmd.Length > 0)) {
                wrongEntries.Add(1);
                if(!flagErrorFound) {
                    flagErrorFound = true;
                    syntaxHelpText = "Syntax Help: Command name unknown";
                }
            }

            return flag;
        }
        /// <summary>
        /// Escapes the XML special characters, so conditions and descriptions stay valid
        /// attribute values; an empty cell gives an empty value.
        /// </summary>
        private string ReplaceXMLEscapeChar( string txt ) {
            return Command.EscapeXml(txt);
        }
    }
}
