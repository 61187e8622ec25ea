/*
 * Reads and writes the configuration of stepper amplifier modules, exchanging it either with the
 * modules over CAN through a shared HardwareProtocol or with an XML parameter file in the data
 * directory. ReadFromJoints looks up each joint's CAN id and calls ReadFromJoint, which fills one
 * AmpParameterSet through request/reply exchanges in GetErrorConfig, GetPosCtrlConfig,
 * GetStepperFlags and GetStepperRefConfig. WriteToJoints goes the other way, sending each set's
 * values as EEPROM-unlocked write frames through the Set* methods, and no reply to a write is
 * checked. WriteToFile and ReadFromFile store one Joint element per set, and ReadFromFile also
 * requires each listed module to answer on the bus.
 */
using DravaLix;
using DataTypes;
using Kinematic;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Hardware.AmpParameter
{
    //supports hardware type: RailStepperV02

    internal class ParameterVer1Basic : IParameterInterface
    {
        /// <summary>
        /// Logger named after this class; CAN exchanges, file operations and parameter range errors
        /// below all report through it.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Connection to the CAN bus and the module registry; every Get* and Set* method sends and
        /// receives through it, and ReadFromJoints and ReadFromFile also use it to look up modules.
        /// </summary>
        public HardwareProtocol Protocol;

        /// <summary>
        /// Only a change in the source turns this on; while false, the per-frame byte dumps and
        /// FAIL messages in the Get* methods are skipped, but Info and Error logging still happens.
        /// </summary>
        private readonly bool flagReadAllDebug = false;                //Flag to debug reading method


        /// <summary>
        /// Only stores the protocol; nothing is sent until a read or write method is called.
        /// </summary>
        public ParameterVer1Basic(HardwareProtocol protocol)
        {
            this.Protocol = protocol;
        }

        /// <summary>
        /// Fills par from the module at par.canId. If the module cannot be found it returns false
        /// at once and leaves every other field untouched; otherwise it runs all four reading
        /// groups even when one fails, so a false result can still come with partly updated values.
        /// Fields of a group whose reply was rejected mostly keep the values par held before.
        /// </summary>
        public bool ReadFromJoint(ref AmpParameterSet par)
        {
            bool res = true;
            int canID = par.canId;

            HardwareProtocol.ModuleIdentifier id = new HardwareProtocol.ModuleIdentifier();
            if (!this.Protocol.GetModule(canID, out id))
            {
                return false;
            }
            // The firmware version comes from the module lookup, not from a configuration reply;
            // WriteParameterSet later formats it into the Version attribute.
            par.fw_versionV1 = id.FirmwareVersion;

            // Each group is read on its own; res only records that at least one group failed.
            if (!GetErrorConfig(canID, ref par.comTimeOut, ref par.maxLag, ref par.maxCurrent, ref par.minSupplyVoltage, ref par.maxTemp, ref par.encErrorDetection)) res = false;

            if (!GetPosCtrlConfig(canID, ref par.posP, ref par.posI, ref par.posD, ref par.posAWU)) res = false;

            // Microstepping and the current scales are read here together with the flags because
            // they arrive in the same 0x62 and 0x67 replies.
            if (!GetStepperFlags(canID, ref par.encoder, ref par.swapEncDir, ref par.endSwitchRising, ref par.stopOnEndSwitch, ref par.useIndexAsRef, ref par.useIniAndIndexAsRef, ref par.refStraight, ref par.refSinus, ref par.refHalf, ref par.refFromBothSides, ref par.microstepping, ref par.sgThreshold, ref par.csLoad, ref par.csStart, ref par.csRef, ref par.csIdle, ref par.startArea))
                res = false;

            // Three replies supply the offset, both reference speeds and the sinus parameters; a
            // search distance is also received but not stored.
            if (!GetStepperRefConfig(canID, ref par.sinusRefTics, ref par.sinusRefMaxCycles, ref par.offset, ref par.refSpeed, ref par.refSpeedSlow)) res = false;

            return res;
        }

        /// <summary>
        /// Reads the current physical configurations of one or more servo amplifier modes from CAN. The data is
        /// stored into the parameter variable in the AmpParameter class.
        /// </summary>
        /// <param name="firstJoint">First joint index included in the operation</param>
        /// <param name="nrOfJoints">Number of joints included in the operation</param>
        /// <param name="errorIncomplete">Flag to indicate if the operation was only partially sucessfull (parameters reported, but not all logic entities were found.)</param>
        /// <returns></returns>
        public AmpParameterSet[] ReadFromJoints(int firstJoint, int nrOfJoints, out bool errorIncomplete)
        {
            // Cleared first, so it is true on return only when a lookup or a read failed for some
            // joint.
            errorIncomplete = false;

            // One entry per joint; with nrOfJoints of 0 an empty array is returned and the bus is
            // not touched.
            var parameterSets = new AmpParameterSet[nrOfJoints];

            for (int i = 0; i < nrOfJoints; i++)
            {
                // Joints are taken from index firstJoint of Protocol.joints, so firstJoint +
                // nrOfJoints must not be larger than that list.
                int canID = this.Protocol.joints[firstJoint + i].messageID;

                HardwareProtocol.ModuleIdentifier id = new HardwareProtocol.ModuleIdentifier();
                // A failed lookup only marks the result as incomplete; the set is still created
                // and ReadFromJoint is still called, which repeats the lookup and returns false
                // for it.
                if (!this.Protocol.GetModule(canID, out id))
                {
                    errorIncomplete = true;
                }

                // The set starts from the looked-up identifier and an empty parameter list, which
                // this reader does not fill.
                parameterSets[i] = new AmpParameterSet(canID, id, new List<FwParameterV2>());
                if (!this.ReadFromJoint(ref parameterSets[i]))
                {
                    errorIncomplete = true;
                }
            }

            return parameterSets;
        }



        /// <summary>
        /// Sends every set in par to its module, one set after another, writing all parameters of
        /// each set. The result is true in every case, since the Set* methods report problems only
        /// through the log.
        /// </summary>
        public bool WriteToJoints(AmpParameterSet[] par, bool changedOnly = false)
        {
            // The pause, flush and second pause clear frames still pending on the CAN device
            // before the first write frame goes out.
            Protocol.WaitMS(100);
            Protocol.FlushCANDevice();
            Protocol.WaitMS(100);
            // A null par throws here, before any write frame is sent.
            int nrSets = par.Length;
            for (int a = 0; a < nrSets; a++)
            {
                // Within each set the order is flags, error limits, position controller,
                // referencing and motor currents; useIndexAsRef and useIniAndIndexAsRef travel
                // with the referencing group, although GetStepperFlags reads them back.
                SetStepperFlags(par[a].canId, par[a].encoder, par[a].swapEncDir, par[a].endSwitchRising, par[a].stopOnEndSwitch, par[a].refStraight, par[a].refSinus, par[a].refHalf, par[a].refFromBothSides, par[a].microstepping);
                SetErrorConfig(par[a].canId, par[a].comTimeOut, par[a].maxCurrent, par[a].maxLag, par[a].minSupplyVoltage, par[a].maxTemp, par[a].encErrorDetection);
                // SetPosCtrlConfig stops at its first out-of-range value, so later controller
                // values of that set may stay unwritten while the remaining groups are still sent.
                SetPosCtrlConfig(par[a].canId, par[a].posP, par[a].posI, par[a].posD, par[a].posAWU);
                SetStepperRefConfig(par[a].canId, par[a].sinusRefTics, par[a].sinusRefMaxCycles, par[a].offset, par[a].refSpeed, par[a].refSpeedSlow, par[a].useIndexAsRef, par[a].useIniAndIndexAsRef);
                SetStepperMotorConfig(par[a].canId, par[a].sgThreshold, par[a].csLoad, par[a].csStart, par[a].csIdle, par[a].csRef, par[a].startArea);
            }

            return true;
        }

        /// <summary>
        /// Writes all sets as one XML file and returns the number of sets handled, or 0 if anything
        /// throws. filename is relative to the data directory; on return it holds the full path
        /// that was written.
        /// </summary>
        public int WriteToFile(ref string filename, AmpParameterSet[] par, bool failed)
        {
            try
			{
				// An empty name selects a time-stamped backup file in a Backup subfolder; year,
				// month, day, hour, minute and second are joined with hyphens without zero
				// padding, and failed adds a _failed suffix before the .dat extension.
				if (filename.Length == 0)
				{
					DateTime now = System.DateTime.Now;
					string dateStr = now.Date.Year.ToString() + "-" + now.Date.Month.ToString() + "-" + now.Date.Day.ToString();
					string timeStr = now.Hour.ToString() + "-" + now.Minute.ToString() + "-" + now.Second.ToString();
					string ercrorStr = failed ? "_failed" : "";
					string backupFile = "Backup\\AmpParamBackup_" + dateStr + "_" + timeStr + ercrorStr + ".dat";
					filename = backupFile;

					//create 'Backup' directory in the Data directory, if it not allready exists
					System.IO.Directory.CreateDirectory(Blackboard.Instance.DataDirectory + "\\Backup");
				}

				// Applied to generated and caller-supplied names alike, so a supplied name must be
				// relative; the ref parameter now carries the full path.
				filename = Blackboard.Instance.DataDirectory + "\\" + filename;

				log.InfoFormat("Writing parameter file with {0} sets: {1}", par.Length, filename);
				// The writer is opened only after the path is final; an existing file at that path
				// is replaced.
				StreamWriter sw = new StreamWriter(filename);

				int nrSets = par.Length;			//total number of sets
				int nrSetsWritten = 0;				//number of written sets

				// Module type stored in the Configuration element; ReadFromFile compares it with
				// the same constant and rejects a file with any other value.
				string modeSRPParam = "RailStepperV02";

				//write file header and config data:
				sw.WriteLine("<!-- Parameter set for Sample Automation AG robotics control  /-->");
				// With no active robot the robot type line is left out of the header.
				Kinematic.RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
				if (robot != null)
				{
					// The type is left-aligned in a 45-character field so the closing marker lines
					// up with the other header lines.
					sw.WriteLine(string.Format("<!-- Robot Type: {0,-45}/-->", robot.RobotType));
				}
				sw.WriteLine("<!-- support@vendor.example                                   /-->");

				sw.WriteLine("<AmpParameter>");
				// NrOfJoints tells ReadFromFile how many Joint elements to look for, so it has to
				// equal the number of sets written below.
				sw.WriteLine("    <Configuration ModuleType=\"" + modeSRPParam + "\" NrOfJoints=\"" + nrSets.ToString() + "\"/>");
				sw.WriteLine("");

				// WriteParameterSet catches its own exceptions, so the loop carries on past a set
				// that failed to format.
				for (int a = 0; a < nrSets; a++)
				{
					this.WriteParameterSet(a, par[a], sw);
					nrSetsWritten++;
				}

				sw.WriteLine("</AmpParameter>");
				// Flushing and closing happen only on the success path, after the closing tag is
				// written.
				sw.Flush();
				sw.Close();

				log.InfoFormat("Parameter file {0} written successfully.", filename);

				return nrSetsWritten;
			}
			catch (Exception ee)
			{
				// The localized message receives the full path and the exception text.
				log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_FileWriteError"), filename, ee.Message);
				return 0;
			}
		}

        /// <summary>
        /// writes one parameter set to a file
        /// </summary>
        /// <param name="nrOfSet">the amplifier set to write. serce, filereader = 0-11</param>
        private void WriteParameterSet(int nrOfSet, AmpParameterSet set, StreamWriter stream)
        {
            try
            {
                // The version text is v plus two-digit major and minor, with a two-digit patch
                // only when it is not -1; for example 1, 5, 3 gives v01.05.03 and 1, 5, -1 gives
                // v01.05.
                var fw_version_str = $"v{set.fw_versionV1.fw_major:D2}.{set.fw_versionV1.fw_minor:D2}" + (set.fw_versionV1.fw_patch != -1 ? $".{set.fw_versionV1.fw_patch:D2}" : "");

                // The element name carries the set index, Joint0 upward, which is how ReadFromFile
                // pairs each element with its slot. Gains use invariant culture with fixed
                // decimals, four for PosI to match the 0.0001 step of the CAN encoding, so 0.0125
                // is written as 0.0125 and parsed back unchanged; the integers use the current
                // culture. Booleans appear as True or False, which Boolean.Parse accepts. Line
                // breaks between attributes are ordinary whitespace inside the tag.
                string st = "    <Joint" + nrOfSet.ToString() + " "
                    + "ID=\"" + set.canId.ToString() + "\""
                    + " Version=\"" + fw_version_str + "\""
                    + Environment.NewLine + "         "
                    + "ComTimeOut=\"" + set.comTimeOut.ToString() + "\""
                    + " MaxCurrent=\"" + set.maxCurrent.ToString() + "\""
                    + " MaxLag=\"" + set.maxLag.ToString() + "\""
                    + " EncoderErrorDetection=\"" + set.encErrorDetection.ToString() + "\""
                    + " PosP=\"" + set.posP.ToString("0.000", CultureInfo.InvariantCulture) + "\""
                    + " PosI=\"" + set.posI.ToString("0.0000", CultureInfo.InvariantCulture) + "\""
                    + " PosD=\"" + set.posD.ToString("0.000", CultureInfo.InvariantCulture) + "\""
                    + " PosAWU=\"" + set.posAWU.ToString("0", CultureInfo.InvariantCulture) + "\""
                    + Environment.NewLine + "         "
                    + "Encoder=\"" + set.encoder.ToString() + "\""
                    + " SwapEncoderDirection=\"" + set.swapEncDir.ToString() + "\""
                    + " EndSwitchRising=\"" + set.endSwitchRising.ToString() + "\""
                    + " StopOnEndSwitch=\"" + set.stopOnEndSwitch.ToString() + "\""
                    + " UseIndexAsRef=\"" + set.useIndexAsRef.ToString() + "\""
                    + " UseIniAndIndexAsRef=\"" + set.useIniAndIndexAsRef.ToString() + "\""
                    + Environment.NewLine + "         "
                    + "RefStraight=\"" + set.refStraight.ToString() + "\""
                    + " RefSinus=\"" + set.refSinus.ToString() + "\""
                    + " RefHalf=\"" + set.refHalf.ToString() + "\""
                    + " SinusRefTics=\"" + set.sinusRefTics.ToString() + "\""
                    + " SinusRefMaxCycles=\"" + set.sinusRefMaxCycles.ToString() + "\""
                    + Environment.NewLine + "         "
                    + "Offset=\"" + set.offset.ToString() + "\""
                    + " RefSpeed=\"" + set.refSpeed.ToString() + "\""
                    + " RefSpeedSlow=\"" + set.refSpeedSlow.ToString() + "\""
                    + " RefFromBothSides=\"" + set.refFromBothSides.ToString() + "\""
                    + Environment.NewLine + "         "
                    + "SGThreshold=\"" + set.sgThreshold.ToString() + "\""
                    + " CSLoad=\"" + set.csLoad.ToString() + "\""
                    + " CSStart=\"" + set.csStart.ToString() + "\""
                    + " CSIdle=\"" + set.csIdle.ToString() + "\""
                    + " CSRef=\"" + set.csRef.ToString() + "\""
                    + " StartArea=\"" + set.startArea.ToString() + "\""
                    + Environment.NewLine + "         "
                    + "MinSupplyVoltage=\"" + set.minSupplyVoltage.ToString() + "\""
                    + " MaxTemperature=\"" + set.maxTemp.ToString() + "\""
                    + " Microstepping=\"" + set.microstepping.ToString() + "\""
                    + Environment.NewLine;

                // This line ends in a newline and WriteLine adds another, leaving a blank line
                // between Joint elements.
                st += "        />" + Environment.NewLine;
                stream.WriteLine(st);
            }
            catch (Exception ee)
            {
                // A failing set is only logged with its index; the rest of the file is still
                // written.
                log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_SetWriteError"), nrOfSet, ee.Message);
            }
        }

        /// <summary>
        /// Parses a parameter file into par and returns the NrOfJoints value of its Configuration
        /// element, or 0 if there is none. Parse errors, a missing required attribute, a module
        /// type mismatch or a module that does not answer on CAN surface as exceptions, not as a 0
        /// result. Slots whose Joint element is absent stay null.
        /// </summary>
        public int ReadFromFile(string filename, out AmpParameterSet[] par)
        {
            // An empty array, so par is defined even if the file has no Configuration element.
            par = new AmpParameterSet[0];

            int nrSets = 0;                         //number of parameter sets to expect

            string modeSRPParam = "RailStepperV02";

            XmlTextReader reader = new XmlTextReader(filename);
            // With no resolver, DTDs and other external references in the file are not fetched.
            reader.XmlResolver = null;
            XmlNodeType type;
            // Moves to the root element; the loop below then visits each following node in
            // document order.
            reader.MoveToContent();

            while (reader.Read())
            {
                type = reader.NodeType;
                if (type == XmlNodeType.Element)
                {
                    //read config info
                    if (reader.Name == "Configuration")
                    {
                        // GetAttribute returns null when the attribute is absent, and Int32.Parse
                        // then throws. Allocating here replaces any earlier array, so with two
                        // Configuration elements only slots filled after the second remain.
                        nrSets = Int32.Parse(reader.GetAttribute("NrOfJoints"));
                        par = new AmpParameterSet[nrSets];

                        // Any ModuleType other than the constant above aborts the whole read.
                        if (reader.GetAttribute("ModuleType") != modeSRPParam)
                        {
                            throw new Exception(DravaLix.App.LoadString("HardwareProtocol_ModuleTypeMismatch"));
                        }

                    }

                    //read parameter Set 
                    for (int a = 0; a < nrSets; a++)
                    {
                        // Each element is compared against every expected name Joint0 to JointN-1,
                        // so Joint elements may appear in any order, but those that come before
                        // Configuration are ignored because nrSets is still 0 at that point.
                        string setName = "Joint" + a.ToString();
                        if (reader.Name == setName)
                        {
                            // ID is required; a missing attribute throws.
                            int canID = Int32.Parse(reader.GetAttribute("ID"));

                            HardwareProtocol.ModuleIdentifier id = new HardwareProtocol.ModuleIdentifier();

                            // Reading a file needs the modules on the bus: each ID must resolve to
                            // a live module, and the file's Version attribute is not read, since
                            // the identifier comes from this lookup.
                            if (!this.Protocol.GetModule(canID, out id))
                            {
                                throw new Exception($"Module on CANID {canID} not found!");
                            }

                            par[a] = new AmpParameterSet(canID, id, new List<FwParameterV2>());

                            par[a].comTimeOut = Int32.Parse(reader.GetAttribute("ComTimeOut"));
                            par[a].maxCurrent = Int32.Parse(reader.GetAttribute("MaxCurrent"));
                            par[a].maxLag = Int32.Parse(reader.GetAttribute("MaxLag"));

                            // EncoderErrorDetection is optional; when it is missing or not an
                            // integer the set gets 1000.
                            if (Int32.TryParse(reader.GetAttribute("EncoderErrorDetection"), out int encErrorDetection)) par[a].encErrorDetection = encErrorDetection;
                            else par[a].encErrorDetection = 1000;

                            // Invariant culture matches how WriteParameterSet formats these
                            // values, so a decimal point is expected whatever the system locale.
                            par[a].posP = float.Parse(reader.GetAttribute("PosP"), CultureInfo.InvariantCulture);
                            par[a].posI = float.Parse(reader.GetAttribute("PosI"), CultureInfo.InvariantCulture);
                            par[a].posD = float.Parse(reader.GetAttribute("PosD"), CultureInfo.InvariantCulture);
                            par[a].posAWU = float.Parse(reader.GetAttribute("PosAWU"), CultureInfo.InvariantCulture);

                            par[a].encoder = Boolean.Parse(reader.GetAttribute("Encoder"));
                            par[a].swapEncDir = Boolean.Parse(reader.GetAttribute("SwapEncoderDirection"));
                            par[a].endSwitchRising = Boolean.Parse(reader.GetAttribute("EndSwitchRising"));
                            par[a].stopOnEndSwitch = Boolean.Parse(reader.GetAttribute("StopOnEndSwitch"));
                            try
                            {
                                // Cleared first so that a missing or unparsable attribute, whose
                                // exception is swallowed, leaves the flag false.
                                par[a].useIndexAsRef = false;
                                par[a].useIndexAsRef = Boolean.Parse(reader.GetAttribute("UseIndexAsRef"));
                            }
                            catch (Exception) { }

                            try
                            {
                                // Same pattern: an absent or unparsable attribute means false.
                                par[a].useIniAndIndexAsRef = false;
                                par[a].useIniAndIndexAsRef = Boolean.Parse(reader.GetAttribute("UseIniAndIndexAsRef"));
                            }
                            catch (Exception) { }

                            par[a].refStraight = Boolean.Parse(reader.GetAttribute("RefStraight"));
                            par[a].refSinus = Boolean.Parse(reader.GetAttribute("RefSinus"));
                            par[a].refHalf = Boolean.Parse(reader.GetAttribute("RefHalf"));
                            par[a].sinusRefTics = Int32.Parse(reader.GetAttribute("SinusRefTics"));
                            par[a].sinusRefMaxCycles = Int32.Parse(reader.GetAttribute("SinusRefMaxCycles"));

                            par[a].offset = Int32.Parse(reader.GetAttribute("Offset"));
                            par[a].refSpeed = Int32.Parse(reader.GetAttribute("RefSpeed"));
                            par[a].refSpeedSlow = Int32.Parse(reader.GetAttribute("RefSpeedSlow"));
                            par[a].refFromBothSides = Boolean.Parse(reader.GetAttribute("RefFromBothSides"));
                            
                            // A stored -1 reference speed is replaced by -2 with a warning, so -1
                            // never reaches SetStepperRefConfig from a file; every other value,
                            // including other negatives, passes through.
                            if (par[a].refSpeed == -1)
                            {
                                par[a].refSpeed = -2;
                                log.Warn("FwParameterV1: Parameter 'RefSpeed' is set to -1, this can cause issues. Forcing value -2!");
                            }
                            // The slow reference speed gets the same -1 to -2 substitution.
                            if (par[a].refSpeedSlow == -1)
                            {
                                par[a].refSpeedSlow = -2;
                                log.Warn("FwParameterV1: Parameter 'RefSpeedSlow' is set to -1, this can cause issues. Forcing value -2!");
                            }

                            // From here on each attribute is required; a missing one makes
                            // Int32.Parse throw and ends the read.
                            par[a].sgThreshold = Int32.Parse(reader.GetAttribute("SGThreshold"));
                            par[a].csLoad = Int32.Parse(reader.GetAttribute("CSLoad"));
                            par[a].csStart = Int32.Parse(reader.GetAttribute("CSStart"));
                            par[a].csIdle = Int32.Parse(reader.GetAttribute("CSIdle"));
                            par[a].csRef = Int32.Parse(reader.GetAttribute("CSRef"));
                            par[a].startArea = Int32.Parse(reader.GetAttribute("StartArea"));


                            par[a].minSupplyVoltage = Int32.Parse(reader.GetAttribute("MinSupplyVoltage"));
                            par[a].maxTemp = Int32.Parse(reader.GetAttribute("MaxTemperature"));
                            par[a].microstepping = Int32.Parse(reader.GetAttribute("Microstepping"));
                        }
                    }

                }
            }

            // Closed only after the last node has been read.
            reader.Close();

            log.InfoFormat(DravaLix.App.LoadString("HardwareProtocol_ParametersRead"), nrSets);

            // The count is the declared NrOfJoints, not the number of Joint elements actually
            // found.
            return nrSets;
        }

        #region STATIC CANOPEN PROTOCOL

        /// <summary>
        /// Reads the error limits with two request/reply pairs, selector 0x50 then 0x55. Each
        /// request is a two-byte frame of 3 and the selector sent to id; after 200 ms the latest
        /// frame from id + 1 is taken and accepted only if its first byte echoes the selector. A
        /// rejected reply logs an error, leaves its ref values unchanged and makes the result
        /// false, but the second pair is still tried.
        /// </summary>
        private bool GetErrorConfig(int id, ref int maxCom, ref int maxLag, ref int maxCurrent, ref int minSupply, ref int maxTemp, ref int encErrorDetection)
        {
            byte[] data = new byte[8];
            int length = 0;
            long time = 0;
            bool res = true;

            // Without a connection nothing is sent and every ref value stays as passed in.
            if (!Protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for id {0}", id);
                return false;
            }

            // Pause, flush and short pause empty the receive side, so that an older frame queued
            // on id + 1 is not taken for this reply.
            Protocol.WaitMS(100);
            Protocol.FlushCANDevice();
            Protocol.WaitMS(25);

            //get ErrorConfig1
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig1 on CAN ID {0}: ", id);
            }

            data[0] = 3;
            data[1] = 0x50;                 //get Configuration ID (latin 'P' =  0x50)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            // The out parameter replaces data with the received bytes, which is why a fresh buffer
            // is allocated before the next request.
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x50)
            {

                // Values are big-endian 16-bit: bytes 0x01 and 0xF4 give 500. Current is one byte
                // in steps of 4, so 50 reads as 200; SetErrorConfig sends current divided by 4 in
                // the same way.
                maxCom = data[1] * 256 + data[2];
                maxLag = data[3] * 256 + data[4];
                maxCurrent = data[5] * 4;
                encErrorDetection = data[6] * 256 + data[7];
                log.InfoFormat("GetConfig: Com {0} Lag {1} Current{2} EncErrorDetection {3}", maxCom, maxLag, maxCurrent, encErrorDetection);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetErrorConfig1 FAIL!");
                }
                res = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }

            // A fresh buffer for the next request, since data now refers to the received array.
            data = new byte[8];

            //get ErrorConfig2
            Protocol.WaitMS(100);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig2 on CAN ID {0}: ", id);
            }

            data[0] = 3;
            data[1] = 0x55;                     //get Configuration ID (latin 'U' =  0x55)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x55)
            {
                // Both are unsigned big-endian 16-bit values, 0 to 65535.
                minSupply = data[1] * 256 + data[2];
                maxTemp = data[3] * 256 + data[4];
                log.InfoFormat("GetConfig: MinSupply {0} MaxTemp {1}", minSupply, maxTemp);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetErrorConfig2 FAIL!");
                }
                res = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }

            data = new byte[8];

            return res;
        }


        /// <summary>
        /// Reads the position controller with the single selector 0x51, using the same flush, send,
        /// wait and echo check as GetErrorConfig. This request is sent with length 3, so a zero
        /// third byte goes out as well.
        /// </summary>
        private bool GetPosCtrlConfig(int id, ref float P, ref float I, ref float D, ref float AntiWindUp)
        {
            byte[] data = new byte[8];
            int length = 0;
            long time = 0;
            bool res = true;

            if (!Protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for id {0}", id);
                return false;
            }

            Protocol.WaitMS(100);
            Protocol.FlushCANDevice();
            Protocol.WaitMS(25);

            //get Config PosCtrl1
            data[0] = 3;
            data[1] = 0x51;                 //get Configuration ID (latin 'Q' =  0x51)
            length = 3;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetPosCtrl1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x51)
            {
                P = 0.001f * (data[1] * 256 + data[2]);
                I = 0.0001f * (data[3] * 256 + data[4]);
                D = 0.001f * (data[5] * 256 + data[6]);
                AntiWindUp = data[7];
                log.InfoFormat("GetConfig PosCtrl: P {0}, I {1}, D {2}, AntiWindUp {3}", P, I, D, AntiWindUp);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetPosCtrl1 FAIL!");
                }
                res = false;
                log.Error("GetConfig PosCtrl: wrong message ID or content in answer");
            }

            data = new byte[8];

            return res;
        }



        /// <summary>
        /// Reads the flag word, microstepping and three current scales from reply 0x62, then the
        /// start current, start area and index reference flags from reply 0x67, with the same send,
        /// wait and echo check as the other Get* methods. A rejected first reply does not stop the
        /// second request.
        /// </summary>
        private bool GetStepperFlags(int id, ref bool enc, ref bool swapEnc, ref bool ESRising, ref bool stopOnES, ref bool useIndexAsRef, ref bool useIniAndIndexAsRef,
            ref bool refStraight, ref bool refSinus, ref bool refHalf, ref bool bothSides, ref int microstepping, ref int sgThreshold, ref int  csLoad, ref int  csStart, ref  int csRef, ref int  csIdle, ref int  startArea)
        {
            byte[] data = new byte[8];
            int length = 0;
            long time = 0;
            bool res = true;

            if (!Protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetStepperFlags for id {0}", id);
                return false;
            }


            Protocol.WaitMS(100);
            Protocol.FlushCANDevice();
            Protocol.WaitMS(25);

            //get stepper flags 1
            data[0] = 3;
            data[1] = 0x62;                 //get Configuration ID (latin 'b' =  0x62)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetStepperFlags1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x62)
            {
                // Bytes 1 to 3 are single-byte current scales in the order reference, idle, load.
                csRef = data[1];
                csIdle = data[2];
                csLoad = data[3];

                int flags = data[4] * 256 + data[5];
                // The threshold is treated as a 7-bit signed value: raw values above 63 are
                // shifted down by 128, so 127 becomes -1, 64 becomes -64 and 63 stays 63.
                sgThreshold = data[6] * 256 + data[7];
                if (sgThreshold > 63) sgThreshold = sgThreshold - 128;

                // The flag word holds encoder, swap direction, stop on end switch and rising edge
                // in bits 15 to 12, the microstepping index in bits 11 to 8 and the referencing
                // modes in bits 3 to 0; for example 0x9401 means encoder on, rising edge,
                // microstepping 4 and straight referencing.
                log.InfoFormat("GetConfigStepper 0x62: currentScaleRest {0}, currentScale {1}, currentScaleRef {2}, flags {3}, sgThreshold {4}", csIdle, csLoad, csRef, flags, sgThreshold);

                //interpret flags
                if ((flags & 0x8000) > 0) { enc = true; } else { enc = false; }                     //encoder on?
                if ((flags & 0x4000) > 0) { swapEnc = true; } else { swapEnc = false; }             //swap encoder direction?
                if ((flags & 0x2000) > 0) { stopOnES = true; } else { stopOnES = false; }           //stop on fell of endswitch?
                if ((flags & 0x1000) > 0) { ESRising = true; } else { ESRising = false; }           //endswitch on rising edge?
                if ((flags & 0x08) > 0) { bothSides = true; } else { bothSides = false; }           //reference from both endswitch sides?
                if ((flags & 0x04) > 0) { refHalf = true; } else { refHalf = false; }               //halfcycle referencing?
                if ((flags & 0x02) > 0) { refSinus = true; } else { refSinus = false; }             //sinus referencing?
                if ((flags & 0x01) > 0) { refStraight = true; } else { refStraight = false; }       //straight referencing?

                // Only four bits are kept, so the index ranges 0 to 15; SetStepperFlags masks it
                // back into the same position.
                int mikrostepIdx = (flags >> 8) & 0x0F;
                microstepping = mikrostepIdx;
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetStepperFlags1 FAIL!");
                }
                res = false;
                log.Error("GetConfigStepper 0x62: wrong message ID or content in answer");
            }

            data = new byte[8];

            //get stepper flags 2
            Protocol.WaitMS(100);
            data[0] = 3;
            data[1] = 0x67;                 //get Configuration ID (latin 'g' =  0x67)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);

            // Both index flags are cleared before the reply is checked, so a rejected 0x67 reply
            // reports them as false instead of keeping the caller's values.
            useIndexAsRef = false;
            useIniAndIndexAsRef = false;

            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetStepperFlags2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }
            if (data[0] == 0x67)
            {
                csStart = data[1];
                // Start area is a big-endian 16-bit value; each of the two flag bytes counts as
                // true only when it is exactly 1.
                startArea = (256 * data[2]) + data[3];       

                useIndexAsRef = data[4] == 1;
                useIniAndIndexAsRef = data[5] == 1;

                log.InfoFormat("StepperFlags loaded: csStart={0}, startArea={1}, useIndexAsRef={2}, useIniAndIndexAsRef={3}", csStart, startArea, useIndexAsRef, useIniAndIndexAsRef);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetStepperFlags2 FAIL!");
                }
                res = false;
                log.Error("GetConfigStepper 0x67: wrong message ID or content in answer");
            }

            data = new byte[8];

            return res;
        }

        /// <summary>
        /// Reads referencing parameters from three replies, 0x63, 0x64 and 0x65, each checked by
        /// its echoed first byte like the other Get* methods; a rejected reply leaves its ref
        /// values unchanged and makes the result false, but later requests are still sent.
        /// </summary>
        private bool GetStepperRefConfig(int id, ref int sinusRefTics, ref int sinusRefMaxCycles, ref int refOffset, ref int refSpeed, ref int refSpeedSlow)
        {
            byte[] data = new byte[8];
            int length = 0;
            long time = 0;
            bool res = true;

            if (!Protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetStepperRefConfig for id {0}", id);
                return false;
            }

            Protocol.WaitMS(100);
            Protocol.FlushCANDevice();
            Protocol.WaitMS(25);

            //get stepper ref 1
            data[0] = 3;
            data[1] = 0x63;                 //get Configuration ID (latin 'c' =  0x63)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x63)
            {
                // Bytes 1 to 4 are shifted in most significant first, so the 32-bit result is
                // signed: FF FF FF FE gives -2. Byte 5 is not used.
                int offset = 0;
                offset = offset | data[1];
                offset = offset << 8;
                offset = offset | data[2];
                offset = offset << 8;
                offset = offset | data[3];
                offset = offset << 8;
                offset = offset | data[4];
                refOffset = offset;

                // Bytes 6 and 7 form a signed 16-bit speed; the short casts keep the sign, so FF
                // FE gives -2 and 00 64 gives 100.
                short slv = 0;
                slv = (short)(slv | data[6]);
                slv = (short)(slv << 8);
                slv = (short)(slv | data[7]);
                refSpeed = slv;

                log.InfoFormat("GetConfigStepper 0x63: refOffset {0}, refSpeed {1}", refOffset, refSpeed);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetStepperRef1 FAIL!");
                }
                res = false;
                log.Error("GetConfigStepper 0x63: wrong message ID or content in answer");
            }

            data = new byte[8];

            //get stepper ref 2
            Protocol.WaitMS(100);
            data[0] = 3;
            data[1] = 0x64;                 //get Configuration ID (latin 'd' =  0x64)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x64)
            {
                // Sinus tics use the same 32-bit big-endian layout as the offset.
                int offset = 0;
                offset = offset | data[1];
                offset = offset << 8;
                offset = offset | data[2];
                offset = offset << 8;
                offset = offset | data[3];
                offset = offset << 8;
                offset = offset | data[4];
                sinusRefTics = offset;

                // Max cycles is built in an int rather than a short, so it reads as unsigned, 0 to
                // 65535.
                int cycles = 0;
                cycles = cycles | data[6];
                cycles = cycles << 8;
                cycles = cycles | data[7];
                sinusRefMaxCycles = cycles;

                log.InfoFormat("GetConfigStepper 0x64: refSinusTics {0}, refSinusMaxCycles {1}", sinusRefTics, sinusRefMaxCycles);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetStepperRef2 FAIL!");
                }
                res = false;
                log.Error("GetConfigStepper 0x64: wrong message ID or content in answer");
            }

            data = new byte[8];

            //get stepper ref 3
            Protocol.WaitMS(100);
            data[0] = 3;
            data[1] = 0x65;                 //get Configuration ID (latin 'e' =  0x65)
            length = 2;

            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(200);
            Protocol.GetLastCANMessage(id + 1, out data, out length, out time);
            if (this.flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef3 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, length, data[0], data[1], data[2], data[3], data[4], data[5], data[6], data[7]);
            }

            if (data[0] == 0x65)
            {
                // The 32-bit search distance is decoded and logged only; no parameter receives it.
                int l = 0;
                l = l | data[1];
                l = l << 8;
                l = l | data[2];
                l = l << 8;
                l = l | data[3];
                l = l << 8;
                l = l | data[4];
                int searchDist = l;

                // The slow reference speed is signed 16-bit, decoded like refSpeed in the 0x63
                // reply.
                short slv = 0;
                slv = (short)(slv | data[6]);
                slv = (short)(slv << 8);
                slv = (short)(slv | data[7]);
                refSpeedSlow = slv;

                log.InfoFormat("GetConfigStepper 0x65: searchDist {0}, refSpeedSlow {1}", searchDist, refSpeedSlow);
            }
            else
            {
                if (this.flagReadAllDebug)
                {
                    log.DebugFormat("GetStepperRef3 FAIL!");
                }
                res = false;
                log.Error("GetConfigStepper 0x65: wrong message ID or content in answer");
            }

            data = new byte[8];

            return res;
        }

        /// <summary>
        /// Sets the relevant Stepper flag parameters to the given values
        /// </summary>
        /// <param name="id"></param>
        /// <param name="enc"></param>
        /// <param name="swapEnc"></param>
        /// <param name="ESRising"></param>
        /// <param name="stopOnES"></param>
        /// <param name="refStraight"></param>
        /// <param name="refSinus"></param>
        /// <param name="refHalf"></param>
        /// <param name="bothSides"></param>
        /// <param name="microstepping"></param>
		private void SetStepperFlags(int id, bool enc, bool swapEnc, bool ESRising, bool stopOnES, bool refStraight, bool refSinus, bool refHalf, bool bothSides, int microstepping)
        {
            // Builds the same flag word that GetStepperFlags decodes and sends it in one five-byte
            // frame: 2, command 128, high byte, low byte and a trailing 144.
            byte[] data = new byte[8];
            int length = 0;
            int flags = 0;

            // Microstepping is shifted into bits 8 to 11 and masked, so only its low four bits
            // survive: 4 gives 0x0400, while 17 would become 1.
            flags = ((microstepping << 8) & 0x0F00);
            if (ESRising) { flags += 0x00001000; }              //endswitch on rising edge?
            if (stopOnES) { flags += 0x00002000; }              //stop on fell of endswitch?
            if (swapEnc) { flags += 0x00004000; }               //swap encoder direction?
            if (enc) { flags += 0x00008000; }                   //encoder on?
            if (refStraight) { flags += 0x00000001; }           //straight referencing?
            if (refSinus) { flags += 0x00000002; }              //sinus referencing?
            if (refHalf) { flags += 0x00000004; }               //halfcycle referencing?
            if (bothSides) { flags += 0x00000008; }             //reference from both endswitch sides?

            data[0] = 2;
            data[1] = 128;
            // Example: encoder on, rising edge, microstepping 4 and straight referencing give
            // 0x9401, sent as 148 and 1.
            data[2] = (byte)(flags / 256);
            data[3] = (byte)(flags % 256);
            data[4] = 144;
            length = 5;

            // The write frame is preceded by an EEPROM unlock for the same id, and the 30 ms pause
            // spaces it from the next frame; no reply is read.
            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            log.InfoFormat(DravaLix.App.LoadString("HardwareProtocol_StepperFlag"), id, flags);
        }


        /// <summary>
        /// Writes error configuration parameters to the given CAN id:
        /// 'communication timeout', 'maxCurrent', 'maxLag', 'minSupply', 'maxTemp', 'encoder error detection'
        /// </summary>
        /// <param name="id"></param>
        /// <param name="maxMissedCom"></param>
        /// <param name="maxCurrent"></param>
        /// <param name="maxLag"></param>
		private void SetErrorConfig(int id, int maxMissedCom, int maxCurrent, int maxLag, int minSupply, int maxTemp, int encErrorDetection)
        {
            // Sends six separate frames, each preceded by an EEPROM unlock and followed by a 30 ms
            // pause, with no reply checked. The buffer is reused, so only the first length bytes
            // of each frame are sent.
            byte[] data = new byte[8];
            int length = 0;
            int npar = 0;       //normed parameter

            //communication time out
            data[0] = 2;
            data[1] = 48;  //command byte for time out
            // The timeout is clamped to 0..5000 and sent big-endian; 6000 becomes 5000, sent as
            // 0x13 0x88.
            npar = Math.Max(0, Math.Min(5000, maxMissedCom));
            data[2] = (byte)(npar / 256);
            data[3] = (byte)(npar % 256);
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //max current
            data[0] = 2;
            data[1] = 50;  //command byte for max current
            // Current is clamped to 0..1023 and sent as a quarter in one byte, so 203 goes out as
            // 50 and GetErrorConfig reads it back as 200; the low byte is always 0.
            npar = Math.Max(0, Math.Min(1023, maxCurrent));
            data[2] = (byte)(npar / 4);         //high byte
            data[3] = (byte)(0);       //low byte - forced to 0
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //max lag
            data[0] = 2;
            data[1] = 49;  //command byte for max lag
            // Lag is clamped to 0..30000 and sent big-endian.
            npar = Math.Max(0, Math.Min(30000, maxLag));
            data[2] = (byte)(npar / 256);
            data[3] = (byte)(npar % 256);
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //minSupplyVoltage
            data[0] = 2;
            data[1] = 52;  //command byte for minSupplyVoltage
            // Supply and temperature are not clamped; they are cut to 16 bits and sent as high and
            // low bytes of the signed value.
            Int16 supply = (Int16)minSupply;
            data[2] = (byte)((supply >> 8) & 0xFF);
            data[3] = (byte)((supply) & 0xFF); ;       //low byte
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //maxTemp
            data[0] = 2;
            data[1] = 53;  //command byte for maxTemp
            supply = (Int16)maxTemp;
            data[2] = (byte)((supply >> 8) & 0xFF);
            data[3] = (byte)((supply) & 0xFF); ;       //low byte
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);
			
			// Encoder error detection
            data[0] = 2;
            // Encoder error detection uses a five-byte frame with command 157 and trailing byte
            // 173, unlike the four-byte frames above.
            data[1] = 157;  
            supply = (Int16)encErrorDetection;
            data[2] = (byte)((supply >> 8) & 0xFF);
            data[3] = (byte)((supply) & 0xFF); ;       //low byte
            data[4] = 173;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            // Logs the values as passed in, before clamping.
            log.InfoFormat("StepperErrorParameter set: CAN-ID: {0} maxMissedCom: {1} maxCurrent: {2} maxLag: {3} minSupply: {4} maxTemp: {5} encoderErrorDetection: {6}", id, maxMissedCom, maxCurrent, maxLag, minSupply, maxTemp, encErrorDetection);
		}

        /// <summary>
        /// Writes positioning control settings to the given CAN id.
        /// posP: 0 to 30
        /// posI: 0 to 3
        /// posD: 0 to 30
        /// posAWU: 0 to 255
        /// </summary>
        /// <param name="id"></param>
        /// <param name="posP"></param>
        /// <param name="posI"></param>
        /// <param name="posD"></param>
        /// <param name="posAWU"></param>
		private void SetPosCtrlConfig(int id, float posP, float posI, float posD, float posAWU)
        {
            // Sends P, I, D and anti-windup in that order as four unlocked frames. Each value is
            // range-checked just before its own frame; the first value out of range logs an error
            // and returns, so earlier values have already been sent and later ones are skipped.
            byte[] data = new byte[8];
            int length = 0;

            int ipar;           //normed parameter
            float fpar;         //normed parameter

            //------- set parameter P -------
            fpar = posP;
            data[0] = 2;
            data[1] = 64;

            if (fpar < 0 || fpar > 30)
            {
                log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_InvalidParameter"));
                return;
            }
            else
            {
                // P is sent in thousandths, big-endian: 1.25 becomes 1250, sent as 4 and 226; the
                // upper bound of 30 gives 30000, which fits in 16 bits.
                ipar = (int)Math.Round(fpar * 1000.0);    //non-unitary format for communication: value/1000
                data[2] = (byte)(ipar / 256);
                data[3] = (byte)(ipar % 256);
                length = 4;
            }

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //------- set parameter I -------
            fpar = posI;
            data[0] = 2;
            data[1] = 65;

            if (fpar < 0 || fpar > 3)
            {
                log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_InvalidParameter2"));
                return;
            }
            else
            {
                ipar = (int)Math.Round(fpar * 10000.0);    //non-unitary format for communication: value/10000
                data[2] = (byte)(ipar / 256);
                data[3] = (byte)(ipar % 256);
                length = 4;
            }

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //------- set parameter D -------
            fpar = posD;
            data[0] = 2;
            data[1] = 66;

            if (fpar < 0 || fpar > 30)
            {
                log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_InvalidParameter3"));
                return;
            }
            else
            {
                // D uses the same thousandths scaling as P.
                ipar = (int)Math.Round(fpar * 1000.0);    //non-unitary format for communication: value/1000
                data[2] = (byte)(ipar / 256);
                data[3] = (byte)(ipar % 256);
                length = 4;
            }

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //------- set Anti Wind up -------
            fpar = posAWU;
            data[0] = 2;
            data[1] = 67;

            if (fpar < 0 || fpar > 255)
            {
                log.ErrorFormat(DravaLix.App.LoadString("HardwareProtocol_InvalidParameter4"));
                return;
            }
            else
            {
                // Anti-windup is rounded to a whole number and sent in one byte, followed by a
                // zero byte.
                ipar = (int)Math.Round(fpar);
                data[2] = (byte)(ipar);
                data[3] = (byte)(0);
                length = 4;
            }

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            // Reached only when all four values were in range and sent.
            log.InfoFormat("PosCtrl set: CAN-ID: {0} PosP: {1} PosI: {2} PosD: {3} PosAWU: {4}", id, posP, posI, posD, posAWU);
        }

        /// <summary>
        /// Sets configuration parameters for stepper reference movements on the given CAN id
        /// </summary>
        /// <param name="id">CAN id</param>
        /// <param name="sinusRefTics">Duration and amplitude of the sinusoidal movement during referencing</param>
        /// <param name="sinusRefMaxCycles">Maximum cycle time in ms during sinusoidal referencing</param>
        /// <param name="refOffset">Offset from endswitch during referencing</param>
        /// <param name="refSpeed">Velocity of approach during referencing</param>
        private void SetStepperRefConfig(int id, int sinusRefTics, int sinusRefMaxCycles, int refOffset, int refSpeed, int refSpeedSlow, bool useIndexAsRef, bool useIniAndIndexAsRef)
        {
            // Sends seven unlocked frames in order: sinus tics, max cycles, offset, reference
            // speed, slow reference speed and the two index flags. Multi-byte values go most
            // significant byte first.
            byte[] data = new byte[8];
            int length = 0;

            //parameter 'sinus referencing tics'
            int l = sinusRefTics;
            data[0] = 2;
            data[1] = 131;
            // The 32-bit value is split into four bytes from high to low, so negative values go
            // out in two's complement: -2 becomes FF FF FF FE.
            data[2] = ((byte)((l >> 24) & 0x0FF));
            data[3] = ((byte)((l >> 16) & 0x0FF));
            data[4] = ((byte)((l >> 8) & 0x0FF));
            data[5] = ((byte)(l & 0x0FF));
            data[6] = 147;
            length = 7;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'sinus referencing max cycles'
            data[0] = 2;
            data[1] = 132;
            // Max cycles fits the two bytes only for 0 to 65535; larger values lose their upper
            // bits.
            data[2] = ((byte)((sinusRefMaxCycles / 256) & 0x0FF));
            data[3] = ((byte)((sinusRefMaxCycles % 256) & 0x0FF));
            data[4] = 148;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'reference offset'
            int o = refOffset;
            data[0] = 2;
            data[1] = 130;
            data[2] = ((byte)((o >> 24) & 0x0FF));
            data[3] = ((byte)((o >> 16) & 0x0FF));
            data[4] = ((byte)((o >> 8) & 0x0FF));
            data[5] = ((byte)(o & 0x0FF));
            data[6] = 146;
            length = 7;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'reference velocity'
            short slv = (short)((refSpeed));
            // The speed has been cut to a signed 16-bit value before splitting, matching the
            // signed decoding in GetStepperRefConfig: -2 goes out as FF FE.
            data[0] = 2;
            data[1] = 129;
            data[2] = ((byte)((slv >> 8) & 0x0FF));
            data[3] = ((byte)((slv) & 0x0FF));
            data[4] = 145;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'slow reference velocity'
            slv = (short)((refSpeedSlow));
            data[0] = 2;
            data[1] = 133;
            data[2] = ((byte)((slv >> 8) & 0x0FF));
            data[3] = ((byte)((slv) & 0x0FF));
            data[4] = 149;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'use index as reference'
            data[0] = 2;
            data[1] = 158;
            data[2] = 0x00;
            data[3] = 0x00;
            // The flag is the low data byte, 1 for true and 0 for false; GetStepperFlags reads it
            // back from the 0x67 reply.
            data[3] = (byte)((useIndexAsRef) ? 0x01 : 0x00);
            data[4] = 174;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            //parameter 'use endswtich and index for reference'
            data[0] = 2;
            data[1] = 159;
            data[2] = 0x00;
            data[3] = 0x00;
            data[3] = (byte)((useIniAndIndexAsRef) ? 0x01 : 0x00);
            data[4] = (byte)'J';
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            // No pause follows this last frame, so in WriteToJoints the first motor setting frame
            // can follow it directly.
            Protocol.SendCANMessage(id, data, length);

            log.InfoFormat("Set AmpParameter Stepper: id={0}, sinusRefTics={1}, sinusRefMaxCycles={2}, refOffset={3}, refSpeed={4}, refSpeedSlow={5}, useIndexAsRef={6}, useIniAndIndexAsRef={7}", id, sinusRefTics, sinusRefMaxCycles, refOffset, refSpeed, refSpeedSlow, useIndexAsRef, useIniAndIndexAsRef);
        }


        /// <summary>
        /// Sets configuration parameters for the stepper motor on the given CAN id
        /// </summary>
        /// <param name="id">CAN id</param>
        /// <param name="SGThreshold">Stallguard sensitivity, de facto HIGHER = more sensitive</param>
        /// <param name="CurrentScale">The scale for the supplied Stepper Coil Current during movement</param>
        /// <param name="currentScaleRest">The scale for the supplied Stepper Coil Current during stand still</param>
        /// <param name="currentScaleRef">The scale for the supplied Stepper Coil Current during movement during the reference run</param>
        private void SetStepperMotorConfig(int id, int SGThreshold, int CurrentScale, int currentScaleStart, int currentScaleRest, int currentScaleRef, int startArea)
        {
            // Sends six unlocked frames: stallguard threshold, then load, start, rest and
            // reference current scales, then start area, each followed by a 30 ms pause with no
            // reply read.
            byte[] data = new byte[8];
            int length = 0;

            //---- set parameter Stallguard Threshold
            data[0] = 2;
            data[1] = 137;
            // The threshold is split with division and remainder by 256; for 0 to 255 this gives a
            // zero high byte and the value itself in the low byte.
            data[2] = (byte)(SGThreshold / 256);
            data[3] = (byte)(SGThreshold % 256);
            data[4] = 153;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);
            
            //--- set parameters currentScale, 'current scale for start', 'current scale for standstill' and 'current scale for reference'
            data[0] = 2;
            data[1] = 136;
            // Each current scale is cast to one byte, so only values 0 to 255 are sent unchanged.
            data[2] = (byte)CurrentScale;
            data[3] = 152;
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            data[0] = 2;
            data[1] = 140;
            data[2] = (byte)currentScaleStart;
            data[3] = 156;
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            data[0] = 2;
            data[1] = 138;
            data[2] = (byte)currentScaleRest;
            data[3] = 154;
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            data[0] = 2;
            data[1] = 139;
            data[2] = (byte)currentScaleRef;
            data[3] = 155;
            length = 4;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            
            //StartArea
            data[0] = 2;
            data[1] = 141;
            // Start area is sent big-endian in two bytes, the layout GetStepperFlags decodes from
            // the 0x67 reply.
            data[2] = (byte)(startArea / 256);
            data[3] = (byte)(startArea % 256);
            data[4] = 157;
            length = 5;

            Protocol.UnlockEEPROM_CANid(id);
            Protocol.SendCANMessage(id, data, length);
            Protocol.WaitMS(30);

            

            log.InfoFormat("StepperMotorConfig set: CAN-ID: {0} SGThreshold: {1}, CurrentScale: {2} CurrentScaleRest: {3} CurrentScaleRef: {4} StartArea: {5}", id, SGThreshold, CurrentScale, currentScaleRest, currentScaleRef, startArea);

        }

        #endregion
    }
}
