/*
 * Tests for the robot program interpreter, in four groups. The first group reads XML into
 * commands, writes them back and checks the result. Another group runs small programs on a
 * simulated robot and checks its final pose, outputs and memory. The last drives single commands'
 * Interpolate directly, tick by tick. Read and Write convert between XML text and Command lists,
 * WriteProgram puts a program file into the data directory's Programs folder, and RunToEnd loads,
 * starts and polls a robot until it stops. Robot tests share the KinematicsManager and Blackboard
 * singletons, so each one stops the main loop or resets the manager in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DataTypes;
using Kinematic;
using Programs;
using Xunit;

namespace DravaLix.Tests
{
    public class InterpreterTests
    {
        /// <summary>
        /// Source for the round-trip test: each element carries the attribute set its command
        /// writes back, with a Circ element holding two Linear points and a CircEnd, conditions
        /// escaped as &amp;lt; and &amp;amp;, and Loop, Matrix and If blocks closed in order.
        /// </summary>
        const string EveryCommand = @"<Program>
  <Joint AbortCondition=""false"" Nr=""0"" Source=""Numerical"" velPercent=""50"" acc=""40"" smooth=""20"" a1=""10"" a2=""20"" a3=""30"" a4=""40"" a5=""0"" a6=""0"" e1=""1"" e2=""2"" e3=""3"" Descr=""j""/>
  <Linear AbortCondition=""din1 == true"" Nr=""1"" Source=""Numerical"" vel=""100"" acc=""40"" smooth=""0"" x=""200"" y=""-50"" z=""300"" a=""0"" b=""90"" c=""0"" e1=""0"" e2=""0"" e3=""0"" Descr=""l""/>
  <Joint AbortCondition=""false"" Nr=""2"" Source=""Variable"" VariableName=""home"" velPercent=""30"" acc=""40"" smooth=""0"" Descr=""""/>
  <Relative AbortCondition=""false"" Nr=""3"" acc=""40"" smooth=""0"" MoType=""joint"" velPercent=""25"" a1=""5"" a2=""0"" a3=""0"" a4=""0"" a5=""0"" a6=""0"" e1=""0"" e2=""0"" e3=""0"" Descr=""rj""/>
  <Relative AbortCondition=""false"" Nr=""4"" acc=""40"" smooth=""0"" MoType=""carttool"" vel=""60"" x=""1"" y=""2"" z=""3"" Descr=""rt""/>
  <Circular Nr=""5"" vel=""50"" acc=""40"" smooth=""0"" AbortCondition=""false"" Source=""Constant"" p1x=""10"" p1y=""20"" p1z=""30"" p2x=""40"" p2y=""50"" p2z=""60"" a=""0"" b=""90"" c=""0"" e1=""0"" e2=""0"" e3=""0"" useAngle=""True"" angle=""90"" Descr=""""/>
  <Circ nr=""6"" vel=""70"" descr=""c"">
    <Linear Nr=""1"" x=""100"" y=""0"" z=""200"" a=""0"" b=""90"" c=""0"" e1=""0"" e2=""0"" e3=""0"" vel=""70"" acc=""40"" smooth=""0"" Descr=""""/>
    <Linear Nr=""1"" x=""0"" y=""100"" z=""200"" a=""0"" b=""90"" c=""0"" e1=""0"" e2=""0"" e3=""0"" vel=""70"" acc=""40"" smooth=""0"" Descr=""""/>
    <CircEnd/>
  </Circ>
  <Output Nr=""7"" Channel=""DOut2"" State=""True"" Descr=""o""/>
  <Output Nr=""8"" Channel=""GSig3"" State=""False"" Descr=""""/>
  <Gripper Nr=""9"" Position=""50"" Descr=""""/>
  <Wait Nr=""10"" Type=""Time"" Seconds=""0.5"" Descr=""w""/>
  <Wait Nr=""11"" Type=""Conditional"" Condition=""n &lt; 3 &amp; din2 != true"" Descr=""""/>
  <Comment Nr=""12"" Descr=""a comment""/>
  <Camera Nr=""13"" CameraName=""cam"" CameraType=""IFMO2D"" VarTargetPos=""target"" VarModelClass=""cls"" Descr=""""/>
  <Pause Nr=""14"" Descr=""""/>
  <Stop Nr=""15"" Descr=""""/>
  <Sensor Nr=""16"" State=""True"" Descr=""""/>
  <Store Nr=""17"" Type=""number"" Value=""2.5"" Name=""n"" Descr=""""/>
  <Store Nr=""18"" Type=""position"" Value=""1 2 3 4 5 6"" ValueJoints=""1 2 3 4 5 6 7 8 9"" Name=""home"" Descr=""""/>
  <MathOperator Nr=""19"" Function=""add"" FirstOperand=""n"" SecondOperand=""1"" Descr=""""/>
  <Action Nr=""20"" Function=""RecordPicture"" Descr=""""/>
  <Sub Nr=""21"" File=""sub.xml"" Descr=""""/>
  <Plugin Nr=""22"" PluginName=""p"" Type=""dataexchange"" VarNrOut=""a"" VarPosOut1=""b"" VarPosOut2=""c"" VarNrIn=""d"" VarPosIn1=""e"" VarPosIn2=""f"" Descr=""""/>
  <ExMotion Nr=""23"" IP=""127.0.0.1"" Port=""5000"" Scale=""2"" Descr=""""/>
  <SetVel Nr=""24"" Joint=""1"" Vel=""20"" Acc=""50"" Descr=""""/>
  <Loop Nr=""25"" Mode=""Count"" Times=""3"" Descr=""""/>
  <Loop Nr=""26"" Mode=""DIn"" Condition=""din1 == false"" Descr=""""/>
  <EndLoop Nr=""27"" Descr=""""/>
  <EndLoop Nr=""28"" Descr=""""/>
  <Matrix Nr=""29"" CntX=""2"" CntY=""3"" VarPointA=""pa"" VarPointB=""pb"" VarPointC=""pc"" VarTargetPos=""pt"" VarCntX=""cx"" VarCntY=""cy"" Descr=""""/>
  <MatrixEnd Nr=""30"" Descr=""""/>
  <MatrixDefinition Nr=""31"" Name=""grid"" CntX=""2"" CntY=""2"" VarPointA=""pa"" VarPointB=""pb"" VarPointC=""pc"" Descr=""""/>
  <MatrixQuery Nr=""32"" Name=""grid"" VarIndex=""i"" VarTargetPos=""pt"" VarCntX=""cx"" VarCntY=""cy"" Descr=""""/>
  <If Nr=""33"" Condition=""n &gt;= 2"" Descr=""""/>
  <Else Nr=""34"" Descr=""""/>
  <EndIf Nr=""35"" Descr=""""/>
</Program>";

        /// <summary>
        /// Walks the whole text with one reader and hands every element it meets to
        /// Command.FromXML. The round-trip count check only holds if FromXML consumes a nested
        /// element's children, such as Circ's Linear points; otherwise they would show up as extra
        /// top-level commands.
        /// </summary>
        static List<Command> Read(string xml)
        {
            var commands = new List<Command>();
            using (var reader = new XmlTextReader(new StringReader(xml)))
            {
                // MoveToContent stops on the root Program element, and the first Read moves past
                // it, so the root itself is never handed to FromXML.
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                        commands.Add(Command.FromXML(reader));
                }
            }
            return commands;
        }

        /// <summary>
        /// Serialises the commands in order inside one Program element; a command whose WriteToXml
        /// returns false fails the test, with its type name as the message.
        /// </summary>
        static string Write(List<Command> commands)
        {
            var sb = new StringBuilder();
            using (var writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartElement("Program");
                foreach (Command c in commands)
                    Assert.True(c.WriteToXml(writer), c.GetType().Name);
                writer.WriteEndElement();
            }
            // The text is read only after the using block has disposed the writer, so everything
            // it buffered has reached the StringBuilder.
            return sb.ToString();
        }

        /// <summary>
        /// Checks that every attribute of the expected element appears on the actual one with an
        /// equal value; extra attributes on the actual element are not checked. Children must match
        /// in count and are compared pairwise by position, recursively.
        /// </summary>
        static void AssertSame(XElement expected, XElement actual)
        {
            Assert.Equal(expected.Name, actual.Name);
            foreach (XAttribute a in expected.Attributes())
            {
                string value = (string)actual.Attribute(a.Name);
                Assert.True(value != null, expected.Name + "." + a.Name + " missing");
                double x, y;
                // Two values count as equal if they match ignoring case, so "True" and "true"
                // pass, or if both parse as invariant-culture numbers within 0.001, so "0.5" and
                // "0.50" pass while "0.5" and "0,5" do not.
                bool same = value.Equals(a.Value, StringComparison.OrdinalIgnoreCase)
                    || (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y) && Math.Abs(x - y) < 1e-3);
                Assert.True(same, expected.Name + "." + a.Name + ": " + a.Value + " became " + value);
            }
            List<XElement> e = expected.Elements().ToList(), f = actual.Elements().ToList();
            Assert.Equal(e.Count, f.Count);
            for (int i = 0; i < e.Count; i++)
                AssertSame(e[i], f[i]);
        }

        static RobotMaster AddRobot(string type)
        {
            TestEnvironment.Prepare();
            // The new robot's index is the robot count before adding, so with two robots already
            // present it becomes robot 2; that index is made active and returned.
            int nr = KinematicsManager.Instance.CountRobots;
            Assert.True(KinematicsManager.Instance.AddRobot(type, type));
            Blackboard.Instance.ActiveRobot = nr;
            return KinematicsManager.Instance.Robot(nr);
        }

        static string WriteProgram(string body)
        {
            // A fresh GUID file name (format "N" gives 32 hex digits without hyphens) keeps tests
            // from overwriting each other's programs.
            string file = Path.Combine(Blackboard.Instance.DataDirectory, "Programs", Guid.NewGuid().ToString("N") + ".xml");
            // The body is only the command elements; the declaration and the Program root are
            // added here.
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Program>\n" + body + "\n</Program>\n");
            return file;
        }

        static void RunToEnd(RobotMaster robot, string file)
        {
            robot.LoadProgram(file);
            robot.StartProgram();
            DateTime end = DateTime.Now.AddSeconds(20);
            // Polls every 20 ms for at most 20 seconds; a program that hangs then fails the
            // stop-reason check below instead of blocking the test run.
            while (robot.Ipo.RunState != RunState.NotRunning && DateTime.Now < end)
                System.Threading.Thread.Sleep(20);
            // PROGRAM as the last stop reason means the program ran to its end rather than being
            // stopped by an error or a timeout.
            Assert.Equal(StopReason.PROGRAM, robot.Ipo.LastStopReason);
        }

        static string F(double v)
        {
            // Invariant formatting always writes a point as the decimal separator, so 0.5 becomes
            // "0.5" and the XML parses the same under any thread culture.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        [Fact]
        public void EveryCommandIsWrittenAndReadBackUnchanged()
        {
            AddRobot("Mover4");
            try
            {
                List<Command> commands = Read(EveryCommand);
                string written = Write(commands);
                // The first write may differ in layout from the hand-written source, so text
                // equality is required only between the first and second writes. This shows that
                // reading and writing again changes nothing.
                Assert.Equal(written, Write(Read(written)));

                // The source and the written program are then compared element by element with the
                // tolerant comparison.
                List<XElement> expected = XElement.Parse(EveryCommand).Elements().ToList();
                List<XElement> actual = XElement.Parse(written).Elements().ToList();
                Assert.Equal(expected.Count, actual.Count);
                for (int i = 0; i < expected.Count; i++)
                    AssertSame(expected[i], actual[i]);
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        // Joint, linear and relative joint moves of a robot with an extra axis keep its target
        // when the program is saved and loaded again.
        [Fact]
        public void ExtraAxisTargetsOfASevenJointRobotSurviveSavingTheProgram()
        {
            KinematicsManager.Instance.Reset();
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                string file = WriteProgram(
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"50\" acc=\"40\" smooth=\"0\" a1=\"10\" a2=\"20\" a3=\"30\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"5\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Linear AbortCondition=\"\" Nr=\"1\" Source=\"Numerical\" vel=\"100\" acc=\"40\" smooth=\"0\" x=\"200\" y=\"50\" z=\"30\" a=\"0\" b=\"0\" c=\"0\" e1=\"6\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Relative AbortCondition=\"\" Nr=\"2\" acc=\"40\" smooth=\"0\" MoType=\"joint\" velPercent=\"25\" a1=\"5\" a2=\"0\" a3=\"0\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"7\" e2=\"0\" e3=\"0\" Descr=\"\"/>");
                robot.LoadProgram(file);
                // Each of the three loaded commands is told it has 7 joints before saving, so the
                // written file includes the extra axis; the e1 values 5, 6 and 7 are then expected
                // back at axis index 6.
                for (int i = 0; i < 3; i++)
                    robot.Ipo.Program(0).Command(i).nrOfJoints = 7;
                // Program 0 is written over its own file, and that file is reloaded, so the
                // assertions see only what the writer produced.
                robot.Ipo.WriteProgram(0, file);

                robot.LoadProgram(file);
                RobotProgram program = robot.Ipo.Program(0);
                Assert.Equal(5, Assert.IsType<CommandJoint>(program.Command(0)).targetPos.axis[6]);
                Assert.Equal(6, Assert.IsType<CommandLinear>(program.Command(1)).targetPos.axis[6]);
                Assert.Equal(7, Assert.IsType<CommandRelative>(program.Command(2)).deltaPos.axis[6]);
            }
            finally
            {
                KinematicsManager.Instance.Reset();
            }
        }

        [Fact]
        public void ProgramSavedByTheInterpreterUnderADecimalCommaReadsBackItsDescriptionsAndNumbers()
        {
            KinematicsManager.Instance.Reset();
            RobotMaster robot = AddRobot("Cartesian");
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Each element ends with this description and its self-closing tag. The attribute
                // holds escaped quotes, an ampersand and angle brackets, which must be written
                // back escaped so the file still parses.
                const string descr = " Descr=\"say &quot;a &amp; b&quot; &lt;here&gt;\"/>\n";
                string file = WriteProgram(
                    "<Comment Nr=\"0\"" + descr +
                    "<Output Nr=\"1\" Channel=\"DOut2\" State=\"True\"" + descr +
                    "<MathOperator Nr=\"2\" Function=\"add\" FirstOperand=\"n\" SecondOperand=\"1\"" + descr +
                    "<Action Nr=\"3\" Function=\"RecordPicture\"" + descr +
                    "<MatrixDefinition Nr=\"4\" Name=\"grid\" CntX=\"2\" CntY=\"2\" VarPointA=\"pa\" VarPointB=\"pb\" VarPointC=\"pc\"" + descr +
                    "<Pause Nr=\"5\"" + descr +
                    "<Stop Nr=\"6\"" + descr +
                    "<Store Nr=\"7\" Type=\"number\" Name=\"n\" Value=\"2.5\"" + descr +
                    "<Wait Nr=\"8\" Type=\"Time\" Seconds=\"0.25\"" + descr);
                robot.LoadProgram(file);
                // The writer alone runs under de-DE, which uses a decimal comma; the culture is
                // restored before reloading, and again in finally in case the write throws.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                robot.Ipo.WriteProgram(0, file);
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;

                robot.LoadProgram(file);

                RobotProgram program = robot.Ipo.Program(0);
                Assert.Equal(9, program.CountCommands);
                for (int i = 0; i < 9; i++)
                    Assert.Equal("say \"a & b\" <here>", program.Command(i).Description);
                // The number 2.5 and the wait time of 0.25 s must read back as written despite the
                // comma culture; waitTime holds milliseconds, so 0.25 s is 250.
                Assert.Equal(2.5, Assert.IsType<CommandStoreData>(program.Command(7)).InitialValueNumber);
                Assert.Equal(250, Assert.IsType<CommandWait>(program.Command(8)).waitTime);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                KinematicsManager.Instance.Reset();
            }
        }

        [Fact]
        public void JointLinearWaitOutputProgramMovesTheRobotAndSetsTheOutput()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                RobotState start = robot.RobotState;
                // The start orientation is copied into the Linear's a, b and c, so that move
                // changes only the position.
                string abc = " a=\"" + F(start.A) + "\" b=\"" + F(start.B) + "\" c=\"" + F(start.C) + "\"";
                string file = WriteProgram(
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"100\" acc=\"100\" smooth=\"0\" a1=\"40\" a2=\"20\" a3=\"10\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Linear AbortCondition=\"\" Nr=\"1\" Source=\"Numerical\" vel=\"100\" acc=\"100\" smooth=\"0\" x=\"80\" y=\"50\" z=\"30\"" + abc + " e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Wait Nr=\"2\" Type=\"Time\" Seconds=\"0.2\" Descr=\"\"/>\n" +
                    "<Output Nr=\"3\" Channel=\"DOut2\" State=\"True\" Descr=\"\"/>");
                robot.SetOverride(100);

                RunToEnd(robot, file);

                RobotState end = robot.RobotState;
                // For this Cartesian robot the first three axes equal x, y and z, so the end
                // position is checked both on the axes and on the translation column (column 3) of
                // the pose matrix.
                Assert.Equal(new[] { 80.0, 50.0, 30.0 }, end.axis.Take(3).Select(v => Math.Round(v, 1)));
                Vector3 t = end.mat.GetColumnVector(3);
                Assert.Equal(80, t.x, 1);
                Assert.Equal(50, t.y, 1);
                Assert.Equal(30, t.z, 1);
                // Channel DOut2 maps to digitalOut index 1, so the channels are one-based; index 0
                // must stay off.
                Assert.True(end.digitalOut[1]);
                Assert.False(end.digitalOut[0]);
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void LoopIfAndMatrixSteerTheProgram()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                RobotState start = robot.RobotState;
                // Spliced into each position Store: it completes Value as "x y z A B C" with the
                // start orientation, then closes that attribute and opens ValueJoints with nine
                // joint values.
                string abc = " " + F(start.A) + " " + F(start.B) + " " + F(start.C) + "\" ValueJoints=\"";
                string file = WriteProgram(@"
<Store Nr=""0"" Type=""number"" Name=""n"" Value=""0"" Descr=""""/>
<Store Nr=""1"" Type=""number"" Name=""m"" Value=""0"" Descr=""""/>
<Store Nr=""2"" Type=""position"" Name=""pa"" Value=""10 10 10" + abc + @"10 10 10 0 0 0 0 0 0"" Descr=""""/>
<Store Nr=""3"" Type=""position"" Name=""pb"" Value=""30 10 10" + abc + @"30 10 10 0 0 0 0 0 0"" Descr=""""/>
<Store Nr=""4"" Type=""position"" Name=""pc"" Value=""10 40 10" + abc + @"10 40 10 0 0 0 0 0 0"" Descr=""""/>
<Loop Nr=""5"" Mode=""Count"" Times=""3"" Descr=""""/>
<MathOperator Nr=""6"" Function=""add"" FirstOperand=""n"" SecondOperand=""1"" Descr=""""/>
<EndLoop Nr=""7"" Descr=""""/>
<If Nr=""8"" Condition=""n == 3"" Descr=""""/>
<Output Nr=""9"" Channel=""DOut1"" State=""True"" Descr=""""/>
<Else Nr=""10"" Descr=""""/>
<Output Nr=""11"" Channel=""DOut2"" State=""True"" Descr=""""/>
<EndIf Nr=""12"" Descr=""""/>
<If Nr=""13"" Condition=""n != 3"" Descr=""""/>
<Output Nr=""14"" Channel=""DOut3"" State=""True"" Descr=""""/>
<EndIf Nr=""15"" Descr=""""/>
<Matrix Nr=""16"" CntX=""2"" CntY=""2"" VarPointA=""pa"" VarPointB=""pb"" VarPointC=""pc"" VarTargetPos=""pt"" VarCntX=""cx"" VarCntY=""cy"" Descr=""""/>
<Linear AbortCondition=""false"" Nr=""17"" Source=""Variable"" VariableName=""pt"" vel=""200"" acc=""100"" smooth=""0"" Descr=""""/>
<MathOperator Nr=""18"" Function=""add"" FirstOperand=""m"" SecondOperand=""1"" Descr=""""/>
<MatrixEnd Nr=""19"" Descr=""""/>");
                robot.SetOverride(100);

                RunToEnd(robot, file);

                // Traced: the Count loop adds 1 three times, so n is 3. The If with n == 3 sets
                // DOut1 and skips the Else branch, so DOut2 stays off, and the If with n != 3 is
                // false, so DOut3 stays off.
                Assert.Equal(3, robot.Memory.GetNumber("n"));
                // The 2 x 2 matrix runs its body once per point, so m counts 4. The last point has
                // the zero-based indices cx = 1 and cy = 1, at pa + (pb - pa) + (pc - pa) =
                // (10,10,10) + (20,0,0) + (0,30,0) = (30,40,10), where the Linear leaves the
                // robot.
                Assert.Equal(4, robot.Memory.GetNumber("m"));
                Assert.Equal(1, robot.Memory.GetNumber("cx"));
                Assert.Equal(1, robot.Memory.GetNumber("cy"));
                RobotState end = robot.RobotState;
                Assert.Equal(new[] { true, false, false }, end.digitalOut.Take(3));
                Assert.Equal(new[] { 30.0, 40.0, 10.0 }, end.axis.Take(3).Select(v => Math.Round(v, 1)));
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void MatrixOfOneRowGivesItsPointsOnThatRow()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                RobotState start = robot.RobotState;
                string abc = " " + F(start.A) + " " + F(start.B) + " " + F(start.C) + "\" ValueJoints=\"";
                string file = WriteProgram(@"
<Store Nr=""0"" Type=""position"" Name=""pa"" Value=""10 10 10" + abc + @"10 10 10 0 0 0 0 0 0"" Descr=""""/>
<Store Nr=""1"" Type=""position"" Name=""pb"" Value=""30 10 10" + abc + @"30 10 10 0 0 0 0 0 0"" Descr=""""/>
<Store Nr=""2"" Type=""position"" Name=""pc"" Value=""10 40 10" + abc + @"10 40 10 0 0 0 0 0 0"" Descr=""""/>
<Store Nr=""3"" Type=""number"" Name=""i"" Value=""2"" Descr=""""/>
<MatrixDefinition Nr=""4"" Name=""row"" CntX=""3"" CntY=""1"" VarPointA=""pa"" VarPointB=""pb"" VarPointC=""pc"" Descr=""""/>
<MatrixQuery Nr=""5"" Name=""row"" VarIndex=""i"" VarTargetPos=""pt"" VarCntX=""cx"" VarCntY=""cy"" Descr=""""/>");

                RunToEnd(robot, file);

                RobotState pt = robot.Memory.GetPosition("pt");
                // With CntX = 3 the row is split into steps of (pb - pa) / 2 = (10,0,0), giving
                // the points x = 10, 20 and 30. Index 2 is the third point, (30,10,10); with a
                // single row, pc adds nothing, so y stays 10 rather than 40.
                Assert.Equal(new[] { 30.0, 10.0, 10.0 }, Enumerable.Range(0, 3).Select(i => Math.Round(pt.mat[i, 3], 1)));
                // The queried position keeps the start orientation from pa.
                Assert.Equal(start.A, pt.A, 3);
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void ProgramVariablesMeetTheSystemVariablesAndOnlyTheSystemVariablesOutliveARemove()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                // Store writes "N" while the MathOperator and the assertions use "n", so names are
                // matched regardless of case: n = 2 + #cycles. The Wait condition holds once
                // #cycles >= 1, because n is then #cycles + 2.
                string file = WriteProgram(@"
<Joint AbortCondition=""false"" Nr=""0"" Source=""Numerical"" velPercent=""100"" acc=""100"" smooth=""0"" a1=""40"" a2=""20"" a3=""10"" a4=""0"" a5=""0"" a6=""0"" e1=""0"" e2=""0"" e3=""0"" Descr=""""/>
<Store Nr=""1"" Type=""number"" Name=""N"" Value=""2"" Descr=""""/>
<MathOperator Nr=""2"" Function=""add"" FirstOperand=""n"" SecondOperand=""#cycles"" Descr=""""/>
<Store Nr=""3"" Type=""position"" Name=""here"" Value=""current"" Descr=""""/>
<MathOperator Nr=""4"" Function=""set"" FirstOperand=""here.y"" SecondOperand=""#position.x"" Descr=""""/>
<Wait Nr=""5"" Type=""Conditional"" Condition=""#cycles &gt;= 1 &amp; n &gt; #cycles"" Descr=""""/>");
                robot.SetOverride(100);

                RunToEnd(robot, file);

                // The system variable #cycles mirrors the Blackboard cycle counter, which stays
                // unchanged during this run, since n is checked against it afterwards.
                double cycles = Blackboard.Instance.ProgramVariable_Cycles;
                Assert.Equal(cycles, robot.Memory.GetNumber("#cycles"));
                Assert.Equal(cycles + 2, robot.Memory.GetNumber("n"));
                RobotState here = robot.Memory.GetPosition("here");
                // "here" is stored at the pose after the Joint move, (40,20,10); its y is then set
                // to #position.x = 40, so both x and y read 40.
                Assert.Equal(40, here.mat[0, 3], 1);
                Assert.Equal(40, here.mat[1, 3], 1);
                Assert.Equal(40, robot.Memory.GetPosition("#position").mat[0, 3], 1);

                // Removing all programs drops the program variables n and here but keeps the
                // system ones: #cycles, the parts-good counter and #position.
                robot.Ipo.RemoveAllPrograms();
                Assert.Null(robot.Memory.GetNumberVariable("n"));
                Assert.Null(robot.Memory.GetPositionVariable("here"));
                Assert.Equal(cycles, robot.Memory.GetNumber("#cycles"));
                Assert.NotNull(robot.Memory.GetNumberVariable(ProgramMemory.SYSTEM_VARIABLE_PARTS_GOOD));
                Assert.NotNull(robot.Memory.GetPositionVariable("#position"));
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void StepModeRunsJointStoreLinearToItsEndInThreeSteps()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                RobotState start = robot.RobotState;
                string abc = " a=\"" + F(start.A) + "\" b=\"" + F(start.B) + "\" c=\"" + F(start.C) + "\"";
                string file = WriteProgram(
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"100\" acc=\"100\" smooth=\"0\" a1=\"40\" a2=\"20\" a3=\"10\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Store Nr=\"1\" Type=\"number\" Name=\"n\" Value=\"7\" Descr=\"\"/>\n" +
                    "<Linear AbortCondition=\"\" Nr=\"2\" Source=\"Numerical\" vel=\"100\" acc=\"100\" smooth=\"0\" x=\"80\" y=\"50\" z=\"30\"" + abc + " e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>");
                robot.SetOverride(100);
                robot.LoadProgram(file);
                robot.Ipo.SetReplayMode(ReplayMode.Step);

                var stops = new StopReason[3];
                for (int step = 0; step < 3; step++)
                {
                    robot.StartProgram();
                    DateTime end = DateTime.Now.AddSeconds(20);
                    // Waits only while Running, because after each step the interpreter stops with
                    // a step reason rather than finishing the program.
                    while (robot.Ipo.RunState == RunState.Running && DateTime.Now < end)
                        System.Threading.Thread.Sleep(20);
                    stops[step] = robot.Ipo.LastStopReason;
                }

                // In Step mode each StartProgram runs one command: the Joint and Store stop with
                // REPLAY_STEP, and the Linear ends the program with PROGRAM.
                Assert.Equal(new[] { StopReason.REPLAY_STEP, StopReason.REPLAY_STEP, StopReason.PROGRAM }, stops);
                Assert.Equal(RunState.NotRunning, robot.Ipo.RunState);
                Assert.Equal(7, robot.Memory.GetNumber("n"));
                Assert.Equal(new[] { 80.0, 50.0, 30.0 }, robot.RobotState.axis.Take(3).Select(v => Math.Round(v, 1)));
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void CameraProgramStoresTheCameraResultAndAMissingCameraEndsTheProgram()
        {
            string root = TestEnvironment.Prepare();
            // the project's camera is not active: it answers with its simulated result
            File.WriteAllText(Path.Combine(root, "Data", "Projects", "Vision.prj"), "<Project Name=\"Vision\"><Robot Name=\"Arm\" Type=\"Cartesian\" Override=\"100\"/>" +
                "<Cameras><HwCamera Type=\"IFMO2D\" Name=\"cam\" Active=\"False\" SimX=\"400\" SimY=\"300\" SimA=\"30\" SimModelClass=\"2\"/></Cameras></Project>");
            const string store = "<Store Nr=\"0\" Type=\"position\" Name=\"target\" Value=\"current\" Descr=\"\"/>\n";
            try
            {
                // Opening the project creates its robot "Arm" as robot 0, which the programs below
                // run on.
                Assert.True(Scene.ProjectManager.Instance.OpenProject("Vision.prj"));
                Blackboard.Instance.ActiveRobot = 0;
                RobotMaster robot = KinematicsManager.Instance.Robot(0);

                RunToEnd(robot, WriteProgram(store + "<Camera Nr=\"1\" CameraName=\"cam\" CameraType=\"IFMO2D\" VarTargetPos=\"target\" VarModelClass=\"cls\" Descr=\"\"/>"));

                // pixel (400, 300) is (320, 240) mm from the image centre, seen from (300, 0, 400) looking down 250 mm
                RobotState target = robot.Memory.GetPosition("target");
                Assert.Equal(new[] { -20.0, 240.0, 150.0 }, Enumerable.Range(0, 3).Select(i => Math.Round(target.mat[i, 3], 1)));
                // The stored orientation A and the model class in cls come from the camera's
                // simulated angle and model class.
                Assert.Equal(30, target.A, 3);
                Assert.Equal(2, robot.Memory.GetNumber("cls"));

                // A camera name the project lacks still lets RunToEnd see a PROGRAM stop, and the
                // model class variable "none" is never created.
                RunToEnd(robot, WriteProgram(store + "<Camera Nr=\"1\" CameraName=\"nocam\" CameraType=\"IFMO2D\" VarTargetPos=\"target\" VarModelClass=\"none\" Descr=\"\"/>"));
                Assert.Null(robot.Memory.GetNumberVariable("none"));
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        // A Joint move to (40, 20, 10), then the external motion, whose generator answers each request at once:
        // Dir along +x twice, then Done. Played twice and then in Repeat, each run's first request carries
        // the pose where the command starts, and each run ends on its Done and runs on.
        [Fact]
        public void ExternalMotionStartsAtItsOwnPoseEndsOnDoneAndRunsAgainAndInRepeat()
        {
            RobotMaster robot = AddRobot("Cartesian");
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // further down.
            var generator = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            generator.Start();
            var firstRequests = new List<string>();
            // A background thread serves one connection at a time. It reads the robot's first
            // request, then sends each reply and reads one line after it; the request is recorded
            // only once the connection ends.
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = generator.AcceptTcpClient())
                        {
                            var stream = client.GetStream();
                            var reader = new StreamReader(stream);
                            string first = reader.ReadLine();
                            foreach (string reply in new[] { "Dir 100 0 0 0 0 0 closed 0", "Dir 100 0 0 0 0 0 closed 0", "Done" })
                            {
                                byte[] b = Encoding.ASCII.GetBytes(reply + "\n");
                                stream.Write(b, 0, b.Length);
                                reader.ReadLine();
                            }
                            // the robot has closed the connection after Done
                            lock (firstRequests) firstRequests.Add(first);
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                int port = ((System.Net.IPEndPoint)generator.LocalEndpoint).Port;
                robot.LoadProgram(WriteProgram(
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"100\" acc=\"100\" smooth=\"0\" a1=\"40\" a2=\"20\" a3=\"10\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<ExMotion Nr=\"1\" IP=\"127.0.0.1\" Port=\"" + port + "\" Scale=\"20\" Descr=\"\"/>\n" +
                    "<Store Nr=\"2\" Type=\"number\" Name=\"n\" Value=\"7\" Descr=\"\"/>"));
                robot.SetOverride(100);
                for (int run = 1; run <= 2; run++)
                {
                    robot.StartProgram();
                    // Waits until this run's connection is finished and recorded, then until the
                    // program itself has stopped.
                    TestEnvironment.WaitFor(() => { lock (firstRequests) return firstRequests.Count == run; });
                    TestEnvironment.WaitFor(() => robot.Ipo.RunState == RunState.NotRunning);
                    Assert.Equal(StopReason.PROGRAM, robot.Ipo.LastStopReason);
                    // The Joint move leaves x at 40, so x beyond 41 shows that the Dir replies
                    // moved the robot further along +x.
                    Assert.True(robot.RobotState.mat[0, 3] > 41);
                }
                // The Store after ExMotion ran, so ending on Done lets the program run on.
                Assert.Equal(7, robot.Memory.GetNumber("n"));

                robot.Ipo.SetReplayMode(ReplayMode.Repeat);
                robot.StartProgram();
                // Four recorded requests mean that Repeat restarted the program and reached
                // ExMotion twice more; the program is still running and is stopped by the user.
                TestEnvironment.WaitFor(() => { lock (firstRequests) return firstRequests.Count == 4; });
                Assert.Equal(RunState.Running, robot.Ipo.RunState);
                robot.StopProgram(StopReason.USER);
                lock (firstRequests)
                    Assert.All(firstRequests, request => Assert.StartsWith("Pos 40 20 10 ", request));
            }
            finally
            {
                generator.Stop();
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        // An arc of -90 degrees from (10, 0, 0) over the helper (0, 10, 0), its external axis the
        // slowest part (100 mm at 50 mm/s): the arc runs against the helper to (0, -10, 0) and the
        // axis arrives with it.
        [Fact]
        public void CircularOfANegativeAngleWithASlowExternalAxisEndsOnItsTarget()
        {
            var circular = new CommandCircular(new RobotState(-10, 0, 0), 100) { UseAngle = true, Angle = -90, PosHelper = new Vector3(0, 10, 0), ExtTarget = new Vector3(100, 0, 0), Successor = 1 };
            // The extra axis at index 6 gets a limit of 50, which makes it the slowest part of the
            // move.
            circular.InitJointMaxVelocities(new double[] { 0, 0, 0, 0, 0, 0, 50, 0, 0 }, 1000);
            var cp = new RobotState(10, 0, 0);
            int next = -1;
            // Interpolate returns -1 while the move is in progress and the successor index once it
            // has finished; the loop stops at the first non-negative result or after 1000 ticks of
            // 20 ms.
            for (int tick = 0; tick < 1000 && next == -1; tick++)
                next = circular.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single);

            Assert.Equal(1, next);
            Assert.Equal(0, cp.mat[0, 3], 1);
            Assert.Equal(-10, cp.mat[1, 3], 1);
            // The external axis follows ExtTarget's x, so it ends at 100 together with the arc.
            Assert.Equal(100, cp.axis[6], 1);
        }

        // A short fast arc that turns the tool by 144 degrees: the turn at 90 degrees per second
        // sets the pace, 80 cycles of 20 ms, and the arc ends with the tool on its target.
        [Fact]
        public void CircularWithASlowTurnEndsWithTheToolTurnedToItsTarget()
        {
            var circular = new CommandCircular(new RobotState(-10, 0, 0, 144, 0, 0), 1000) { UseAngle = true, Angle = 90, PosHelper = new Vector3(0, 10, 0), Successor = 1 };
            circular.InitJointMaxVelocities(new double[9], 1000);
            var cp = new RobotState(10, 0, 0);
            int next = -1, ticks = 0;
            // The counter is increased after each call, including the call that returned 1, so
            // ticks is the number of calls: 144 degrees / 90 degrees per second = 1.6 s = 80 calls
            // of 20 ms.
            for (; ticks < 1000 && next == -1; ticks++)
                next = circular.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single);

            Assert.Equal(1, next);
            Assert.Equal(80, ticks);
            double a, b, c;
            cp.mat.GetABCDeg(out a, out b, out c);
            Assert.Equal(144, a, 1);
        }

        // A linear move that only turns the tool by 90 degrees while its external axis travels 30 mm:
        // the axis moves in even steps from the first cycle on.
        [Fact]
        public void LinearTurnInPlaceMovesItsExternalAxisInEvenSteps()
        {
            var target = new RobotState(100, 0, 200, 90, 0, 0);
            target.axis[6] = 30;
            var linear = new CommandLinear(target, 100) { Successor = 1 };
            var cp = new RobotState(100, 0, 200);

            Assert.Equal(-1, linear.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single));
            // The first cycle already moves the axis by 0.6, so at even steps of 0.6 per 20 ms the
            // 30 mm take 50 cycles, which is one second.
            Assert.Equal(0.6, cp.axis[6], 3);
            int next = -1;
            for (int tick = 0; tick < 1000 && next == -1; tick++)
            {
                next = linear.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single);
                // The position stays in place while only the tool turns, so each tick checks that
                // the axis value never becomes NaN.
                Assert.False(double.IsNaN(cp.axis[6]));
            }
            Assert.Equal(1, next);
            Assert.Equal(30, cp.axis[6], 3);
        }

        // A program stopped during a timed wait and started again, which runs Init on every command,
        // waits the whole time again.
        [Fact]
        public void TimedWaitStartsAfreshWhenTheProgramIsStartedAgain()
        {
            var wait = new CommandWait(300) { Successor = 1 };
            var cp = new RobotState();
            // The first call starts the 300 ms wait; after the 400 ms pause it would be over had
            // the timer not been restarted.
            Assert.Equal(-1, wait.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single));
            System.Threading.Thread.Sleep(400);

            // Init restarts the wait, so the next call is still waiting, and only a further 400 ms
            // lets it return the successor 1.
            wait.Init(ReplayMode.Single);
            Assert.Equal(-1, wait.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single));
            System.Threading.Thread.Sleep(400);
            Assert.Equal(1, wait.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single));
        }

        [Fact]
        public void UnfinishedJointMoveByVariableTakesTheVariableAfreshWhenTheProgramIsStartedAgain()
        {
            var memory = new ProgramMemory(0);
            var home = new RobotState();
            home.axis[0] = 40;
            memory.Store(new MemoryPosition("home", home));
            // The command is built from XML without a robot, so its memory and successor are set
            // by hand.
            var joint = (CommandJoint)Read("<Program><Joint AbortCondition=\"\" Nr=\"0\" Source=\"Variable\" VariableName=\"home\" " +
                "velPercent=\"100\" acc=\"100\" smooth=\"0\" Descr=\"\"/></Program>")[0];
            joint.Memory = memory;
            joint.Successor = 1;
            var cp = new RobotState();
            // The first tick reads home with axis 0 at 40 and starts moving toward it.
            Assert.Equal(-1, joint.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single));

            home.axis[0] = -40;
            memory.Store(new MemoryPosition("home", home));
            // After home is stored again with -40 and Init has run, the move must reach -40, so
            // the variable is read anew rather than kept from the first start.
            joint.Init(ReplayMode.Single);
            for (int i = 0; i < 1000 && joint.Interpolate(TimeSpan.FromMilliseconds(20), 1, ref cp, ReplayMode.Single) == -1; i++) { }
            Assert.Equal(-40, cp.axis[0], 6);
        }

        [Fact]
        public void MalformedProgramIsRefusedAndLeavesNoProgram()
        {
            RobotMaster robot = AddRobot("Cartesian");
            try
            {
                robot.Ipo.flagReallySilent = true;
                // A Loop without its EndLoop makes the program malformed.
                string file = WriteProgram(@"
<Loop Nr=""0"" Mode=""Count"" Times=""2"" Descr=""""/>
<Wait Nr=""1"" Type=""Time"" Seconds=""0.1"" Descr=""""/>");

                robot.LoadProgram(file);

                // The refused load leaves no program loaded and an empty name, and StartProgram
                // then leaves the robot not running.
                Assert.False(robot.Ipo.IsProgramLoaded);
                Assert.Equal("", robot.Ipo.MainProgramName);
                robot.StartProgram();
                Assert.Equal(RunState.NotRunning, robot.Ipo.RunState);
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }
    }
}
