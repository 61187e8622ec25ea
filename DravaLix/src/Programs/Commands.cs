using DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Programs
{
    /// <summary>
    /// This commands call an external motion generator, e.g. a leader measurement paddle, to control the robot motion during runtime
    /// </summary>
    public class CommandExternalMotion : Command
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public string serverAdr;        // IP Adress of external server
        public int port;                    // Port of external motion generator
        public double scale;                // Scaling factor; 0 is no motion at all; 100 is maximum motion with 100 mm/s
        bool connected;                 // Connection established
        bool done;                      // Status done (turned true by external device)
        System.Net.Sockets.TcpClient client;    // Connection.
        System.Net.Sockets.NetworkStream stream;
        System.Threading.Thread commThread;     // Thread for communication with external motion generator
        bool toQuit;                        // Signal to stop communication thread
        RobotState lastPos;             // Last position of robot. Is used for communication in each iteration
        double[] motion;                // Motion signals.
        int digitalOut;                 // Digital output as value for Backpack-IO-Modul
        string gripperState = "Closed"; // State of gripper
        DateTime lastRead = DateTime.Now; // Time when last successfull message from external motion gernerator was received. 
        public CommandExternalMotion() {
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
            connected = false;
            done = false;
            motion = new double[6];
            digitalOut = 0;
            valid = false;
        }
        public CommandExternalMotion(XmlTextReader reader, bool silent)
        {
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
            ReadXML(reader, silent);            
        }
        /// <summary>
        /// Initialization of external source
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (!connected)
                {
                    client = new System.Net.Sockets.TcpClient(serverAdr, port);
                    stream = client.GetStream();
                    connected = true;

                    string msg = "Successfull connection with " + serverAdr;
                    log.Info(msg);
                }
                if (commThread == null || !commThread.IsAlive)
                {
                    toQuit = false;
                    commThread = new System.Threading.Thread(commLoop);
                    commThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    commThread.Name = "ExternalCommLoop";
                    CultureInfo ci = new System.Globalization.CultureInfo("en-US");
                    commThread.CurrentCulture = ci;
                    commThread.Start(this);
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Thread Loop for background communication with external motion generator
        /// </summary>
        /// <param name="Context"></param>
        static void commLoop(object Context)
        {
            int ts = 100;
            // Runs on its own thread and exchanges one request and one reply about every 100 ms,
            // so the robot side only ever reads the latest copied values. The thread ends when
            // toQuit is set, the connection drops, or any exchange throws.
            CommandExternalMotion context = (CommandExternalMotion)Context;
            // Thread-local copies are filled without holding the lock and copied to the command in
            // one locked step below. They start at zero, so until the first valid reply the robot
            // gets zero motion and all four outputs off.
            double[] rMotion = new double[6]; string gripperState = "closed"; int digitalOut = 0; System.DateTime lastRead = System.DateTime.Now;
            
            while (!context.toQuit)
            {
                if (!context.connected) break;
                // Nothing is sent before Interpolate has stored a first robot position. The zero
                // copies are still written back in every pass.
                if (context.lastPos != null)
                {
                    try
                    {
                        string vel = "3.0";
                        string C = vel; string B = vel; string A = vel; string z = vel; string y = vel; string x = vel; float val;

                        // Send last robot position
                        val = context.lastPos.mat[0, 3]; x = val.ToString("0.#");
                        val = context.lastPos.mat[1, 3]; y = val.ToString("0.#");
                        val = context.lastPos.mat[2, 3]; z = val.ToString("0.#");
                        A = (context.lastPos.A). ToString("0.##");
                        B = (context.lastPos.B).ToString("0.##");
                        C = (context.lastPos.C).ToString("0.##");
                        string dout = "5";
                        // The request has the form "Pos x y z A B C 5\n". It holds translation in
                        // one decimal place, angles in two, and a fixed trailing field of 5.
                        string line = "Pos " + x + " " + y + " " + z + " " + A + " " + B + " " + C + " " + dout + "\n";

                        // Keeps the decimal point a dot whatever culture formatted the numbers.
                        line = line.Replace(",", ".");
                        Byte[] data;
                        {                            
                            // Turn into ASCII codes
                            data = System.Text.Encoding.ASCII.GetBytes(line);
                            context.stream.Write(data, 0, data.Length);                            
                        }

                        // Receive answer
                        data = new Byte[1024];
                        String responseData = String.Empty;
                        Int32 bytes = 0;
                        {                            
                            Byte[] headerData = new byte[1];
                            while (true)
                            {
                                int read = context.stream.Read(headerData, 0, 1);
                                if (read <= 0) throw new System.IO.IOException("Connection closed by external motion generator");
                                // Reads one byte at a time until a newline ends a non-empty reply.
                                // That newline is not stored.
                                if (bytes > 0 && headerData[0] == '\n') break;
                                // Bytes below '0' (whitespace, CR, LF and other control bytes) are
                                // skipped before the first stored byte, so a leftover line end
                                // from the previous reply does not produce an empty message.
                                if (bytes == 0) if (headerData[0] < 48) continue;
                                // A reply longer than the 1024-byte buffer is treated as a broken
                                // link and closes the connection.
                                if (bytes >= data.Length) throw new System.IO.IOException("Message from external motion generator exceeds " + data.Length + " bytes");
                                data[bytes] = headerData[0]; bytes++;
                            }
                            context.stream.Flush();
                        }

                        // Read motion command
                        string[] words = System.Text.Encoding.ASCII.GetString(data, 0, bytes).Split(' ');
                        // A reply of "Done" ends the external motion. The connection is closed
                        // under the lock so Interpolate sees done and connected change together,
                        // and the loop ends before the copy below could undo the zeroed motion.
                        if (words[0].Equals("Done"))
                        {
                            lock (context)
                            {
                                context.done = true;
                                context.CloseConnection();
                            }
                            break;
                        }
                        else
                        {
                            // A "Dir" reply must have nine words: "Dir", six motion values, the
                            // gripper state and an integer for the outputs. Fewer words or a value
                            // that does not parse throws, which closes the connection.
                            if (words[0].Equals("Dir"))
                            {                                
                                context.done = false;

                                for (int i = 0; i < 6; i++)
                                {
                                    // Parses with the thread culture, which is set to en-US in
                                    // Initialize, so a dot is the decimal separator.
                                    rMotion[i] = Double.Parse(words[i + 1]);
                                    // Saturate
                                    if (rMotion[i] > 100) rMotion[i] = 100;
                                    // Values are clamped to -100..100 and are read as a percentage
                                    // of the scale. 150 becomes 100, and -250 becomes -100.
                                    if (rMotion[i] < -100) rMotion[i] = -100;
                                }
                                gripperState = words[7];
                                digitalOut = Int32.Parse(words[8]);                               
                                // Only a valid "Dir" reply moves the timestamp that Interpolate
                                // uses to detect a silent generator.
                                lastRead = DateTime.Now;
                            }
                            else
                            {
                                // Any other reply is ignored, and the previous motion values stay
                                // in effect.
                                log.DebugFormat("flush");
                                context.stream.Flush();
                            }
                        }
                    }
                    catch (System.Net.Sockets.SocketException e)
                    {
                        context.CloseConnection();
                        log.Error(e.Message);
                        break;
                    }
                    catch (System.Exception e)
                    {
                        context.CloseConnection();
                        log.Error(e.Message);
                        break;
                    }
                }

                // Copy temporary data back to class for motion generation
                lock (context)
                {
                    // Turns the percentage into a factor from -1 to 1. 50 becomes 0.5.
                    for (int i = 0; i < 6; i++) context.motion[i] = rMotion[i] / 100;
                    context.gripperState = gripperState;
                    context.digitalOut = digitalOut;
                    context.lastRead = lastRead;
                }
                System.Threading.Thread.Sleep(ts);
            }
        }
        public void CloseConnection()
        {
            connected = false;
            // Motion is zeroed at once, so a later Interpolate call does not keep applying the
            // last direction.
            for (int i = 0; i < 6; i++) motion[i] = 0.0;
            toQuit = true;
            stream.Close();
            client.Close();
        }
        /// <summary>
        /// Dispose function. Is called when leaving program to finish threads propperly
        /// </summary>
        public void Dispose()
        {
            toQuit = true;
            while (commThread.ThreadState == System.Threading.ThreadState.Running)
                commThread.Abort();
        }
        /// <summary>
        /// The connection and communication thread must exist before the base initialisation runs.
        /// A failed connect throws out of Init.
        /// </summary>
        public override void Init(ReplayMode mode)
        {
            Initialize();
            base.Init(mode);
        }
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            // Fast replay skips the external motion completely.
            if (mode == ReplayMode.Fast) return Successor;

            // done is reset before returning so that the next run of this command waits for a new
            // "Done". That run (Repeat's next pass or a loop's) finds no pose and connects again.
            if (done)
            {
                done = false;
                lastPos = null;
                log.InfoFormat("External Motion is done. Proceeding with program");
                return Successor;
            }

            if (!connected && lastPos == null) Initialize();
            if (!connected) {
                log.Error("ExtMotion not connected");
                DataTypes.ComCentral.ShowErrorMessage("No connection to external motion generator. Aborting program.", "Error");
                throw (new System.Exception("Connection to external motion generator missing. Program abort."));            
            }

            // Published for the communication thread, which sends it with the next request.
            lastPos = new RobotState(cp); // Current position of robot is send to extMotion controller

            lock (this)
            {
                // If no valid "Dir" has arrived for more than 500 ms, the robot holds position for
                // this cycle. The timer is reset, so the error is logged at most about every 500
                // ms rather than on every cycle.
                TimeSpan timePast = DateTime.Now - lastRead;
                if (timePast.TotalMilliseconds > 500)
                {
                    // No message received for 500ms. Connection broke down.
                    log.ErrorFormat("ExtMotion does not receive feedback in time ({0})!", timePast.TotalMilliseconds);
                    lastRead = DateTime.Now; // reset timer
                    return -1; // Wait until new message is received
                }

                // Calculate new position based on motion signals
                cp.mat[0, 3] += (float)(motion[0] * scale * ovr * dt.TotalMilliseconds / 1000);
                cp.mat[1, 3] += (float)(motion[1] * scale * ovr * dt.TotalMilliseconds / 1000);
                cp.mat[2, 3] += (float)(motion[2] * scale * ovr * dt.TotalMilliseconds / 1000);

               // Of the rotations only B is changed, from motion[4]. motion[3] and motion[5] are
               // received but not applied here, and the rotation matrix is rebuilt from A, B and
               // C.
               cp.B += motion[4] * scale * ovr * dt.TotalMilliseconds / 1000;
               cp.mat.ABCToMatrix((float)cp.A, (float)cp.B, (float)cp.C);

                // Digital Out 10 and 11 are set to send message to external motion generator that data are send 
                cp.digitalOut[11] = true;
                // The comparison is case-sensitive, so only exactly "open" sets output 10.
                if (gripperState == "open")
                    cp.digitalOut[10] = true;
                else
                    cp.digitalOut[10] = false;
                // digitalOut variable contains the first 4 digital ouputs
                int dO = digitalOut;
                if (dO % 2 == 1) cp.digitalOut[0] = true; else cp.digitalOut[0] = false;
                dO = dO / 2;
                if (dO % 2 == 1) cp.digitalOut[1] = true; else cp.digitalOut[1] = false;
                dO = dO / 2;
                if (dO % 2 == 1) cp.digitalOut[2] = true; else cp.digitalOut[2] = false;                
                dO = dO / 2;
                if (dO % 2 == 1) cp.digitalOut[3] = true; else cp.digitalOut[3] = false;                
            }
            // Stays on this command until the generator reports "Done".
            return -1;
        }
        /// <summary>
        /// Read external motion command from XML. 
        /// </summary>
        /// <param name="reader">XML reader with open file</param>
        /// <param name="silent">Suppress info logging</param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Resets the runtime state so a reloaded command starts unconnected.
            connected = false;
            done = false;
            motion = new double[6];
            valid = false;
            try
            {                
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                serverAdr = reader.GetAttribute("IP");
                port = Int32.Parse(reader.GetAttribute("Port"), CultureInfo.InvariantCulture);
                scale = Double.Parse(reader.GetAttribute("Scale"), CultureInfo.InvariantCulture);                
                // A negative scale is rejected, and a scale above 100 is clamped to 100 mm/s. Any
                // parse failure is only logged and leaves valid false; unlike the other commands,
                // nothing is rethrown.
                if (scale < 0) throw new Exception("ExternalMotion: negative scale not allowed!");
                else if (scale > 100) 
                {
                    scale = 100;
                    if (!silent) log.Info("ExternalMotion: Scale reduced to 100 mm/s");
                }
                Description = reader.GetAttribute("Descr");
                if (!silent) log.InfoFormat("External Motion read: Server {0}:{1}", serverAdr, port);
                valid = true;
            }
            catch
            {
                log.ErrorFormat("Could not read ExternalMotion command correctly (line {0})", reader.LineNumber);                
            }
            if (Description == null) Description = "";
        }
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("ExMotion");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("IP", serverAdr);
                writer.WriteAttributeString("Port", port.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Scale", scale.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);                
                writer.WriteEndElement();
                return (true);
            }
            catch (Exception) { return (false); }
        }
        public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
        {
            int cnt = 0;
            // Values are written with the current culture, which WriteProgram sets to the invariant
            // one, and only the description is escaped.
            string s = "\t<ExMotion Nr=\"" + cmdNr.ToString() + "\" IP=\"" + serverAdr + "\" Port=\"" + port.ToString() + "\" Scale=\"" + scale.ToString() + "\" Descr=\"" + EscapeXml(Description) + "\" />";

            sw.WriteLine(s);
            // Writes the rest of the chain recursively and returns how many commands were written,
            // this one included.
            if (Successor > 0) cnt = cmdList[Successor].WriteXML(cmdList, sw);
            cnt++;
            return cnt;
        }
    }

    /// <summary>
    /// Command to address gripper integrated on robot. Gripper state will be stored in current robot position
    /// for further processing.<br/>
    /// 0 == ClosedAndEmpty<br/>
    /// 1 == OpenAndEmpty<br/>
    /// 2 == ClosedAndEquipped<br/>
    /// 3 == OpendAndEquipped
    /// </summary>
    public class CommandGripper : Command
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The value is copied unchanged into the robot state. The summary above the class lists
        /// codes 0–3.
        /// </summary>
        public int targetPos;  // 0: Gripper is open; 1: Gripper is closed

        public CommandGripper()
        { targetPos = 0; }
        
        public CommandGripper(int targetPosition)
        { valid = true; targetPos = targetPosition; Description = ""; }

        public CommandGripper(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            // Fast replay skips setting the gripper.
            if (mode  == ReplayMode.Fast) return Successor;

            cp.gripperState = targetPos;
            return Successor;
        }
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            targetPos = 0;
            Description = "";
            try
            {                
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                targetPos = Int32.Parse(reader.GetAttribute("Position"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                if (!silent) log.InfoFormat("line {0} - Gripper: {1} - {2}", reader.LineNumber, targetPos, Description);
                valid = true;
            }
            catch
            {
                string s = "Could not read Gripper command correctly (line ";
                // The reported line is the reader's line number minus 4.
                s += (reader.LineNumber - 4).ToString();
                s += ")";
                log.ErrorFormat(s);
                // Unlike ExternalMotion, a failed read is rethrown, which aborts loading.
                throw (new System.Exception(s));
            }
            if (Description == null) Description = "";
        }
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Gripper");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Position", targetPos.ToString(CultureInfo.InvariantCulture));                            
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return (true);
            }
            catch (Exception) { return (false); }
        }
        public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
        {
            log.InfoFormat("- {0}: Gripper", cmdNr);
            int cnt = 0;

            string s = "\t<Gripper Nr=\"" + cmdNr.ToString() + "\" Position=\"" + targetPos.ToString() + "\" Descr=\"" + EscapeXml(Description) + "\"";
            if (flagDebugSuccessor) s += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            s += "/>";
            sw.WriteLine(s);
            if (Successor > 0) cnt = cmdList[Successor].WriteXML(cmdList, sw);
            cnt++;
            return cnt;
        }
        /// <summary>
        /// Create string output describing the command (Nr, position, predecessor, successor )
        /// </summary>
        /// <returns>String desriing command</returns>
        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Grip: Before " + Predecessor.ToString() + "        After " + Successor.ToString();
        }
    }

    /// <summary>
    /// If-Then-Else command. Evaluates a boolean condition and branches into the then or the else part of the program.
    /// </summary>
    public class CommandIf : Command
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public BooleanLogicParser.BooleanLogicParserFrontend booleanParser;

        /// <summary>
        /// Set after the first write, so a later WriteXML call adds only this command to the count
        /// and prints nothing.
        /// </summary>
        bool writtenFlag;
        public string expression = "";
        private bool firstTime = true;
        public CommandIf()
        { Successor = -2; Successor2 = -2; Successor3 = -2; valid = false; booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend(); }

        public CommandIf(XmlTextReader reader, bool silent)
        {
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
            booleanParser = new BooleanLogicParser.BooleanLogicParserFrontend();
            ReadXML(reader, silent);
        }
        /// <summary>
        /// Init is called before running through program
        /// </summary>
        public override void Init(ReplayMode mode)
        {
            // Ensures that a rerun starts by evaluating the condition, even if the last run ended
            // between the two calls.
            firstTime = true;
            base.Init(mode);
        }
        /// <summary>
        /// Evaluates the condition and returns the first command of the then or else part
        /// </summary>
        /// <param name="dt">ms of time</param>
        /// <param name="ovr">velocity of interpolator</param>
        /// <param name="cp">current robot position <see cref="DataTypes.RobotState"/></param>
        /// <returns>-1 remains on this command; -2 this command is done; >= 0 number of next command</returns>
        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            // Each visit takes two calls. The first evaluates the condition and jumps to the start
            // of the then branch (Successor2) or the else branch (Successor3). The second call,
            // made when a branch leads back here, continues with Successor and re-arms the
            // evaluation.
            if (firstTime)
            {
                firstTime = false;
                // The parser reads the same memory as this command, so the condition sees the
                // current program variables.
                booleanParser.Memory = this.Memory;
                bool result = booleanParser.GetCurrentResult(Memory, cp.digitalIn, DataTypes.GlobalSignalsSingleton.Instance.GetSignals(), cp);
                if (result)
                    return Successor2;
                else
                    return Successor3;
            }
            else
            {
                firstTime = true;
                return Successor;
            }
        }
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            Description = "";
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                expression = reader.GetAttribute("Condition");
                // An expression the parser rejects throws here and is reported as a read error.
                booleanParser.SetExpression(expression);
                Description = reader.GetAttribute("Descr");
                if (!silent) log.InfoFormat("line {0} - If: {1} Descr: {2}", reader.LineNumber, expression, Description);
                valid = true;
            }
            catch
            {
                string s = "Could not read If-Then-Else command correctly (line ";
                s += (reader.LineNumber - 4).ToString();
                s += ")";
                log.ErrorFormat(s);
                throw (new System.Exception(s));
            }
            if (Description == null) Description = "";
        }
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("If");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Condition", expression);
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return (true);
            }
            catch (Exception) { return (false); }
        }

        public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
        {
            int[] cnt = { 0, 0, 0 };
            string s;
            if (!writtenFlag)
            {
                writtenFlag = true;
                s = "<If Nr=\"" + cmdNr.ToString() + "\" Condition=\"" + EscapeXml(expression) + "\" Descr=\"" + EscapeXml(Description) + "\"";
                if (flagDebugSuccessor) s = s + " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                s += "/>";
                sw.WriteLine(s);
                // The output is the If element, then the then branch, Else, the else branch,
                // EndIf, and finally the commands after the block. A successor of 0 or below
                // writes nothing for that part.
                if (Successor2 > 0) cnt[0] = cmdList[Successor2].WriteXML(cmdList, sw);
                s = "<Else/>";
                sw.WriteLine(s);
                if (Successor3 > 0) cnt[1] = cmdList[Successor3].WriteXML(cmdList, sw);
                s = "<EndIf/>";
                sw.WriteLine(s);
                if (Successor > 0) cnt[2] = cmdList[Successor].WriteXML(cmdList, sw);
                // Cleared again once the block is written, so the next save writes it too. Only
                // this outer call clears it: both branches lead back to the If, and those nested
                // calls must keep skipping it.
                writtenFlag = false;
            }
            // The count is this command plus the commands written in each branch and after the
            // block.
            return 1 + cnt[0] + cnt[1] + cnt[2];
        }

        /// <summary>
        /// Create string output describing the command (Nr, position, predecessor, successor )
        /// </summary>
        /// <returns>String desriing command</returns>
        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " If:    " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0") + "  " + Successor2.ToString("##0") + "  " + Successor3.ToString("##0");
        }
    }
}
