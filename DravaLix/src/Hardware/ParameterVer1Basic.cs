/*
 * Reads and writes the per-joint parameter sets of stepper amplifiers, both over CAN and as XML
 * parameter files. ReadDataFromFW fills one ampParameter by calling four Get* methods. Each Get*
 * method flushes the bus, sends short requests to the joint's CAN id and accepts a reply read from
 * id + 1 only when its first byte echoes the request character. SetParameterToFW goes the other
 * way: for each joint it calls five Set* methods, which unlock EEPROM on that id before every
 * message they send. WriteDataToFile and WriteParameterSet emit one Joint<n> element per set under
 * a Configuration header, and ReadParameterFile parses those back. The static protocol field is
 * shared by all hardware calls and must be assigned before any of them runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Windows;


using DravaLix;

namespace Hardware
{
    /// <summary>
    /// Basic File READ/WRITE functions for MotorDriverV1Basic amplifiers.
    /// </summary>
    class ParameterVer1Basic
    {
        public static HardwareProtocol protocol;

        /// <summary>
        /// MethodBase.GetCurrentMethod() in a static initializer has ParameterVer1Basic as its
        /// declaring type, so log output is tagged with this class.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constant false, so the raw byte dumps and FAIL markers in the Get* methods are skipped;
        /// setting it to true logs every CAN reply that is read.
        /// </summary>
        private static readonly bool flagReadAllDebug = false;

        /// <summary>
        /// Returns true only if the version query and all four Get* groups succeed. Every group
        /// runs even after an earlier one fails, so par can come back partly refreshed with false.
        /// Fields from a rejected reply mostly keep their entry values.
        /// </summary>
        public static bool ReadDataFromFW(ref ampParameter par)
        {
            bool res = true;
            int devID = par.id;

            if (!protocol.GetAmpVersion(devID, ref par.version)) res = false;

            // The argument order here is maxCom, maxLag, maxCurrent, which differs from
            // SetErrorConfig's maxMissedCom, maxCurrent, maxLag, so check both call sites when the
            // order changes.
            if (!GetErrorConfig(devID, ref par.comTimeOut, ref par.maxLag, ref par.maxCurrent, ref par.minSupplyVoltage, ref par.maxTemp, ref par.encErrorDetection)) res = false;
            if (!GetPosCtrlConfig(devID, ref par.posP, ref par.posI, ref par.posD, ref par.posAWU)) res = false;
            // GetStepperFlags decodes two replies: 'b' carries the current scales, the packed flag
            // word and the stall threshold, and 'g' carries the start current, the start area and
            // the two index-reference flags.
            if (!GetStepperFlags(devID, ref par.encoder, ref par.swapEncDir, ref par.endSwitchRising, ref par.stopOnEndSwitch, ref par.useIndexAsRef, ref par.useIniAndIndexAsRef, ref par.refStraight, ref par.refSinus, ref par.refHalf, ref par.refFromBothSides, ref par.microstepping, ref par.sgThreshold, ref par.csLoad, ref par.csStart, ref par.csRef, ref par.csIdle, ref par.startArea)) res = false;
            // The reference offset and speeds and the sinus search settings come from three
            // further replies, 'c', 'd' and 'e'.
            if (!GetStepperRefConfig(devID, ref par.sinusRefTics, ref par.sinusRefMaxCycles, ref par.offset, ref par.refSpeed, ref par.refSpeedSlow)) res = false;

            // res is false if any one of the five reads above reported a failure.
            return res;
        }

        /// <summary>
        /// Sends each set in par to its amplifier in array order. No reply is read and nothing is
        /// returned, so success cannot be seen from here. An empty array only pauses and flushes
        /// the bus.
        /// </summary>
        public static void SetParameterToFW(ampParameter[] par)
        {
            // The pause, flush and second pause clear pending CAN traffic before the first
            // parameter message goes out.
            protocol.WaitMS(100);
            protocol.FlushCANDevice();
            protocol.WaitMS(100);

            int numOfJoints = par.Length;

            for (int i = 0; i < numOfJoints; i++)
            {
                // The flag word goes first. useIndexAsRef and useIniAndIndexAsRef are not part of
                // it; SetStepperRefConfig sends them later.
                SetStepperFlags(par[i].id, par[i].encoder, par[i].swapEncDir, par[i].endSwitchRising, par[i].stopOnEndSwitch, par[i].refStraight, par[i].refSinus, par[i].refHalf, par[i].refFromBothSides, par[i].microstepping);
                // The positional order must match SetErrorConfig's signature, with maxCurrent
                // before maxLag, not the order GetErrorConfig uses.
                SetErrorConfig(par[i].id, par[i].comTimeOut, par[i].maxCurrent, par[i].maxLag, par[i].minSupplyVoltage, par[i].maxTemp, par[i].encErrorDetection);
                // If one gain is out of range, SetPosCtrlConfig returns early and sends neither
                // that gain nor the gains after it. This loop still goes on to the reference and
                // motor settings.
                SetPosCtrlConfig(par[i].id, par[i].posP, par[i].posI, par[i].posD, par[i].posAWU);
                SetStepperRefConfig(par[i].id, par[i].sinusRefTics, par[i].sinusRefMaxCycles, par[i].offset, par[i].refSpeed, par[i].refSpeedSlow, par[i].useIndexAsRef, par[i].useIniAndIndexAsRef);
                // csLoad maps to CurrentScale and csIdle to currentScaleRest. These are the fields
                // GetStepperFlags fills from bytes 3 and 2 of the 'b' reply.
                SetStepperMotorConfig(par[i].id, par[i].sgThreshold, par[i].csLoad, par[i].csStart, par[i].csIdle, par[i].csRef, par[i].startArea);
            }
        }

        /// <summary>
        /// filename works in both directions. On entry it is a name relative to the data directory,
        /// or empty to request a generated backup name. On return it holds the full path used.
        /// Returns the number of Joint elements written, or 0 after any exception, which is logged.
        /// failed only changes the generated name.
        /// </summary>
        public static int WriteDataToFile(ref string filename, ref ampParameter[] par, bool failed)
        {
            try
            {
                // With an empty name, a file under a Backup subfolder is named from the current
                // date and time.
                if (filename.Length == 0)
                {
                    DateTime dt = DateTime.Now;
                    // The date and time parts are not zero padded; a month of 5 and a minute of 7
                    // appear as "5" and "7".
                    string date = dt.Date.Year.ToString() + "-" + dt.Date.Month.ToString() + "-" + dt.Date.Day.ToString();
                    string time = dt.Hour.ToString() + "-" + dt.Minute.ToString() + "-" + dt.Second.ToString();
                    // A failed run adds "_failed" just before the ".dat" extension.
                    string failure = failed ? "_failed" : "";

                    // CreateDirectory does nothing when the Backup folder already exists, so
                    // repeated backups are fine.
                    filename = "Backup" + "\\" + "AmpParamBackup_" + date + "_" + time + failure + ".dat";
                    // Create a "Backup" folder in the data directory
                    Directory.CreateDirectory(DataTypes.Blackboard.Instance.DataDirectory + "\\Backup");
                }
                // The prefix is added to generated and caller-supplied names alike, so a caller's
                // name must be relative to the data directory.
                filename = DataTypes.Blackboard.Instance.DataDirectory + "\\" + filename;
                log.InfoFormat("Writing parameter file with {0} sets: {1}", par.Length, filename);

                // StreamWriter replaces an existing file at this path rather than appending.
                StreamWriter stream = new StreamWriter(filename);
                int NrJoints = par.Length;
                int NrOfParSets = 0;

                // ReadParameterFile holds the same string and rejects files whose ModuleType
                // differs, so both must change together.
                string moduleType = "RailStepperV02";

                // These two XML comment lines come before the root element; ReadParameterFile
                // skips past them with MoveToContent.
                stream.WriteLine("<!-- Parameter set for Northwind Automation robotics control  /-->");
                stream.WriteLine("<!-- support@northwind.example                                /-->");
                stream.WriteLine("<AmpParameter>");
                // NrOfJoints tells ReadParameterFile how many entries to allocate and which
                // Joint<n> names to look for, so it must equal the number of Joint elements
                // written below.
                stream.WriteLine("    <Configuration ModuleType=\"" + moduleType + "\" NrOfJoints=\"" + NrJoints.ToString() + "\"/>");
                stream.WriteLine("");

                // the following parameters have to be written for each joint
                for (int i = 0; i < NrJoints; i++)
                {
                    // The element name comes from the loop index i, not from par[i].id, so joints
                    // are always numbered Joint0 onward, whatever their CAN ids are.
                    WriteParameterSet(i, par[i], stream);
                    NrOfParSets++;
                }

                stream.WriteLine("</AmpParameter>");

                // Flush and Close run only on this success path.
                stream.Flush();
                stream.Close();

                log.InfoFormat("Parameter file {0} written successfully.", filename);

                return NrOfParSets;
            }
            catch (Exception exc)
            {
                // The resource string is used as a format with the path (already prefixed at this
                // point when the failure came after that step) and the exception message.
                log.ErrorFormat(App.LoadString("HardwareProtocol_FileWriteError"), filename, exc.Message);
                return 0;
            }
        }

        /// <summary>
        /// Builds one self-closing Joint&lt;nrOfSet&gt; element holding every field of set as an
        /// attribute, then writes it with one WriteLine. An exception is logged with the set number
        /// and swallowed, so the caller carries on.
        /// </summary>
        public static void WriteParameterSet(int nrOfSet, ampParameter set, StreamWriter stream)
        {
            try
            {
                string tmp;

                // The gains use the invariant culture with fixed decimals, so the separator stays
                // '.' on any system. Examples: posP 1.5 becomes "1.500", posI 0.02 becomes
                // "0.0200" and posAWU 12.6 becomes "13". ReadParameterFile parses them back with
                // the invariant culture.
                IFormatProvider invFormat = CultureInfo.InvariantCulture;

                // Integers and booleans use plain ToString. Booleans come out as "True"/"False",
                // which bool.Parse accepts when the file is read. ReadParameterFile does not parse
                // the Version attribute.
                tmp = "    <Joint" + nrOfSet.ToString() + " ID=\"" + set.id.ToString() + "\" Version=\"" + set.version + "\"" + Environment.NewLine +
                        "         ComTimeOut=\"" + set.comTimeOut.ToString() + "\" MaxCurrent=\"" + set.maxCurrent.ToString() + "\" MaxLag=\"" + set.maxLag.ToString() + "\" EncoderErrorDetection=\"" + set.encErrorDetection.ToString() +
                        "\" PosP=\"" + set.posP.ToString("0.000", invFormat) + "\" PosI=\"" + set.posI.ToString("0.0000", invFormat) + "\" PosD=\"" + set.posD.ToString("0.000", invFormat) + "\" PosAWU=\"" + set.posAWU.ToString("0", invFormat) + "\"" + Environment.NewLine +
                        "         Encoder=\"" + set.encoder.ToString() + "\" SwapEncoderDirection=\"" + set.swapEncDir.ToString() + "\" EndSwitchRising=\"" + set.endSwitchRising.ToString() + "\" StopOnEndSwitch=\"" + set.stopOnEndSwitch.ToString() +
                        "\" UseIndexAsRef=\"" + set.useIndexAsRef.ToString() + "\" UseIniAndIndexAsRef=\"" + set.useIniAndIndexAsRef.ToString() + "\"" + Environment.NewLine +
                        "         RefStraight=\"" + set.refStraight.ToString() + "\" RefSinus=\"" + set.refSinus.ToString() + "\" RefHalf=\"" + set.refHalf.ToString() + "\" SinusRefTics=\"" + set.sinusRefTics.ToString() + "\" SinusRefMaxCycles=\"" + set.sinusRefMaxCycles.ToString() +
                        "\"" + Environment.NewLine +
                        "         Offset=\"" + set.offset.ToString() + "\" RefSpeed=\"" + set.refSpeed.ToString() + "\" RefSpeedSlow=\"" + set.refSpeedSlow.ToString() + "\" RefFromBothSides=\"" +
                                                                         set.refFromBothSides.ToString() + "\"" + Environment.NewLine +
                        "         SGThreshold=\"" + set.sgThreshold.ToString() + "\" CSLoad=\"" + set.csLoad.ToString() + "\" CSStart=\"" + set.csStart.ToString() + "\" CSIdle=\"" + set.csIdle.ToString() + "\" CSRef=\"" + set.csRef.ToString() + "\" StartArea=\"" + set.startArea.ToString() + "\"" + Environment.NewLine +
                        "         MinSupplyVoltage=\"" + set.minSupplyVoltage.ToString() + "\" MaxTemperature=\"" + set.maxTemp.ToString() + "\" Microstepping=\"" + set.microstepping.ToString() + "\"" + Environment.NewLine +
                        "        />" + Environment.NewLine;

                // WriteLine adds a newline after the trailing Environment.NewLine, which leaves a
                // blank line between joints.
                stream.WriteLine(tmp);
            }
            catch (Exception exc)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_SetWriteError"), nrOfSet, exc.Message);
            }
        }

        /// <summary>
        /// Replaces par with a new array sized by the Configuration element and fills
        /// Joint0..Joint(n-1) from their attributes. Returns NrOfJoints as given in the file.
        /// Configuration must come before the Joint elements: until then JointCount is 0 and no
        /// joint is matched. A parse error, a missing required attribute or a wrong ModuleType
        /// throws out of this method.
        /// </summary>
        public static int ReadParameterFile(string filename, ref ampParameter[] par)
        {
            int JointCount = 0;
            string moduleType = "RailStepperV02";

            // Setting XmlResolver to null stops the reader from resolving external DTDs or
            // entities that the file references.
            XmlTextReader reader = new XmlTextReader(filename);
            reader.XmlResolver = null;
            // MoveToContent skips the leading comments and stops on the root element; the first
            // Read then moves past the root, so the root's own name is never checked.
            reader.MoveToContent();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Configuration")
                    {
                        // int.Parse throws when NrOfJoints is missing (null) or not numeric. A
                        // second Configuration element would allocate a new array and drop the
                        // joints read so far.
                        JointCount = int.Parse(reader.GetAttribute("NrOfJoints"));
                        par = new ampParameter[JointCount];
                        // The check comes after the allocation, so on a mismatch the caller's par
                        // has already been replaced by the new array when the exception leaves.
                        if (reader.GetAttribute("ModuleType") != moduleType)
                        {
                            throw new Exception(App.LoadString("HardwareProtocol_ModuleTypeMismatch"));
                        }
                    }

                    // Each element name is compared with every Joint<i> name. Names with an index
                    // at or above NrOfJoints match nothing and are ignored. A Joint<i> that
                    // appears twice overwrites the earlier entry.
                    for (int i = 0; i < JointCount; i++)
                    {
                        string jStr = "Joint" + i.ToString();

                        if (reader.Name == jStr)
                        {
                            par[i] = new ampParameter();
                            reader.GetAttribute("ID");

                            // int.Parse(null) throws ArgumentNullException, so each plain Parse
                            // call below makes its attribute mandatory.
                            par[i].id = int.Parse(reader.GetAttribute("ID"));
                            par[i].comTimeOut = int.Parse(reader.GetAttribute("ComTimeOut"));
                            par[i].maxCurrent = int.Parse(reader.GetAttribute("MaxCurrent"));
                            par[i].maxLag = int.Parse(reader.GetAttribute("MaxLag"));
                            int encErrDet = 0;
                            // EncoderErrorDetection is optional: TryParse fails on a missing or
                            // non-numeric value, and 1000 is used instead.
                            if (int.TryParse(reader.GetAttribute("EncoderErrorDetection"), out encErrDet))
                                par[i].encErrorDetection = encErrDet;
                            else
                                par[i].encErrorDetection = 1000;
                            // The invariant culture matches the "0.000"-style output of
                            // WriteParameterSet, so "1.500" reads as 1.5 on any system.
                            par[i].posP = float.Parse(reader.GetAttribute("PosP"), CultureInfo.InvariantCulture);
                            par[i].posI = float.Parse(reader.GetAttribute("PosI"), CultureInfo.InvariantCulture);
                            par[i].posD = float.Parse(reader.GetAttribute("PosD"), CultureInfo.InvariantCulture);
                            par[i].posAWU = float.Parse(reader.GetAttribute("PosAWU"), CultureInfo.InvariantCulture);
                            // bool.Parse ignores case and surrounding whitespace, so "True",
                            // "true" and " False " are all accepted.
                            par[i].encoder = bool.Parse(reader.GetAttribute("Encoder"));
                            par[i].swapEncDir = bool.Parse(reader.GetAttribute("SwapEncoderDirection"));
                            par[i].endSwitchRising = bool.Parse(reader.GetAttribute("EndSwitchRising"));
                            par[i].stopOnEndSwitch = bool.Parse(reader.GetAttribute("StopOnEndSwitch"));
                            // The field is set to false first, so a missing attribute
                            // (bool.Parse(null) throws) leaves false rather than a stale value.
                            try { par[i].useIndexAsRef = false; par[i].useIndexAsRef = bool.Parse(reader.GetAttribute("UseIndexAsRef")); }
                            catch (Exception) { }// use default value in par[i].useIndexAsRef, if parameter is not found in file (exception is thrown by bool.Parse())
                            try { par[i].useIniAndIndexAsRef = false; par[i].useIniAndIndexAsRef = bool.Parse(reader.GetAttribute("UseIniAndIndexAsRef")); }
                            catch (Exception) { }// use default value in par[i].useIniAndIndexAsRef, if parameter is not found in file (exception is thrown by bool.Parse())
                            par[i].refStraight = bool.Parse(reader.GetAttribute("RefStraight"));
                            par[i].refSinus = bool.Parse(reader.GetAttribute("RefSinus"));
                            par[i].refHalf = bool.Parse(reader.GetAttribute("RefHalf"));
                            // The reference-search values are plain ints and must be present; the
                            // file holds them as written by WriteParameterSet.
                            par[i].sinusRefTics = int.Parse(reader.GetAttribute("SinusRefTics"));
                            par[i].sinusRefMaxCycles = int.Parse(reader.GetAttribute("SinusRefMaxCycles"));
                            par[i].offset = int.Parse(reader.GetAttribute("Offset"));
                            par[i].refSpeed = int.Parse(reader.GetAttribute("RefSpeed"));
                            par[i].refSpeedSlow = int.Parse(reader.GetAttribute("RefSpeedSlow"));
                            par[i].refFromBothSides = bool.Parse(reader.GetAttribute("RefFromBothSides"));
                            // SGThreshold is read as written, including a leading minus sign, with
                            // no 7-bit conversion as done for CAN replies.
                            par[i].sgThreshold = int.Parse(reader.GetAttribute("SGThreshold"));
                            par[i].csLoad = int.Parse(reader.GetAttribute("CSLoad"));
                            par[i].csStart = int.Parse(reader.GetAttribute("CSStart"));
                            par[i].csIdle = int.Parse(reader.GetAttribute("CSIdle"));
                            par[i].csRef = int.Parse(reader.GetAttribute("CSRef"));
                            par[i].startArea = int.Parse(reader.GetAttribute("StartArea"));
                            par[i].minSupplyVoltage = int.Parse(reader.GetAttribute("MinSupplyVoltage"));
                            par[i].maxTemp = int.Parse(reader.GetAttribute("MaxTemperature"));
                            par[i].microstepping = int.Parse(reader.GetAttribute("Microstepping"));

                        }
                    }
                }
            }
            // The reader is closed only here, after the whole document has been read.
            reader.Close();
            // The count logged and returned is NrOfJoints from the file, not the number of Joint
            // elements actually found.
            log.InfoFormat(App.LoadString("HardwareProtocol_ParametersRead"), JointCount);
            return JointCount;
        }

        /// <summary>
        /// Reads the error limits in two request/reply exchanges, 'P' and then 'U'. Returns false
        /// without touching anything when there is no connection. Otherwise it returns false if
        /// either reply is rejected; the other exchange still runs and stores its values. All
        /// 16-bit fields are decoded big-endian and unsigned.
        /// </summary>
        public static bool GetErrorConfig(int id, ref int maxCom, ref int maxLag, ref int maxCurrent, ref int minSupply, ref int maxTemp, ref int encErrorDetection)
        {
            // Eight bytes is the largest data field of a classic CAN frame.
            byte[] buffer = new byte[8];
            int size = 0;
            long time = 0;
            bool retValue = true;

            if (!protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for id {0}", id);
                return false;
            }
            // The pause, flush and second pause clear frames left by earlier traffic before the
            // request is sent.
            protocol.WaitMS(100);
            protocol.FlushCANDevice();
            protocol.WaitMS(25);

            // request com error parameters from module
            if (flagReadAllDebug) log.DebugFormat("GetErrorConfig1 on CAN ID {0}: ", id);
            // Each request is two bytes: 3 in buffer[0] and the command character in buffer[1].
            // The reply is expected on id + 1.
            buffer[0] = 3;
            buffer[1] = 80; //'P' for parameter message
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            // This is a fixed 200 ms wait with no polling. A reply that arrives later is missed,
            // and the echo check below fails.
            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetErrorConfig1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            // The reply counts only if its first byte echoes the 'P' request; any other frame on
            // id + 1 is rejected.
            if (buffer[0] == 80)
            {
                // Example: the reply bytes 80, 0x01, 0xF4, 0x07, 0xD0, 150, 0x03, 0xE8 give maxCom
                // 500, maxLag 2000, maxCurrent 600 and encErrorDetection 1000.
                maxCom = buffer[1] * 256 + buffer[2];
                maxLag = buffer[3] * 256 + buffer[4];
                // Current travels as a quarter in a single byte, the inverse of SetErrorConfig's i
                // / 4. Values read back are multiples of 4, from 0 to 1020.
                maxCurrent = buffer[5] * 4;
                encErrorDetection = buffer[6] * 256 + buffer[7];

                log.InfoFormat("GetConfig: Com {0} Lag {1} Current{2} EncErrorDetection {3}", maxCom, maxLag, maxCurrent, encErrorDetection);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetErrorConfig1 FAIL!");
                retValue = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }


            // request supply and temperature error parameters from module
            buffer = new byte[8]; // empty content
            // This second exchange is not preceded by a flush; only the 'U' echo check separates
            // its reply from the first.
            protocol.WaitMS(100);
            if (flagReadAllDebug) log.DebugFormat("GetErrorConfig2 on CAN ID {0}: ", id);
            buffer[0] = 3;
            buffer[1] = 85; //'U' for second parameter message
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetErrorConfig2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 85)
            {
                // The decode is unsigned: bytes 0x2E, 0xE0 give 12000, and no negative value can
                // come out of it.
                minSupply = (buffer[1] * 256) + buffer[2];
                maxTemp = (buffer[3] * 256) + buffer[4];

                log.InfoFormat("GetConfig: MinSupply {0} MaxTemp {1}", minSupply, maxTemp);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetErrorConfig2 FAIL!");
                retValue = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }


            buffer = new byte[8]; //empty content

            return retValue;
        }

        public static bool GetPosCtrlConfig(int id, ref float P, ref float I, ref float D, ref float AntiWindUp)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            long time = 0;
            bool retValue = true;

            if (!protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for id {0}", id);
                return false;
            }
            protocol.WaitMS(100);
            protocol.FlushCANDevice();
            protocol.WaitMS(25);

            // request model parameters from module
            buffer[0] = 3;
            buffer[1] = 81; //'Q' for second parameter request
            // Three bytes are sent here rather than two; the third is the zero left in the new
            // buffer.
            size = 3;
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetPosCtrl1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 81)
            {
                P = 0.001f * ((buffer[1] * 256) + buffer[2]);
                I = 0.0001f * ((buffer[3] * 256) + buffer[4]);
                D = 0.001f * ((buffer[5] * 256) + buffer[6]);
                // The anti-windup byte is used unscaled, so it lies between 0 and 255.
                AntiWindUp = buffer[7];

                log.InfoFormat("GetConfig PosCtrl: P {0}, I {1}, D {2}, AntiWindUp {3}", P, I, D, AntiWindUp);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetPosCtrl1 FAIL!");
                retValue = false;
                log.Error("GetConfig PosCtrl: wrong message ID or content in answer");
            }
            buffer = new byte[8];
            return retValue;
        }

        /// <summary>
        /// Reads two stepper replies, 'b' and 'g'. Returns false without touching anything when
        /// there is no connection, and false when either reply is rejected. The two index-reference
        /// flags are reset to false before the 'g' check, so after a failed 'g' reply they come
        /// back false while csStart and startArea keep their entry values.
        /// </summary>
        public static bool GetStepperFlags(int id, ref bool enc, ref bool swapEnc, ref bool ESRising, ref bool stopOnES, ref bool useIndexAsRef, ref bool useIniAndIndexAsRef, ref bool refStraight, ref bool refSinus, ref bool refHalf, ref bool bothSides, ref int microstepping, ref int sgThreshold, ref int csLoad, ref int csStart, ref int csRef, ref int csIdle, ref int startArea)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            long time = 0;
            bool retValue = true;

            if (!protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetStepperFlags for id {0}", id);
                return false;
            }
            protocol.WaitMS(100);
            protocol.FlushCANDevice();
            protocol.WaitMS(25);

            // request model parameters from module
            buffer[0] = 3;
            buffer[1] = 98; //'b' for first stepper motor parameter message
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetStepperFlags1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            // The 'b' reply is accepted only when its first byte is 98, the echo of the 'b'
            // request.
            if (buffer[0] == 98)
            {
                // Byte 1 is the reference scale, byte 2 the idle scale and byte 3 the load scale.
                // SetStepperMotorConfig writes these as separate commands 139, 138 and 136.
                csRef = buffer[1]; //currentScaleRef
                csIdle = buffer[2]; //currentScaleRest
                csLoad = buffer[3]; //CurrentScale
                // Layout of the flag word: bit 15 encoder, 14 swap encoder direction, 13 stop on
                // end switch, 12 end switch rising, bits 8-11 microstepping, and bits 0-3
                // RefStraight, RefSinus, RefHalf and RefFromBothSides. SetStepperFlags builds the
                // same layout. Example: 0x9305 gives encoder, end switch rising, microstepping 3,
                // RefHalf and RefStraight; everything else is false.
                int fl = (buffer[4] * 256) + buffer[5];
                // The threshold is read as 7-bit two's complement: raw 0 to 63 stays as it is, and
                // raw 64 to 127 becomes -64 to -1, so raw 120 gives -8.
                sgThreshold = (buffer[6] * 256) + buffer[7]; //StallGuardThreshold in Signed Int
                if (sgThreshold > 63) //63 is largest positve signed Int with 7 Bits
                    sgThreshold = sgThreshold - 128;


                log.InfoFormat("GetConfigStepper 0x62: currentScaleRest {0}, currentScale {1}, currentScaleRef {2}, flags {3}, sgThreshold {4}", csIdle, csLoad, csRef, fl, sgThreshold);
                // Each test below copies one bit into its output, true when set and false
                // otherwise, so every flag is overwritten once the reply is accepted.
                if ((fl & (0x8000)) > 0) //Encoder
                    enc = true;
                else
                    enc = false;
                if ((fl & (0x4000)) > 0) //SwapEncoderDirection
                    swapEnc = true;
                else
                    swapEnc = false;
                if ((fl & (0x2000)) > 0) //StopOnEndSwitch
                    stopOnES = true;
                else
                    stopOnES = false;
                if ((fl & (0x1000)) > 0) //EndSwitchRising
                    ESRising = true;
                else
                    ESRising = false;
                if ((fl & (0x0008)) > 0) //RefFromBothSides
                    bothSides = true;
                else
                    bothSides = false;


                if ((fl & (0x0004)) > 0) //RefHalf
                    refHalf = true;
                else
                    refHalf = false;
                if ((fl & (0x0002)) > 0) //refSinus
                    refSinus = true;
                else
                    refSinus = false;
                if ((fl & (0x0001)) > 0) //RefStraight
                    refStraight = true;
                else
                    refStraight = false;

                // Shifting by 8 and masking with 0x0F keeps bits 8-11: 0x9305 gives 0x93 & 0x0F =
                // 3.
                int microstep = (fl >> 8) & 0x0F;
                microstepping = microstep;
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetStepperFlags1 FAIL!");
                retValue = false;
                log.Error("GetConfigStepper 0x62: wrong message ID or content in answer");
            }

            // No flush comes before this second request, so only the check for 103 ('g') separates
            // its reply from other traffic on id + 1.
            protocol.WaitMS(100);
            buffer = new byte[8]; // empty content
            buffer[0] = 3;
            buffer[1] = (byte)'g';
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            // Reset here so that a rejected 'g' reply leaves both index flags false.
            useIndexAsRef = false;
            useIniAndIndexAsRef = false;
            if (flagReadAllDebug) log.DebugFormat("GetStepperFlags2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 103) // 'g'
            {

                csStart = buffer[1]; //currentScaleStart
                // Start area is unsigned 16-bit big-endian, the same split that
                // SetStepperMotorConfig writes with startArea / 256 and % 256.
                startArea = 256 * buffer[2] + buffer[3]; //Speed breaks under this value are triggered by momentarily closing end switch; unit [ustep/pos/60sec]

                // Only a byte of exactly 1 counts as true; 0, 2 or 255 all give false.
                useIndexAsRef = (buffer[4] == 1) ? true : false; //Reference Search: Use INDEX from Encoder as Reference
                useIniAndIndexAsRef = (buffer[5] == 1) ? true : false; //Reference Search: If Ini is configured, drive to Index after search

                log.InfoFormat("StepperFlags loaded: csStart={0}, startArea={1}, useIndexAsRef={2}, useIniAndIndexAsRef={3}", csStart, startArea, useIndexAsRef, useIniAndIndexAsRef);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetStepperFlags2 FAIL!");
                retValue = false;
                log.Error("GetConfigStepper 0x67: wrong message ID or content in answer");
            }

            buffer = new byte[8];
            return retValue;
        }

        /// <summary>
        /// Reads the reference-search settings in three exchanges, 'c', 'd' and 'e', accepted by
        /// the echoes 0x63, 0x64 and 0x65. Every exchange runs even if an earlier one failed.
        /// Returns false on no connection or on any rejected reply. 32-bit values sit big-endian in
        /// bytes 1-4 and 16-bit values in bytes 6-7; byte 5 is not read.
        /// </summary>
        public static bool GetStepperRefConfig(int id, ref int sinusRefTics, ref int sinusRefMaxCycles, ref int refOffset, ref int refSpeed, ref int refSpeedSlow)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            long time = 0;
            bool retValue = true;

            if (!protocol.GetConnectionStatus())
            {
                log.ErrorFormat("--> No Connection while trying to GetStepperRefConfig for id {0}", id);
                return false;
            }
            protocol.WaitMS(100);
            protocol.FlushCANDevice();
            protocol.WaitMS(25);

            // request model parameters from module
            buffer[0] = 3;
            buffer[1] = (byte)'c';
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetStepperRef1 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 0x63)
            {
                // Four bytes are shifted into a 32-bit int with the most significant byte first,
                // so the top bit becomes the sign: 00 01 86 A0 gives 100000, and FF FF FF 9C gives
                // -100.
                int len = 0;
                len |= buffer[1];
                len <<= 8;
                len |= buffer[2];
                len <<= 8;
                len |= buffer[3];
                len <<= 8;
                len |= buffer[4];
                refOffset = len;
                // refSp is a short: each compound shift or OR converts back to short, so the speed
                // is signed 16-bit. For example 0xFF, 0x38 gives -200, which matches the (short)
                // cast in SetStepperRefConfig.
                short refSp = 0;
                refSp |= buffer[6];
                refSp <<= 8;
                refSp |= buffer[7];
                refSpeed = refSp;

                log.InfoFormat("GetConfigStepper 0x63: refOffset {0}, refSpeed {1}", refOffset, refSpeed);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetStepperRef1 FAIL!");
                retValue = false;
                log.Error("GetConfigStepper 0x63: wrong message ID or content in answer");
            }

            buffer = new byte[8]; // empty content
            protocol.WaitMS(100);
            buffer[0] = 3;
            buffer[1] = (byte)'d';
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetStepperRef2 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 0x64)
            {
                int len = 0;
                len |= buffer[1];
                len <<= 8;
                len |= buffer[2];
                len <<= 8;
                len |= buffer[3];
                len <<= 8;
                len |= buffer[4];
                sinusRefTics = len;
                // maxCycl is an int, so this value is unsigned: 0xFF, 0x38 gives 65336, unlike the
                // signed speed fields.
                int maxCycl = 0;
                maxCycl |= buffer[6];
                maxCycl <<= 8;
                maxCycl |= buffer[7];
                sinusRefMaxCycles = maxCycl;

                log.InfoFormat("GetConfigStepper 0x64: refSinusTics {0}, refSinusMaxCycles {1}", sinusRefTics, sinusRefMaxCycles);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetStepperRef2 FAIL!");
                retValue = false;
                log.Error("GetConfigStepper 0x64: wrong message ID or content in answer");
            }

            buffer = new byte[8]; // empty content
            protocol.WaitMS(100);
            buffer[0] = 3;
            buffer[1] = (byte)'e';
            size = 2;
            protocol.SendCANMessage(id, buffer, size);

            protocol.WaitMS(200);
            protocol.GetLastCANMessage(id + 1, ref buffer, ref size, ref time);
            if (flagReadAllDebug) log.DebugFormat("GetStepperRef3 Data on ID {0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", id + 1, size, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            if (buffer[0] == 0x65)
            {
                // The search distance is decoded in the same 32-bit way and shows up in the log
                // below.
                int srchDist = 0;
                srchDist |= buffer[1];
                srchDist <<= 8;
                srchDist |= buffer[2];
                srchDist <<= 8;
                srchDist |= buffer[3];
                srchDist <<= 8;
                srchDist |= buffer[4];
                // As in the 'c' reply, the slow reference speed goes through a short and so is
                // signed 16-bit.
                short refSpSl = 0;
                refSpSl |= buffer[6];
                refSpSl <<= 8;
                refSpSl |= buffer[7];
                refSpeedSlow = refSpSl;

                log.InfoFormat("GetConfigStepper 0x65: searchDist {0}, refSpeedSlow {1}", srchDist, refSpeedSlow);
            }
            else
            {
                if (flagReadAllDebug) log.DebugFormat("GetStepperRef3 FAIL!");
                retValue = false;
                log.Error("GetConfigStepper 0x65: wrong message ID or content in answer");
            }
            buffer = new byte[8]; // empty content

            return retValue;
        }

        /// <summary>
        /// Packs the flag booleans and the microstepping setting into one 16-bit word, in the
        /// layout GetStepperFlags decodes, and sends it as command 128. Each bit is added at most
        /// once, so += acts like a bitwise OR. Microstepping is shifted and masked to bits 8-11, so
        /// 17 becomes 1. The index-reference flags are not in this word.
        /// </summary>
        public static void SetStepperFlags(int id, bool enc, bool swapEnc, bool ESRising, bool stopOnES, bool refStraight, bool refSinus, bool refHalf, bool bothSides, int microstepping)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            int flags = 0;

            // set bits for MICROSTEPPING, using bits 8 to 11
            flags = ((microstepping << 8) & 0x0F00);

            // set bit for ENCODER
            // if first bit is on (8.), the motor has an encoder
            if (enc) flags += (0x8000);

            // set bit for REVERSED ENCODER DIRECTION
            // if second bit is on (4.), the encoder as to be considered in reverse direction
            if (swapEnc) flags += (0x4000);

            // bit 14 = 0x2000 = 8192 StopOnEndSwitch (crude stop)
            if (stopOnES) flags += (0x2000);

            // bit 13 = 0x1000 = 4096 EndSwitchRising
            if (ESRising) flags += (0x1000);

            // bit 0 = 0x0001 = 1 RefStraight
            if (refStraight) flags += 1;

            // bit 1 = 0x0002 = 2 RefSinus
            if (refSinus) flags += (0x0002);

            // bit 2 = 0x0004 = 4 RefHalf
            if (refHalf)  flags += (0x0004);

            // bit 3 = 0x0008 = 8 RefFromBothSides
            if (bothSides) flags += (0x0008);


            // Frame layout: 2 in buffer[0], command 128, the flag word's high and low bytes, then
            // a fixed trailing byte 144 that does not change with the flags.
            buffer[0] = 2; //RFGroup 2 Message size
            buffer[1] = 128; // 'set' command for the first parameter variable
            // Example: flags 0x9305 give buffer[2] = 0x93 and buffer[3] = 0x05.
            buffer[2] = (byte)(flags / 256);
            buffer[3] = (byte)(flags % 256);
            buffer[4] = 144;
            size = 5;

            // set new parameters, but do not write to EEPROM now
            // this way, we can write all parameters to EEPROM at the same time 
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            // A 30 ms pause follows the send before the caller moves on to the next command.
            protocol.WaitMS(30);

            log.InfoFormat(App.LoadString("HardwareProtocol_StepperFlag"), id, flags);
        }

        /// <summary>
        /// Sends six error-limit messages, unlocking EEPROM before each one and pausing 30 ms after
        /// it. maxMissedCom, maxCurrent and maxLag are clamped to fixed ranges. minSupply, maxTemp
        /// and encErrorDetection are only cut to 16 bits by a short cast.
        /// </summary>
        public static void SetErrorConfig(int id, int maxMissedCom, int maxCurrent, int maxLag, int minSupply, int maxTemp, int encErrorDetection)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            int i;

            // set maximal com disturbance parameter
            buffer[0] = 2; // size of data
            buffer[1] = 48; //'0' for first error config command
            // Clamped to 0-5000, so 7000 is sent as 5000 (0x13, 0x88) and any negative value as 0.
            i = Math.Max(0, Math.Min(5000, maxMissedCom));
            buffer[2] = (byte)(i / 256);
            buffer[3] = (byte)(i % 256);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set maximal current parameter cause of overcurrent and I2T (Current error detection on servo modules)
            buffer[0] = 2; // size of data
            buffer[1] = 50; //'2' for first error config command
            // Clamped to 0-1023, then divided by 4 to fit one byte. Both 600 and 601 are sent as
            // 150, so GetErrorConfig reads back 600.
            i = Math.Max(0, Math.Min(1023, maxCurrent));
            buffer[2] = (byte)(i / 4);
            buffer[3] = 0;
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set maximal lag error distance parameter
            buffer[0] = 2; // size of data
            buffer[1] = 49; //'1' for first error config command
            // Clamped to 0-30000, which always fits in the two data bytes.
            i = Math.Max(0, Math.Min(30000, maxLag));
            buffer[2] = (byte)(i / 256);
            buffer[3] = (byte)(i % 256);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set minimal voltage supply warning parameter
            buffer[0] = 2; // size of data
            buffer[1] = 52; //'4' min. supply voltage error config command
            // The short cast keeps only the low 16 bits. 40000 becomes -25536, which is sent as
            // 0x9C, 0x40, and GetErrorConfig's unsigned decode turns that back into 40000. Values
            // above 65535 lose their upper bits.
            short sh = (short)minSupply;
            buffer[2] = (byte)((sh >> 8) & 0xFF);
            buffer[3] = (byte)(sh & 0xFF);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set maximal amplifier temperature error parameter
            buffer[0] = 2; // size of data
            buffer[1] = 53; //'5' max. amp temp error config command
            sh = (short)maxTemp;
            buffer[2] = (byte)((sh >> 8) & 0xFF);
            buffer[3] = (byte)(sh & 0xFF);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set encoder error detection timing
            buffer[0] = 2; // size of data
            // This frame differs from the four-byte ones above: command 157, a fixed trailing byte
            // 173 in buffer[4] and size 5.
            buffer[1] = 157;
            sh = (short)encErrorDetection;
            buffer[2] = (byte)((sh >> 8) & 0xFF);
            buffer[3] = (byte)(sh & 0xFF);
            buffer[4] = 173; // Checksum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            log.InfoFormat("StepperErrorParameter set: CAN-ID: {0} maxMissedCom: {1} maxCurrent: {2} maxLag: {3} minSupply: {4} maxTemp: {5} encoderErrorDetection: {6}", id, maxMissedCom, maxCurrent, maxLag, minSupply, maxTemp, encErrorDetection);
        }

        public static void SetPosCtrlConfig(int id, float posP, float posI, float posD, float posAWU)
        {
            byte[] buffer = new byte[8];
            int size;
            int val;

            float value = 0;

            // set proportional gain
            value = posP;
            buffer[0] = 2; // size of data
            buffer[1] = (byte)'@'; //64, '011010' for PosP Ctrl command . Old with '9'; //first model parameter command
            if (value < 0 || value > 30.0f)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter"));
                return;
            }
            // P from 0 to 30 is scaled by 1000 to at most 30000, which fits in two bytes: 1.5
            // gives 1500, sent as 0x05, 0xDC. Math.Round defaults to rounding half to even.
            val = (int)Math.Round(value * 1000.0);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set integral gain
            value = posI;
            buffer[0] = 2; // size of data
            buffer[1] = (byte)'A'; //65   , '011011' for PosI Ctrl; //second model parameter command
            if (value < 0 || value > 3.0f)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter2"));
                return;
            }
            val = (int)Math.Round(value * 10000.0);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set correction gain for differential error
            value = posD;
            buffer[0] = 2; // size of data
            buffer[1] = (byte)'B'; //66, '011100' for PosD ctrl; //second model parameter command
            if (value < 0 || value > 30)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter3"));
                return;
            }
            // D uses the same 0-30 range and ×1000 scale as P.
            val = (int)Math.Round(value * 1000.0);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set anti-windup gain
            value = posAWU;
            buffer[0] = 2; // size of data
            buffer[1] = (byte)'C'; //67, '011101' for PsoAWU control .  Old with ":"; //second model parameter command
            if (value < 0 || value > 255)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter4"));
                return;
            }
            // Anti-windup is rounded and sent unscaled in a single byte: 12.6 becomes 13. The
            // range check above keeps it within 0-255.
            val = (int)Math.Round(value);
            buffer[2] = (byte)val;
            buffer[3] = 0;
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            log.InfoFormat("PosCtrl set: CAN-ID: {0} PosP: {1} PosI: {2} PosD: {3} PosAWU: {4}", id, posP, posI, posD, posAWU);
        }

        /// <summary>
        /// Sends seven reference-search messages, unlocking EEPROM before each one. 32-bit values
        /// go big-endian in bytes 2-5 and 16-bit values in bytes 2-3, each followed by a fixed
        /// trailing byte. The two index-reference flags are sent here as commands 158 and 159. No
        /// pause follows the last message.
        /// </summary>
        public static void SetStepperRefConfig(int id, int sinusRefTics, int sinusRefMaxCycles, int refOffset, int refSpeed, int refSpeedSlow, bool useIndexAsRef, bool useIniAndIndexAsRef)
        {
            byte[] buffer = new byte[8];
            int size = 0;
            int val = 0;

            // set sinusRefTics
            val = sinusRefTics;
            buffer[0] = 2; //RFGROUP
            buffer[1] = 131;
            // Example: 100000 is sent as 00 01 86 A0 and -100 as FF FF FF 9C; GetStepperRefConfig
            // decodes both back to the same values.
            buffer[2] = (byte)((val >> 24) & 0xFF);
            buffer[3] = (byte)((val >> 16) & 0xFF);
            buffer[4] = (byte)((val >> 8) & 0xFF);
            buffer[5] = (byte)(val & 0xFF);
            buffer[6] = 147; //checksum
            size = 7;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set sinusRefMaxCycles
            buffer[0] = 2; //RFGROUP
            buffer[1] = 132;
            // There is no clamp; values from 0 to 65535 split into high and low bytes (300 gives
            // 1, 44), and the byte casts drop anything larger.
            buffer[2] = (byte)(sinusRefMaxCycles / 256);
            buffer[3] = (byte)(sinusRefMaxCycles % 256);
            buffer[4] = 148; //checksum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set refOffset
            buffer[0] = 2; // fixed RF group
            buffer[1] = 130;
            val = refOffset;
            buffer[2] = (byte)((val >> 24) & 0xFF);
            buffer[3] = (byte)((val >> 16) & 0xFF);
            buffer[4] = (byte)((val >> 8) & 0xFF);
            buffer[5] = (byte)(val & 0xFF);
            buffer[6] = 146; //chksum
            size = 7;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set refSpeed
            buffer[0] = 2; // fix RF group
            buffer[1] = 129; //ramp speed
            // The short cast makes the speed signed 16-bit: -200 is sent as 0xFF, 0x38, which the
            // short decode in GetStepperRefConfig turns back into -200.
            short sh = (short)refSpeed;
            buffer[2] = (byte)((sh >> 8) & 0xFF);
            buffer[3] = (byte)(sh & 0xFF);
            buffer[4] = 145; //chksum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set refSpeedSlow
            buffer[0] = 2; // fix RF group
            buffer[1] = 133; //ramp speed slow
            sh = (short)refSpeedSlow;
            buffer[2] = (byte)((sh >> 8) & 0xFF);
            buffer[3] = (byte)(sh & 0xFF);
            buffer[4] = 149; //chksum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set Use Index as Ref flag
            buffer[0] = 2; // fixed RF group
            buffer[1] = 158;
            buffer[2] = 0; //Filler
            buffer[3] = 0; //Filler
            // The flag goes in buffer[3] as 1 or 0, with buffer[2] left at zero.
            buffer[3] = (byte)((useIndexAsRef == true) ? 1 : 0);
            buffer[4] = 174;
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set Use Ini and Index as Ref flag
            buffer[0] = 2; // fixed RF group
            buffer[1] = 159;
            buffer[2] = 0; //Filler
            buffer[3] = 0; //Filler
            // This is the same frame shape as command 158, with its own fixed trailing byte 74.
            buffer[3] = (byte)((useIniAndIndexAsRef == true) ? 1 : 0);
            buffer[4] = 74;
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);

            log.InfoFormat("Set AmpParameter Stepper: id={0}, sinusRefTics={1}, sinusRefMaxCycles={2}, refOffset={3}, refSpeed={4}, refSpeedSlow={5}, useIndexAsRef={6}, useIniAndIndexAsRef={7}", id, sinusRefTics, sinusRefMaxCycles, refOffset, refSpeed, refSpeedSlow, useIndexAsRef, useIniAndIndexAsRef);
        }

        /// <summary>
        /// Sends six motor settings as separate messages, unlocking EEPROM before each one and
        /// pausing 30 ms after it. The current scales are cast to byte, so only their low 8 bits
        /// are sent: 300 becomes 44. SGThreshold and startArea are split into high and low bytes
        /// with / 256 and % 256.
        /// </summary>
        public static void SetStepperMotorConfig(int id, int SGThreshold, int CurrentScale, int currentScaleStart, int currentScaleRest, int currentScaleRef, int startArea)
        {
            byte[] buffer = new byte[8];
            int size = 0;

            // set StallGuardThreshold
            // tmc262 start register nr for configuration = 0x90
            buffer[0] = 2; //  size of data
            //bit coded:    0x10011001 for 0x89;  //first stepper motor parameter command 
            buffer[1] = 137;
            // A threshold of 10 is sent as 0, 10. When reading back, GetStepperFlags treats raw
            // values above 63 as negative.
            buffer[2] = (byte)(SGThreshold / 256);
            buffer[3] = (byte)(SGThreshold % 256);
            buffer[4] = 153; // CheckSum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set Motorcurrent for Load and Ref
            buffer[0] = 2; // size of data
            buffer[1] = 136;
            // CurrentScale is the field ampParameter calls csLoad; GetStepperFlags reads it back
            // from byte 3 of the 'b' reply.
            buffer[2] = (byte)CurrentScale;
            buffer[3] = 152;  // CheckSum
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set CurrentScaleStart
            buffer[0] = 2; // size of data
            buffer[1] = 140; //second stepper motor parameter command
            // The start current comes back in byte 1 of the 'g' reply, read by GetStepperFlags.
            buffer[2] = (byte)currentScaleStart;
            buffer[3] = 156;  // CheckSum
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            // set currentScaleRest
            buffer[0] = 2; // size of data
            buffer[1] = 138; //second stepper motor parameter command
            buffer[2] = (byte)currentScaleRest;
            buffer[3] = 154;  // CheckSum
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            //set currentScaleRef
            buffer[0] = 2; // size of data
            buffer[1] = 139; //second stepper motor parameter command
            buffer[2] = (byte)currentScaleRef;
            buffer[3] = 155;  // CheckSum
            size = 4;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            //set startArea
            buffer[0] = 2;//  size of data
            buffer[1] = 141; //second stepper motor parameter command
            // Example: 1000 is sent as 3, 232, and GetStepperFlags reads it back as 256 * 3 + 232
            // = 1000.
            buffer[2] = (byte)(startArea / 256);
            buffer[3] = (byte)(startArea % 256);
            buffer[4] = 157;  //CheckSum
            size = 5;
            protocol.UnlockEEPROM_CANid(id);
            protocol.SendCANMessage(id, buffer, size);
            protocol.WaitMS(30);

            log.InfoFormat("StepperMotorConfig set: CAN-ID: {0} SGThreshold: {1}, CurrentScale: {2} CurrentScaleRest: {3} CurrentScaleRef: {4} StartArea: {5}", id, SGThreshold, CurrentScale, currentScaleRest, currentScaleRef, startArea);
        }
    }
}
