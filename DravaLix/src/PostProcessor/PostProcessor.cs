/*
 * Converts an XML list of robot moves into robot program text by filling text templates. Init
 * reads each template file from a fixed data directory into a string field. Process then reads the
 * XML and, for each Linear, Joint or Wait element, stores its attributes in the position, joint,
 * speed and wait fields and sets baseString to a template. WriteLine replaces the ??name??
 * placeholders in baseString with those fields and writes the result to outStream. Init has to run
 * before Process, because Process only uses the template strings, and with empty templates the
 * output file stays empty.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace PostProcessor
{
    public class PostProcessor
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Opened by Process for the target file; each WriteLine call writes its filled template
        /// here.
        /// </summary>
        StreamWriter outStream;
        /// <summary>
        /// Number of WriteLine calls in the current Process run, header and footer included;
        /// Process compares it with maxLenght.
        /// </summary>
        private int cnt;
        /// <summary>
        /// WriteLine splits on the characters of this string, so a ??name?? placeholder uses four
        /// '?' characters in all.
        /// </summary>
        private string separator = "??";

        /// <summary>
        /// Templates filled by Init. Each line read ends with Environment.NewLine, so every
        /// template writes whole lines.
        /// </summary>
        private string strHeader = "";
        private string strFooter = "";
        private string strLinear = "";
        private string strRelative = "";
        private string strJoint = "";
        private string strDOut = "";
        private string strWhileStart = "";
        private string strWhileEnd = "";
        private string strWait = "";
        private string strMoTypeLinear = "";
        private string strMoTypeJoint = "";
        private string strVelMms = "";
        private string strVelPer = "";

        /// <summary>
        /// Values for the x, y, z, a, b and c placeholders, overwritten by each Linear element. A
        /// missing attribute becomes null, which WriteLine appends as nothing.
        /// </summary>
        private string posX = "1200.0";
        private string posY = "300.0";
        private string posZ = "1000.0";
        private string posA = "0.0";
        private string posB = "0.0";
        private string posC = "0.0";
        /// <summary>
        /// Values for the a1 to a6 placeholders; WriteLine reads only the first six slots.
        /// </summary>
        private string[] joints = new string[8];
        /// <summary>
        /// Last speeds written. They are compared as strings, so "100" after "100.0" counts as a
        /// change and writes a new speed line.
        /// </summary>
        private string velmms = "0.0";
        private string velpercent = "0.0";

        private string progName = "myProgName";
        private string waitTimeSec = "0.0";

        /// <summary>
        /// Move type last written; a move-type template is written only when an element's kind
        /// differs from this value.
        /// </summary>
        private Kinematic.MotionType moType = Kinematic.MotionType.Replay;
        /// <summary>
        /// The template WriteLine fills next. WriteLine cuts consumed text off its front, so after
        /// a call it holds only the literal text after the last placeholder.
        /// </summary>
        private string baseString = "";
        /// <summary>
        /// Process aborts once cnt exceeds this value.
        /// </summary>
        private int maxLenght = 2500;


        public PostProcessor()
        {

        }

        public void Init()
        {
            log.Info("Initializing PostProcessor..");
            string ppname = "ReisRSV";
            // InitString and the reads below append, so every template is cleared first and
            // calling Init again does not duplicate their text.
            strHeader = strFooter = strLinear = strRelative = strJoint = strDOut = "";
            strWhileStart = strWhileEnd = strWait = strMoTypeLinear = strMoTypeJoint = strVelMms = strVelPer = "";
            // Relative path, so it is resolved against the process's current working directory.
            string dirBase = @"..\..\Data\PostProcessors\";
            string fn;
            dirBase += (ppname + "/");
            try
            {
                // InitString only logs a read failure, so a missing file among these eight leaves
                // its template empty and Init carries on.
                InitString(ref strHeader, "Header.txt");
                InitString(ref strFooter, "Footer.txt");
                InitString(ref strLinear, "CommandLinear.txt");
                InitString(ref strJoint, "CommandJoint.txt");
                InitString(ref strMoTypeLinear, "CommandMoTypeLinear.txt");
                InitString(ref strMoTypeJoint, "CommandMoTypeJoint.txt");
                InitString(ref strVelMms, "CommandVelMms.txt");
                InitString(ref strVelPer, "CommandVelPercent.txt");

                // These five files are read inline, so any one that cannot be read jumps to the
                // catch and makes Init fail.
                fn = "CommandRelative.txt";
                StreamReader s = new StreamReader(dirBase + fn);
                while (!s.EndOfStream)
                {
                    strRelative += s.ReadLine() + Environment.NewLine;
                }
                s.Close();

                fn = "CommandDOut.txt";
                s = new StreamReader(dirBase + fn);
                while (!s.EndOfStream)
                {
                    strDOut += s.ReadLine() + Environment.NewLine;
                }
                s.Close();

                fn = "CommandWhileStart.txt";
                s = new StreamReader(dirBase + fn);
                while (!s.EndOfStream)
                {
                    strWhileStart += s.ReadLine() + Environment.NewLine;
                }
                s.Close();

                fn = "CommandWhileEnd.txt";
                s = new StreamReader(dirBase + fn);
                while (!s.EndOfStream)
                {
                    strWhileEnd += s.ReadLine() + Environment.NewLine;
                }
                s.Close();

                fn = "CommandWait.txt";
                s = new StreamReader(dirBase + fn);
                while (!s.EndOfStream)
                {
                    strWait += s.ReadLine() + Environment.NewLine;
                }
                s.Close();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not init PostProcessor: {0}", ex.Message);
                // The new exception has only a generic message; the original error text is only in
                // the log.
                throw new Exception("Could not init PostProcessor. See log for details.");
            }
        }

        public void Process(string fnp, string fnt)
        {
            log.InfoFormat("convert from {0} to {1}", fnp, fnt);
            // Without these resets, a second Process call on the same instance would skip the
            // opening move-type and speed lines.
            cnt = 0;
            moType = Kinematic.MotionType.Replay;
            velmms = null;
            velpercent = null;
            try
            {
                // The target file is created or overwritten before the XML is opened, so an
                // unreadable input still leaves an empty or partial output file.
                outStream = new StreamWriter(fnt);
                XmlTextReader reader = new XmlTextReader(fnp);
                // With no resolver, external DTDs or entities that the input refers to are not
                // fetched.
                reader.XmlResolver = null;
                baseString = strHeader;
                WriteLine();

                // MoveToContent stops on the root element, and the loop's first Read steps past
                // it, so the root's own name is never matched.
                reader.MoveToContent();

                while (reader.Read())
                {
                    // cnt counts template writes, header included, and is checked before each XML
                    // node is read. The exception goes to the catch below, which logs and rethrows it.
                    if (cnt > maxLenght)
                    {
                        throw new Exception("error: more than command lines than supported");
                    }
                    // Only start tags are handled; end tags, text and elements with other names
                    // write nothing.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Linear")
                        {

                            // moType is reset at the start of each Process call, so the first
                            // move of every conversion gets a move-type line.
                            if (moType != Kinematic.MotionType.CartBase)
                            {
                                // move type has changed
                                baseString = strMoTypeLinear;
                                WriteLine();
                                moType = Kinematic.MotionType.CartBase;
                            }
                            // GetAttribute returns null when the attribute is absent; null equals
                            // the reset velmms, so a Linear without vel writes no speed line.
                            string vel = reader.GetAttribute("vel");

                            // velmms is reset at the start of each Process call, so the first
                            // Linear with a vel value gets a speed line.
                            if (vel != velmms)
                            {
                                baseString = strVelMms;
                                velmms = vel;
                                WriteLine();
                            }

                            posX = reader.GetAttribute("x");
                            posY = reader.GetAttribute("y");
                            posZ = reader.GetAttribute("z");
                            posA = reader.GetAttribute("a");
                            posB = reader.GetAttribute("b");
                            posC = reader.GetAttribute("c");
                            baseString = strLinear;
                            WriteLine();
                        }
                        if (reader.Name == "Joint")
                        {

                            if (moType != Kinematic.MotionType.Joint)
                            {
                                // move type has changed
                                baseString = strMoTypeJoint;
                                WriteLine();
                                moType = Kinematic.MotionType.Joint;

                            }
                            // Handled like vel for Linear moves: a speed line is written only when
                            // the string differs from the last one written.
                            string vel = reader.GetAttribute("velPercent");

                            if (vel != velpercent)
                            {
                                velpercent = vel;
                                baseString = strVelPer;
                                WriteLine();
                            }


                            joints[0] = reader.GetAttribute("a1");
                            joints[1] = reader.GetAttribute("a2");
                            joints[2] = reader.GetAttribute("a3");
                            joints[3] = reader.GetAttribute("a4");
                            joints[4] = reader.GetAttribute("a5");
                            joints[5] = reader.GetAttribute("a6");
                            baseString = strJoint;
                            WriteLine();
                        }
                        // Wait writes its template without changing moType or the speeds, so the
                        // next move does not repeat its type or speed line.
                        if (reader.Name == "Wait")
                        {
                            // The wait template writes the time with the placeholder ??waitTimeSec??.
                            waitTimeSec = reader.GetAttribute("Seconds");
                            baseString = strWait;
                            WriteLine();
                        }
                    }
                }

                // The footer closes the program, after the last command.
                baseString = strFooter;
                WriteLine();

                // The reader is closed and the writer is flushed only on success; on an exception,
                // control goes straight to the catch.
                reader.Close();
                outStream.Flush();
                outStream.Close();
                log.InfoFormat("Finished writing {0} lines", cnt);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not export file: {0}", ex.Message);
                throw new Exception("Could not export file. See log for details.", ex);
            }
        }


        /// <summary>
        /// Builds the output from left to right. Each pass appends the literal text before the next
        /// placeholder and that placeholder's value, then cuts both off baseString; when no '?' is
        /// left, the rest is appended and the line is written as one piece.
        /// </summary>
        private void WriteLine()
        {
            string line = "";
            while (baseString.Count() > 0)
            {
                string [] sp = baseString.Split(separator.ToCharArray());

                // More than one piece means a '?' is still present. sp[1] is the empty piece
                // between the two opening '?' characters, so sp[2] holds the placeholder name.
                if (sp.Count() > 1)
                {
                    line += sp[0];

                    // A name not in this chain appends nothing, so its placeholder is dropped from
                    // the output.
                    if (sp[2] == "x")
                    {
                        line += posX;
                    }
                    else if (sp[2] == "y")
                    {
                        line += posY;
                    }
                    else if (sp[2] == "z")
                    {
                        line += posZ;
                    }
                    else if (sp[2] == "a")
                    {
                        line += posA;
                    }
                    else if (sp[2] == "b")
                    {
                        line += posB;
                    }
                    else if (sp[2] == "c")
                    {
                        line += posC;
                    }
                    else if (sp[2] == "velmms")
                    {
                        line += velmms;
                    }
                    else if (sp[2] == "velpercent")
                    {
                        line += velpercent;
                    }
                    else if (sp[2] == "a1")
                    {
                        line += joints[0];
                    }
                    else if (sp[2] == "a2")
                    {
                        line += joints[1];
                    }
                    else if (sp[2] == "a3")
                    {
                        line += joints[2];
                    }
                    else if (sp[2] == "a4")
                    {
                        line += joints[3];
                    }
                    else if (sp[2] == "a5")
                    {
                        line += joints[4];
                    }
                    else if (sp[2] == "a6")
                    {
                        line += joints[5];
                    }
                    else if (sp[2] == "programName")
                    {
                        line += progName;
                    }
                    else if (sp[2] == "waitTimeSec")
                    {
                        line += waitTimeSec;
                    }

                    // Example: for "LIN ??x??,1" the pieces are "LIN ", "", "x", "", ",1", so
                    // newStart = 4 + 1 + 4 = 9 and the next pass works on ",1".
                    int newStart = sp[0].Count();
                    newStart += sp[2].Count();
                    newStart += 4;

                    baseString = baseString.Substring(newStart);
                }
                else
                {
                    // No '?' is left, so the rest is literal text and the loop ends.
                    line += baseString;
                    break;
                }
            }


            // No newline is added here; line breaks come from the template text. Flushing after
            // each call puts every template on disk as soon as it is written.
            outStream.Write(line);
            outStream.Flush();
            cnt++;
        }

        /// <summary>
        /// Appends each line of the named template file to res, each followed by
        /// Environment.NewLine. A failure is only logged, so res keeps whatever was appended before
        /// it; Init clears res first.
        /// </summary>
        private void InitString(ref string res, string filename)
        {
            string ppname = "ReisRSV"; 
            string dirBase = @"..\..\Data\PostProcessors\";
            dirBase += (ppname + "/");
            dirBase += filename;
            try
            {
                StreamReader s = new StreamReader(dirBase);
                while (!s.EndOfStream)
                {
                    res += s.ReadLine() + Environment.NewLine;
                }
                s.Close();
            }
            catch (Exception)
            {
                log.ErrorFormat("Could not init PostProcessor file: {0}", filename);
            }
        }
    }
}
