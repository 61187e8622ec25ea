/*
 * Applies one arithmetic operation to a program variable. Interpolate resolves the second operand,
 * combines it with the current value of the first operand through Operation, stores the result
 * back into program memory and passes control to Successor. The first operand is either a plain
 * number variable or, written as name.element, a single coordinate, orientation angle or axis of a
 * position variable. The second operand may be a numeric literal, a number variable, or a position
 * element in the same dotted form. ReadXML lowercases the function and operand names on load, and
 * WriteToXml and WriteXML write the same MathOperator attributes back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace Programs
{
    public class CommandMathFunction : Command
    {
        public string firstOperandString;
        public string secondOperandString;

        /// <summary>
        /// Name of the operation; Operation accepts add, subtract, set, multiply, divide and
        /// modulus and throws on anything else.
        /// </summary>
        public string function = "add";

        public CommandMathFunction() : base()    // constructor
        {
        }

        public CommandMathFunction(int type) : base()    // constructor
        {
            // This constructor marks the command valid at once, so it can run without having been
            // read from XML.
            valid = true;
            log.InfoFormat("recording MathFunction");
        }

        public CommandMathFunction(XmlTextReader reader, bool silent) : base()
        {
            ReadXML(reader, silent);
        }

        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            float value = 0;

            // A literal such as 2.5 is parsed with the invariant culture first, so its dot is read
            // as a decimal point and never split off as a variable element.
            if (!float.TryParse(secondOperandString, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out value))
            {
                // Without a dot the text names a number variable; with one, the part before the
                // dot is a position variable and the part after is its element, for example p1.z.
                string[] second2 = secondOperandString.Split('.');
                if (second2.Length == 1)
                {
                    value = (float)GetVariableNumberValue(secondOperandString);
                }
                else
                {
                    value = GetVariablePositionElement(second2[0], second2[1]);
                }
            }

            string[] first = firstOperandString.Split('.');
            if (first.Length == 1)
            {
                // Number variable case: the stored value is read, combined as a float and written
                // back as a double under the same name. For example, counter 4 with add and second
                // operand 1 becomes 5.
                StoreVariableInProgramMemory(new MemoryPosition(first[0], (double)Operation((float)GetVariableNumberValue(first[0]), value)));
            }
            else
            {
                // The whole position is fetched, one element is changed, and the whole position is
                // stored again under the same name.
                RobotState rs = GetVariablePosition(first[0]);

                // Element names are compared in lower case. x, y and z address the translation
                // column of the matrix, so the rotation part stays as it was.
                if (first[1].ToLower() == "x")
                {
                    rs.mat[0, 3] = Operation(rs.mat[0, 3], value);
                }
                else if (first[1].ToLower() == "y")
                {
                    rs.mat[1, 3] = Operation(rs.mat[1, 3], value);
                }
                else if (first[1].ToLower() == "z")
                {
                    rs.mat[2, 3] = Operation(rs.mat[2, 3], value);
                }
                else if (first[1].ToLower() == "a")
                {
                    // Orientation angles are narrowed to float for the operation and then written
                    // back.
                    rs.A = Operation((float)rs.A, value);
                }
                else if (first[1].ToLower() == "b")
                {
                    rs.B = Operation((float)rs.B, value);
                }
                else if (first[1].ToLower() == "c")
                {
                    rs.C = Operation((float)rs.C, value);
                }
                else if (first[1].ToLower() == "a1")
                {
                    // a1 to a6 map to axis indices 0 to 5, and e1 to e3 to indices 6 to 8.
                    rs.axis[0] = Operation((float)rs.axis[0], value);
                }
                else if (first[1].ToLower() == "a2")
                {
                    rs.axis[1] = Operation((float)rs.axis[1], value);
                }
                else if (first[1].ToLower() == "a3")
                {
                    rs.axis[2] = Operation((float)rs.axis[2], value);
                }
                else if (first[1].ToLower() == "a4")
                {
                    rs.axis[3] = Operation((float)rs.axis[3], value);
                }
                else if (first[1].ToLower() == "a5")
                {
                    rs.axis[4] = Operation((float)rs.axis[4], value);
                }
                else if (first[1].ToLower() == "a6")
                {
                    rs.axis[5] = Operation((float)rs.axis[5], value);
                }
                else if (first[1].ToLower() == "e1")
                {
                    rs.axis[6] = Operation((float)rs.axis[6], value);
                }
                else if (first[1].ToLower() == "e2")
                {
                    rs.axis[7] = Operation((float)rs.axis[7], value);
                }
                else if (first[1].ToLower() == "e3")
                {
                    rs.axis[8] = Operation((float)rs.axis[8], value);
                }
                else
                {
                    // Any other element name aborts the command with an exception.
                    throw new Exception("Wrong variable element in MathOperator!");
                }
                StoreVariableInProgramMemory(new MemoryPosition(first[0], rs));
            }

            return Successor;
        }

        /// <summary>
        /// Combines first and second according to function. For example, subtract with 10 and 3
        /// gives 7, while set ignores first and returns 3. Float division or modulus by zero yields
        /// Infinity or NaN instead of throwing.
        /// </summary>
        private float Operation(float first, float second)
        {
            if (this.function == "add")
            {
                return first + second;
            }
            if (this.function == "subtract")
            {
                return first - second;
            }
            if (this.function == "set")
            {
                return second;
            }
            if (this.function == "multiply")
            {
                return first * second;
            }
            if (this.function == "divide")
            {
                return first / second;
            }
            if (this.function == "modulus")
            {
                return first % second;
            }
            // Matching is exact and case sensitive, so a name set directly on the field in
            // anything but lower case ends up here.
            throw new Exception("Unknown operation in MathOperator");
        }

        /// <summary>This method reads a math command from XML code. 
        /// </summary>
        /// <param name="reader">The XmlReader is the file which is just read. </param>
        /// <param name="silent">If true, the commands are not logged. </param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            //  <Nr>												    unique command number, where the successors are stored
            //	<Function>												find function
            //	<FirstOperand> or <VarName>
            //	<SecondOperand> or <VarElem1>
            //	[<VarElem2>]
            //	[<Value>]
            //  [<Descr>] description text

            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                // Function and both operands are stored in lower case, so later matches and
                // variable lookups see the lowered names.
                function = reader.GetAttribute("Function").ToLower();
                // A missing FirstOperand or SecondOperand makes GetAttribute return null, and
                // ToLower then throws into the catch.
                firstOperandString = reader.GetAttribute("FirstOperand").ToLower();
                secondOperandString = reader.GetAttribute("SecondOperand").ToLower();
                Description = reader.GetAttribute("Descr");
                if (silent == false)
                {
                    log.InfoFormat("line {0} - MathOperator: {1}", reader.LineNumber, function);
                }
                valid = true;
            }
            catch
            {
                // Failures are only logged here; valid stays false and no exception leaves the
                // method.
                log.ErrorFormat("Could not read MathOperator command correctly (line {0})", reader.LineNumber);
            }
            if (Description == null)
            {
                Description = "";
            }
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                //  <Nr>												    unique command number, where the successors are stored
                //	<Function>												find function
                //	<FirstOperand> or <VarName>
                //	<SecondOperand> or <VarElem1>
                //	[<VarElem2>]
                //	[<Value>]
                //  [<Descr>] description text

                writer.WriteStartElement("MathOperator");
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Function", function);
                writer.WriteAttributeString("FirstOperand", firstOperandString);
                writer.WriteAttributeString("SecondOperand", secondOperandString);
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (Exception exec)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes this command on one line, then follows Successor and returns how many commands
        /// the chain from here produced. For example, two more linear commands after it give 3.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int cnt = 0;

            //  <Nr>												    unique command number, where the successors are stored
            //	<Function>												find function
            //	<FirstOperand> or <VarName>
            //	<SecondOperand> or <VarElem1>
            //	[<VarElem2>]
            //	[<Value>]
            //  [<Descr>] description text

            string s = "\t<MathOperator Nr=\"" + cmdNr.ToString() + "\" Function=\"" + function + "\"";
            s += " FirstOperand=\"" + EscapeXml(firstOperandString) + "\"";
            s += " SecondOperand=\"" + EscapeXml(secondOperandString) + "\"";
            s += " Descr=\"" + EscapeXml(Description) + "\"";
            s += " />";
            sw.WriteLine(s);

            if (Successor > 0)
            {
                cnt = cmdList[Successor].WriteXML(cmdList, sw);
            }
            cnt++;
            return cnt;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Math:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }

        /// <summary>
        /// Hides the base logger so this class logs under its own type.
        /// </summary>
        public static new readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
