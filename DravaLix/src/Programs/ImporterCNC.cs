/*
 * Converts a simple G-code style text file into a robot program. ReadFile scans the lines and
 * turns linear moves (G1), offsets (G92) and the M100/M101 switch commands into entries of three
 * parallel lists. WriteXMLFile then replays those lists into an Interpolator as linear moves and
 * digital output changes and saves the result. ReadFile must run first, since both methods work
 * only through the shared lists and the modal position, feed and offset fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using log4net;
using System.Reflection;

using DataTypes;

namespace Programs
{
    class ImporterCNC
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // vectors representing nodes
        private List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// Parallel to points: vel holds the feed in force for each entry and process says what the
        /// entry is, 0 for a move, 1 for M100 and 2 for M101; every add appends to all three lists
        /// together, so they keep the same length.
        /// </summary>
        private List<float> vel = new List<float>();
        private List<int> process = new List<int>();
        /// <summary>
        /// Modal state: axes and feed missing from a G1 line keep the value from an earlier line.
        /// </summary>
        private Vector3 lastPoint = new Vector3();
        /// <summary>
        /// Set by G92 and added to every later move; moves already stored are not shifted.
        /// </summary>
        private Vector3 offset = new Vector3(0.0f, 0.0f, 0.0f);
        private float lastVel;

        public int ReadFile(string fn)
        {
            int nrCmds = 0;
            try
            {
                // The lists restart empty on each call, while lastPoint, lastVel and offset carry
                // over from any earlier file read by the same instance.
                points = new List<Vector3>();
                vel = new List<float>();
                process = new List<int>();
                StreamReader sr = new StreamReader(fn);
                string currentLine = "";
                while (sr.Peek() >= 0)
                {
                    currentLine = sr.ReadLine();
                    // Only leading spaces are removed; the command codes are matched
                    // case-sensitively as prefixes, in the order checked below.
                    currentLine = currentLine.TrimStart(' ');
                    if (currentLine.StartsWith("G1"))
                    {
                        parseLineLinear(currentLine);
                    }
                    else if (currentLine.StartsWith("G92"))
                    {
                        parseLineOffset(currentLine);
                    }
                    else if (currentLine.StartsWith("M100"))
                    {
                        parseLineOnOff(currentLine);
                    }
                    else if (currentLine.StartsWith("M101"))
                    {
                        parseLineOnOff(currentLine);
                    }
                    // Counts every line read, recognised or not.
                    nrCmds++;
                }
                log.InfoFormat("CNC Import: parsed {0} lines", nrCmds);
            }
            catch (Exception e)
            {
                // A parse error, such as a token "Xabc", stops reading at that line; entries
                // stored so far stay in the lists, and the count covers only the lines finished
                // before it.
                log.ErrorFormat("Error while reading CNC program: {0}", e.Message);
            }

            return nrCmds;
        }
        private void parseLineLinear(string line)
        {
            String[] splits;
            // Tokens are split on single spaces, and each token starting with X, Y, Z or F in
            // either case updates the matching modal value from the rest of the token.
            splits = line.Split(' ');
            int count = splits.Length;
            bool flagPosition = false;
            for (int i = 0; i < count; i++)
            {
                if (splits[i].StartsWith("x") || splits[i].StartsWith("X"))
                {
                    string val = splits[i].Substring(1);
                    lastPoint.x = float.Parse(val, CultureInfo.InvariantCulture);
                    flagPosition = true;
                }
                if (splits[i].StartsWith("y") || splits[i].StartsWith("Y"))
                {
                    string val = splits[i].Substring(1);
                    lastPoint.y = float.Parse(val, CultureInfo.InvariantCulture);
                    flagPosition = true;
                }
                if (splits[i].StartsWith("z") || splits[i].StartsWith("Z"))
                {
                    string val = splits[i].Substring(1);
                    lastPoint.z = float.Parse(val, CultureInfo.InvariantCulture);
                    flagPosition = true;
                }
                if (splits[i].StartsWith("f") || splits[i].StartsWith("F"))
                {
                    string val = splits[i].Substring(1);
                    lastVel = float.Parse(val, CultureInfo.InvariantCulture);
                }
            }
            // A line with only F changes the feed without adding an entry. Example: after G92 X10
            // Y0 Z0, the line G1 X5 Y2 Z1 F300 stores the point (15, 2, 1) with feed 300.
            if (flagPosition)
            {
                points.Add(new Vector3(lastPoint + offset));
                vel.Add(lastVel);
                process.Add(0);
            }
        }
        private void parseLineOffset(string line)
        {
            String[] splits;
            splits = line.Split(' ');
            int count = splits.Length;
            for (int i = 0; i < count; i++)
            {
                if (splits[i].StartsWith("x") || splits[i].StartsWith("X"))
                {
                    string val = splits[i].Substring(1);
                    offset.x = float.Parse(val, CultureInfo.InvariantCulture);
                }
                if (splits[i].StartsWith("y") || splits[i].StartsWith("Y"))
                {
                    string val = splits[i].Substring(1);
                    offset.y = float.Parse(val, CultureInfo.InvariantCulture);
                }
                if (splits[i].StartsWith("z") || splits[i].StartsWith("Z"))
                {
                    string val = splits[i].Substring(1);
                    offset.z = float.Parse(val, CultureInfo.InvariantCulture);
                }
            }
        }
        private void parseLineOnOff(string line)
        {
            line = line.TrimStart(' ');
            if (line.StartsWith("M100"))
            {
                // Switch entries get a placeholder point so that index i still lines up across
                // points, vel and process.
                points.Add(new Vector3());
                vel.Add(lastVel);
                process.Add(1);
            }
            else if (line.StartsWith("M101"))
            {
                points.Add(new Vector3());
                vel.Add(lastVel);
                process.Add(2);
            }
        }

        public int WriteXMLFile(string fn)
        {
            int nrCmds = 0;

            Interpolator ip = new Interpolator(0);
            RobotState cp = new RobotState();
            for (int i = 0; i < points.Count; i++)
            {
                if (process[i] > 0)
                {
                    // Switch entries become changes of digital output 3: M100 sets it and M101
                    // clears it.
                    if (process[i] == 1) { ip.AddDOut(3, true); }
                    if (process[i] == 2) { ip.AddDOut(3, false); }
                }
                else
                {
                    cp = new RobotState(points[i]);
                    // Every move gets the same fixed orientation A=0, B=90, C=0; only the position
                    // comes from the file.
                    cp.A = 0;
                    cp.B = 90;
                    cp.C = 0;
                    ip.AddLin(cp);
                    // Relies on AddLin having appended a CommandLinear as the last command of
                    // program 0; the feed recorded for the entry is then written into its velMms.
                    int count = ip.Program(0).CountCommands;
                    ((CommandLinear)ip.Program(0).Command(count - 1)).velMms = vel[i];
                }
            }
            ip.WriteProgram(fn);

            // The count shown is points.Count, which includes the M100/M101 entries as well as the
            // moves.
            DataTypes.ComCentral.ShowErrorMessage("CNC program \"\\Data\\Programs\\CNCimport.cnc\" with " + points.Count.ToString() + " written.", "Error");

            return nrCmds;
        }
    }
}
