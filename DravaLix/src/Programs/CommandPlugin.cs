/*
 * Passes control to a named external plugin through PluginManager.Instance during program replay.
 * Init initialises the plugin before a run, and Interpolate then calls it in one of two shapes.
 * The targetpos shape passes a position variable, the current axes and the digital inputs and
 * outputs, then writes the corrected position and a model class number back to program variables.
 * The dataexchange shape packs two position variables into flat float arrays, sends them with a
 * count, and unpacks the count and two positions the plugin returns. In fast replay the plugin is
 * neither initialised nor called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using ZenriVan;
using DataTypes;
using log4net;

namespace Programs
{
    public class CommandPlugin : Command
    {
        /// <summary>
        /// Name passed to PluginManager to select the plugin.
        /// </summary>
        public string pluginName = "";
        /// <summary>
        /// Either targetpos or dataexchange; ReadXML lowercases it and falls back to targetpos when
        /// Type is absent.
        /// </summary>
        public string pluginType = "targetpos";
        /// <summary>
        /// targetpos settings: the position variable to correct and the variable that receives the
        /// model class number.
        /// </summary>
        public string variablePosName = "";
        public string variableModelClassName = "";
        /// <summary>
        /// dataexchange settings: variable names for the outgoing count and two positions, and for
        /// the returned count and two positions.
        /// </summary>
        public string varNrOut = "";
        public string varPosOut1 = "";
        public string varPosOut2 = "";
        public string varNrIn = "";
        public string varPosIn1 = "";
        public string varPosIn2 = "";

        public static new readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CommandPlugin()
            : base()    // constructor
        {
        }

        public CommandPlugin(string name)
            : base()    // constructor
        {
            pluginName = name;
            // Marks the command valid straight away so it can run without being read from XML.
            valid = true;
        }

        public CommandPlugin(XmlTextReader reader, bool silent) : base()
        {
            ReadXML(reader, silent);
        }

        /// <summary>
        /// Called before a run. Fast replay skips plugin initialisation, in line with Interpolate,
        /// which also skips the plugin in that mode.
        /// </summary>
        public override void Init(ReplayMode mode)
        {
            if (mode == ReplayMode.Fast)
            {
                return;
            }
            log.InfoFormat("CmdPlugin: initializing plugin {0}", pluginName);
            PluginManager.Instance.InitCmdPlugin(pluginName);
        }

        public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
        {
            if (mode == ReplayMode.Fast)
            {
                return Successor;
            }

            // Result code from the plugin; 1 lets the program continue. Because it starts at 1, an
            // unknown pluginType only logs an error and still moves on to Successor.
            int exec = 1;

            if (pluginType == "targetpos")
            {
                // The stored position is read, flattened, handed to the plugin by reference and
                // written back after the call.
                RobotState rs = GetVariablePosition(this.variablePosName);

                double[] wpr = new double[3];
                wpr[0] = rs.A;
                wpr[1] = rs.B;
                wpr[2] = rs.C;
                // The 12 matrix entries are copied through the flat indexer; afterwards only
                // entries 3, 7 and 11 are copied back, into the translation column.
                float[] mat = new float[12];
                for (int i = 0; i < 12; i++)
                {
                    mat[i] = rs.mat[i];
                }
                // Starts at -1; whatever value the plugin leaves here is stored as a number in the
                // model class variable.
                int modelClass = -1;

                // cp.axis and cp.digitalOut are passed by reference, so the plugin can change the
                // live robot state as well as the copied position data.
                exec = PluginManager.Instance.ExecutePluginCmdTarget(pluginName, ref modelClass, ref cp.axis, ref mat, ref wpr, cp.digitalIn, ref cp.digitalOut);

                rs.mat[0, 3] = mat[3];
                rs.mat[1, 3] = mat[7];
                rs.mat[2, 3] = mat[11];
                rs.A = wpr[0];
                rs.B = wpr[1];
                rs.C = wpr[2];
                // The rotation part is rebuilt from the returned A, B and C angles, not taken from
                // the returned array.
                rs.mat.ABCToMatrix((float)wpr[0], (float)wpr[1], (float)wpr[2]);

                StoreVariableInProgramMemory(new MemoryPosition(this.variablePosName, rs));
                StoreVariableInProgramMemory(new MemoryPosition(this.variableModelClassName, (double)modelClass));
            }
            else if (pluginType == "dataexchange")
            {
                // Each 15-float block holds the translation at 0 to 2, the A, B, C angles at 3 to
                // 5, and one entry per axis from 6 on. This layout fits as long as NRAxis is at
                // most 9.
                float[] useData = new float[15];
                float[] asyncData = new float[15];
                // The outgoing count is a number variable truncated to int, so 2.7 becomes 2.
                int nrOut = (int)GetVariableNumberValue(this.varNrOut);
                RobotState rs = GetVariablePosition(this.varPosOut1);
                useData[0] = rs.mat[3];
                useData[1] = rs.mat[7];
                useData[2] = rs.mat[11];
                useData[3] = (float)rs.A;
                useData[4] = (float)rs.B;
                useData[5] = (float)rs.C;
                for (int i = 0; i < NRAxis; i++)
                    useData[6 + i] = (float)rs.axis[i];

                // The second outgoing position fills asyncData with the same layout.
                rs = GetVariablePosition(varPosOut2);
                asyncData[0] = rs.mat[3];
                asyncData[1] = rs.mat[7];
                asyncData[2] = rs.mat[11];
                asyncData[3] = (float)rs.A;
                asyncData[4] = (float)rs.B;
                asyncData[5] = (float)rs.C;
                for (int i = 0; i < NRAxis; i++)
                    asyncData[6 + i] = (float)rs.axis[i];

                // Starts at 3; the plugin may overwrite it by reference, and the value it leaves
                // is stored in the varNrIn variable.
                int nrIn = 3;
                float[] posIn1 = new float[15];
                float[] posIn2 = new float[15];
                exec = PluginManager.Instance.ExecutePluginCmdDataExchange(pluginName, nrOut, useData, asyncData,
                    ref nrIn, ref posIn1, ref posIn2);
                StoreVariableInProgramMemory(new MemoryPosition(this.varNrIn, (double)nrIn));

                // The first returned block is written over the position currently stored under
                // varPosIn1, and the result is stored back under that name.
                RobotState rsIn = GetVariablePosition(varPosIn1);
                rsIn.mat[0, 3] = posIn1[0];
                rsIn.mat[1, 3] = posIn1[1];
                rsIn.mat[2, 3] = posIn1[2];
                rsIn.A = posIn1[3];
                rsIn.B = posIn1[4];
                rsIn.C = posIn1[5];
                rsIn.mat.ABCToMatrix((float)posIn1[3], (float)posIn1[4], (float)posIn1[5]);
                for (int i = 0; i < NRAxis; i++)
                    rsIn.axis[i] = posIn1[6 + i];
                StoreVariableInProgramMemory(new MemoryPosition(this.varPosIn1, rsIn));

                // The second returned block is unpacked the same way into varPosIn2.
                RobotState rsIn2 = GetVariablePosition(varPosIn2);
                rsIn2.mat[0, 3] = posIn2[0];
                rsIn2.mat[1, 3] = posIn2[1];
                rsIn2.mat[2, 3] = posIn2[2];
                rsIn2.A = posIn2[3];
                rsIn2.B = posIn2[4];
                rsIn2.C = posIn2[5];
                rsIn2.mat.ABCToMatrix((float)posIn2[3], (float)posIn2[4], (float)posIn2[5]);
                for (int i = 0; i < NRAxis; i++)
                    rsIn2.axis[i] = posIn2[6 + i];
                StoreVariableInProgramMemory(new MemoryPosition(this.varPosIn2, rsIn2));
            }
            else
            {
                log.ErrorFormat("ERROR in cmd plugin: wrong type!");
            }

            // Any result code other than 1 returns -1 instead of a successor index.
            if (exec == 1)
                return Successor;
            else
                return -1;
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            //	<Nr> see well	
            //	<PluginType> "targetpos": pos+joints change based on look-ahead plugin
            //               "dataexchange": data is passed to and retrieved fromt the plugin
            //               "independent": plugin works independently
            //	<PluginName> name of plugin to be used
            //	<VarPosName> name of target pos variable
            //	<VarModelClass> variable name for storing the model class outcome
            //	OR
            //	<VarNumberOut>										variable storing the number of sensor points (elem11)
            //	<VarPositionOut1>									variable storing the first position (full relative position, wE)
            //	<VarPositionOut2>									variable storing the second position (look ahead)
            //	<VarNumberIn>										variable storing number of points returned by plugin (elem11)
            //	<VarPositionIn1>									variable storing position returned by plugin (e.g., corrected position)
            //	<VarPositionIn2>									variable storing second position returned by plugin (e.g., correction vector)
            //  [<Descr>] description text

            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
                pluginName = reader.GetAttribute("PluginName");
                Description = reader.GetAttribute("Descr");
                // The type is read from the attribute named Type; a missing one selects targetpos.
                string s1 = reader.GetAttribute("Type");
                if (s1 != null)
                {
                    pluginType = s1.ToLower();
                }
                else
                {
                    pluginType = "targetpos";
                }

                if (pluginType == "targetpos")
                {
                    // A missing VarTargetPos or VarModelClass makes ToLower throw, which the catch
                    // turns into a load error. The names are stored in lower case.
                    this.variablePosName = reader.GetAttribute("VarTargetPos").ToLower();
                    this.variableModelClassName = reader.GetAttribute("VarModelClass").ToLower();
                }
                else if (pluginType == "dataexchange")
                {
                    // The dataexchange names are kept exactly as written, and missing ones are
                    // left null.
                    this.varNrOut = reader.GetAttribute("VarNrOut");
                    this.varPosOut1 = reader.GetAttribute("VarPosOut1");
                    this.varPosOut2 = reader.GetAttribute("VarPosOut2");
                    this.varNrIn = reader.GetAttribute("VarNrIn");
                    this.varPosIn1 = reader.GetAttribute("VarPosIn1");
                    this.varPosIn2 = reader.GetAttribute("VarPosIn2");
                }
                else
                {
                    // An unknown type is only logged; the command is still marked valid below.
                    log.ErrorFormat("ERROR - cannot read Plugin command!");
                }

                if (silent == false)
                {
                    log.InfoFormat("line {0} - Plugin {1} Var {2} Class {3}", reader.LineNumber, pluginName, variablePosName, variableModelClassName);
                }
                valid = true;
            }
            catch
            {
                // Other read failures are logged and rethrown, so loading stops at this element.
                string exec = "Could not read Plugin command correctly (line ";
                exec += (reader.LineNumber - 4).ToString();
                exec += ")";
                log.ErrorFormat(exec);
                throw new Exception(exec);
            }
            if (Description == null)
            {
                Description = "";
            }
        }

        /// <summary>
        /// Writes one Plugin element with the attributes for the current type; for any other type
        /// it returns false.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Plugin");
                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PluginName", pluginName);
                writer.WriteAttributeString("Type", pluginType);

                switch (pluginType)
                {
                    case "targetpos":
                        writer.WriteAttributeString("VarTargetPos", this.variablePosName);
                        writer.WriteAttributeString("VarModelClass", this.variableModelClassName);
                        break;
                    case "dataexchange":
                        writer.WriteAttributeString("VarNrOut", this.varNrOut);
                        writer.WriteAttributeString("VarPosOut1", this.varPosOut1);
                        writer.WriteAttributeString("VarPosOut2", this.varPosOut2);
                        writer.WriteAttributeString("VarNrIn", this.varNrIn);
                        writer.WriteAttributeString("VarPosIn1", this.varPosIn1);
                        writer.WriteAttributeString("VarPosIn2", this.varPosIn2);
                        break;
                    default:
                        return false;
                }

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
        /// Writes this command on one line, then follows the Successor chain and returns one plus
        /// the number of commands written there.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int cnt = 0;

            //	<Nr> see well	
            //	<PluginName> name of plugin to be used
            //	<VarPosName> name of target pos variable
            //	<VarModelClass> variable name for storing the model class outcome
            //  [<Descr>] description text

            string s = "\t<Plugin Nr=\"" + cmdNr.ToString() + "\"";
            s += " Type=\"" + EscapeXml(pluginType) + "\"";
            s += " PluginName=\"" + EscapeXml(pluginName) + "\"";
            if (pluginType == "targetpos")
            {
                s += " VarTargetPos=\"" + EscapeXml(this.variablePosName) + "\"";
                s += " VarModelClass=\"" + EscapeXml(this.variableModelClassName) + "\"";
            }
            else if (pluginType == "dataexchange")
            {
                s += " VarNrOut=\"" + EscapeXml(this.varNrOut) + "\"";
                s += " VarPosOut1=\"" + EscapeXml(this.varPosOut1) + "\"";
                s += " VarPosOut2=\"" + EscapeXml(this.varPosOut2) + "\"";
                s += " VarNrIn=\"" + EscapeXml(this.varNrIn) + "\"";
                s += " VarPosIn1=\"" + EscapeXml(this.varPosIn1) + "\"";
                s += " VarPosIn2=\"" + EscapeXml(this.varPosIn2) + "\"";
            }
            else
            {
                // For an unknown type the line is still written, carrying only Nr, Type,
                // PluginName and Descr.
                log.ErrorFormat("ERROR - cannot write Plugin command!");
            }
            s += " Descr=\"" + EscapeXml(Description) + "\"";
            if (flagDebugSuccessor == true)
            {
                s += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }
            s += "/>";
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
            return "--- " + cmdNr.ToString() + " Plug:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
