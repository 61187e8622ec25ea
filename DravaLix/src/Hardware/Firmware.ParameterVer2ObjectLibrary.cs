/*
 * Keeps a fixed, ordered catalogue of firmware settings for each joint, each addressed by an index
 * and subindex. It moves that catalogue between the drive firmware, a settings list in memory and
 * an XML-style text file. ReadDataFromFW first rebuilds a joint's list from the built-in defaults
 * and then asks the firmware for each entry's value. SetParameterToFW sends every entry of every
 * joint and then asks each joint to take them over. WriteDataToFile writes all joints' lists in
 * the layout that ReadParameterFile parses back, so the element and attribute names used by the
 * two must stay in step.
 */
using DravaLix;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DataTypes;

namespace Hardware
{

	/// <summary>
	/// One setting: its firmware address (Index.SubIndex), display name, value, unit text and a
	/// flag. flagChanged is false after construction from values or after a firmware read, and true
	/// after loading from a file; nothing in this class sets it otherwise.
	/// </summary>
	public class FwParameterV2
    {
        public uint Index { get; set; }
        public uint SubIndex { get; set; }
        public string Name { get; set; }
        public long Value { get; set; }
        public string Einheit { get; set; }
        public bool flagChanged { get; set; }


        /// <summary>
        /// Leaves Name and Einheit null; string concatenation in ToString and ToStringXML then
        /// renders them as empty text.
        /// </summary>
        public FwParameterV2()
        {
        }

        public FwParameterV2(uint Index, uint SubIndex, string Name, long value, string Einheit = "")
        {
            this.Index = Index;
            this.SubIndex = SubIndex;
            this.Name = Name;
            this.Value = value;
            this.Einheit = Einheit;
            this.flagChanged = false;
        }

        /// <summary>
        /// Copies every property, so the copy can be changed without touching the source entry.
        /// </summary>
        public FwParameterV2(FwParameterV2 fwp)
        {
            this.Index = fwp.Index;
            this.SubIndex = fwp.SubIndex;
            this.Name = fwp.Name;
            this.Value = fwp.Value;
            this.Einheit = fwp.Einheit;
            this.flagChanged = fwp.flagChanged;
        }

        /// <summary>
        /// Constructor that creats FwParameterV2 from XmlReader
        /// </summary>
        public FwParameterV2(XmlTextReader reader)
        {
            // Index, SubIndex and Value must be present and numeric, and Index and SubIndex must
            // not be negative. Otherwise Parse throws, and since ReadParameterFile does not catch
            // it, the whole file read fails.
            this.Index = UInt32.Parse(reader.GetAttribute("Index"));
            this.SubIndex = UInt32.Parse(reader.GetAttribute("SubIndex"));
            this.Name = reader.GetAttribute("Name");
            this.Value = Int64.Parse(reader.GetAttribute("Value"));
            this.Einheit = reader.GetAttribute("Unit");
            // Entries loaded from a file start flagged, unlike entries built from values or read
            // from the firmware.
            this.flagChanged = true;
        }
        /// <summary>
        /// ToString Methode to print content of FwParameterV2
        /// </summary>
        public override string ToString()
        {
            // For example, the default maxRPM entry prints as "1.4 maxRPM = 1200 RPM False ".
            return "" + Index.ToString() + "." + SubIndex.ToString() + " " + Name + " = " + Value.ToString() + " " + Einheit + " " + flagChanged.ToString() + " ";
        }

        /// <summary>
        /// ToString Methode to print Content of FwParameterV2 in XML Format
        /// </summary>
        public string ToStringXML()
        {
            int i = 0;

            // Pads with spaces so that Value starts at character 85, Unit at 103 and "/>" at 120.
            // A tab counts as one character, so the visual alignment depends on tab width.
            string str = "<FWParameter" + "\t";
            str += "Index=\"" + this.Index.ToString() + "\"\t";
            str += "SubIndex=\"" + this.SubIndex.ToString() + "\"\t";
            str += "Name=\"" + this.Name + "\" ";
            // Example: Index 1, SubIndex 4, Name "maxRPM" gives 13 + 10 + 13 + 14 = 50 characters
            // so far, so 35 spaces are added. A longer prefix gets no padding and is not cut.
            i = str.Length;
            while (i < 85)
            {
                str += " ";
                i++;
            }

            str += "Value=\"" + this.Value.ToString() + "\"";
            i = str.Length;
            while (i < 103)
            {
                str += " ";
                i++;
            }

            str += "Unit=\"" + this.Einheit + "\"";
            i = str.Length;
            while (i < 120)
            {
                str += " ";
                i++;
            }

            str += "/>";
            return str;
        }


    } // public class FwParameterV2 

    

    /// <summary>
    /// Reads, writes, saves and loads the per-joint setting lists held in AmpParameterSet.objLibary.
    /// </summary>
    class ParameterVer2ObjectLibrary
	{

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Reads the value of every entry in the default catalogue for one joint from the firmware
		/// into par.objLibary. Returns false, after logging and showing a message box, if any read
		/// throws. In that case the entries before the failing one hold firmware values and the
		/// later ones keep their defaults.
		/// </summary>
		public static bool ReadDataFromFW(HardwareProtocol protocol, int joint, ref AmpParameterSet par)
		{
			bool success = true;
			// canId is used only in the log text; the firmware is addressed through joint.
			int canId = par.id;
			// Replaces whatever list par held with the default catalogue. The addresses read
			// therefore come only from InitParamList, not from the caller's list.
			InitParamList(ref par.objLibary);

			try
			{
				log.Info("");
				log.InfoFormat("Starting to read Firmware parameter for CAN ID 0x{0}...", canId.ToString("X"));
				UInt32 index = 0;
				UInt32 subindex = 0;
				Int64 data = 0;

				int elementCount = par.objLibary.Count();

				// Waits 100 ms before the first request and 10 ms after each one, so reading the
				// 65 default entries takes at least about 0.75 s.
				Thread.Sleep(100);
				for (int i = 0; i < elementCount; i++)
				{
					index = par.objLibary[i].Index;
					subindex = par.objLibary[i].SubIndex;

					data = protocol.ReadFWObjectLibParameter(joint, index, subindex);

					log.InfoFormat("Loading {0} at {1}.{2}: {3}", par.objLibary[i].Name, par.objLibary[i].Index, par.objLibary[i].SubIndex, data);
					par.objLibary[i].Value = data;
					// A freshly read value is marked unchanged.
					par.objLibary[i].flagChanged = false;

					Thread.Sleep(10);

				}

				log.InfoFormat("Reading Firmware parameter done: {0} parameter read.", elementCount);

			}
			catch (Exception ex)
			{
				success = false;
				log.ErrorFormat("readAllFWParameter Error: {0}", ex.Message);
				MessageBox.Show("Not all Parameters could be read please try again!", "Parameter transmit error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}

			return success;
		} // public static bool ReadDataFromFW

		/// <summary>
		/// Sends every entry of each set to the firmware, then requests the memory update for that
		/// joint. Joints are addressed by their array position, not by par[j].id. Entries are sent
		/// whether or not flagChanged is set, and the flag is left as it is. Any exception ends the
		/// whole run: later entries and joints are skipped, the failing joint gets no memory
		/// update, and the user sees a message box.
		/// </summary>
		public static void SetParameterToFW(HardwareProtocol protocol, AmpParameterSet[] par)
		{
			try
			{
				int nJoint = par.Length;
				log.InfoFormat("ObjectLibrary starting to write parameter for {0} joints ...", nJoint);

				log.Info("");

				// Schleife über alle Achsen
				for (int j = 0; j < nJoint; j++)
				{

					log.InfoFormat("Starting to update Firmware parameter for joint {0} ...", j);

					int error_counter = 0;
					int elementCount = par[j].objLibary.Count;

					for (int i = 0; i < elementCount; i++)
					{
						// Counts write calls made, not failures, so the log after the loop reports
						// the number of entries sent.
						error_counter++;

						log.DebugFormat("Row {0} Param {1}.{2} {3} set to: {4}", i, par[j].objLibary[i].Index, par[j].objLibary[i].SubIndex, par[j].objLibary[i].Name, par[j].objLibary[i].Value);

						UInt32 index = par[j].objLibary[i].Index;
						UInt32 subindex = par[j].objLibary[i].SubIndex;
						protocol.WriteFWObjectLibParameter(j,index, subindex, par[j].objLibary[i].Value);

						// Pauses 10 ms between writes, so a 65-entry joint takes at least 0.65 s.
						Thread.Sleep(10);


					} // for i

					// Übernahme der Parameter in den dynamischen Speicherbereich
					protocol.RequestFWObjectLibMemoryUpdate(j);

					log.InfoFormat("Joint {0} Firmware parameter: {1} parameter set updated.", j, error_counter);
					log.Info("");
				} // for (int j=0; j<nJoint; j++)	// Schleife über alle Achsen

			}
			catch (Exception ex)
			{
				MessageBox.Show("Not all Parameters could be transmitted please try again!", "Parameter transmit error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				log.ErrorFormat("WriteAllFWParameter Thread Error: {0}", ex.Message);
			}
		} // public static void SetParameterToFW

		/// <summary>
		/// Replaces the referenced list with a new one holding the 65 default entries and returns
		/// that count. Each group resets SubIndex to 0, and the post-increment gives consecutive
		/// subindices in list order. Inserting or removing a line therefore shifts the address of
		/// every later entry in that group. For example, maxRPM is the fifth entry of group 1 and
		/// gets address 1.4.
		/// </summary>
		static int InitParamList(ref List<FwParameterV2> paramListV2)
		{
			paramListV2 = new List<FwParameterV2>();
			uint Index = 0;
			uint SubIndex = 0;

			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Serialno.", 1));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Firmwareversion", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Hardwareno.", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "min. supply Voltage", 20000, "mV"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "max. Boardtemp", 70000, "m°C"));

			Index = 1;
			SubIndex = 0;
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Encoder Tics", 7424, "1/Rev"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "no. of pole pairs", 11));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Winding resistance", 50, "mOhm"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Winding inductance", 30, "mH"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "maxRPM", 1200, "RPM"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "max. Motortemp.", 0, "m°C"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "max. current", 8000, "mA"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "StartUpMethod", 1));

			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Rotor offset", 0, "Tics"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Encoder inverted", 0, "bool"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Motor inverted", 0, "bool"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoopCurrent", 2000, "mA"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoopCurrent Standstill", 50, "mA"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoopCurrent Calibration", 5000, "mA"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "CalibrationTime", 50, "ms"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "RotorCalibrated", 0, "bool"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "ThirdHarmonicActive", 1, "bool"));

			Index = 2;
			SubIndex = 0;
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Controltype", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Referencing type", 4));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Referencing Offset", 0, "Tics"));

			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Referencing speed", 30, "RPM"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Referencing speed slow", 10, "RPM"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Referencing switch type", 1));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "max. positionlag", 10000, "Tics"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Enable Break", 2, "bool"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Break PWM high", 75, "%"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Break PWM low", 75, "%"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "IPO Position", 20000, "Tics"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "IPO Velocity", 200, "Tics/10ms"));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Axis inverted", 1, "bool"));

			Index = 3;
			SubIndex = 0;
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position P", 60));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position I", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position D", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position AntiWindUp", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position min", -800));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position max", 800));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Position sensor", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity P", 350));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity I", 20));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity D", 30));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity AntiWindUp", 409600));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity min", -2048));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity max", 2048));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "Velocity sensor", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ P", 20));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ I", 2));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ D", 0));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ AntiWindUp", 102400));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ min", -1024));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "DQ max", 1024));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current P", 20));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current I", 2));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current D", 2));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current AntiWindUp", 40000));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current min", 10));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "OpenLoop current max", 1024));

			Index = 4;
			SubIndex = 0;
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "CAN max. missed coms", 1000));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "CAN ID Source", 1));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "CAN ID", 32));
			paramListV2.Add(new FwParameterV2(Index, SubIndex++, "SPI Active", 1));

			return paramListV2.Count;
		} // void InitParamList()




		/// <returns>number of parameter sets written</returns>
		public static int WriteDataToFile(ref string filename, ref AmpParameterSet[] par, bool failed)
		{
			// Returns the number of joint sets written, or 0 if anything throws. A set whose own
			// parameter writing fails is logged inside WriteParameterSet and is still counted.
			int n = 0;
			StreamWriter stream;

			Int32 paramSetCounter = 0;
			string moduleType = "ObjectLibrary";

			try
			{
				// An empty name becomes a relative backup name whose date and time parts are not
				// zero-padded, so 9:05:07 gives "9-5-7".
				if (filename.Length == 0)
				{
					DateTime currentTime = System.DateTime.Now;
					string date = currentTime.Date.Year.ToString() + "-" +
						currentTime.Date.Month.ToString() + "-" +
						currentTime.Date.Day.ToString();

					string time = currentTime.Hour.ToString() + "-" +
						currentTime.Minute.ToString() + "-" +
						currentTime.Second.ToString();

					// generate filename
					string failedStr = failed ? "_failed" : "";

					string senFilename = "Backup" + "\\" + "AmpParamBackup_" + date + "_" + time + failedStr + ".dat";
					filename = senFilename;

					// create directory if it does not existing
					Directory.CreateDirectory(Blackboard.Instance.DataDirectory + "\\Backup");


				}

				// The data directory is prefixed in every case, including a caller-given name.
				// Because filename is passed by ref, the caller receives this full path.
				filename = Blackboard.Instance.DataDirectory + "\\" + filename;
				log.InfoFormat("Writing parameter file with {0} sets: {1}", par.Length, filename);
				// StreamWriter with a path creates the file or overwrites an existing one.
				stream = new StreamWriter(filename);
				Int32 nrOfSets = par.Length;

				stream.WriteLine("<!-- Parameter set for Example Motion robot control  /-->");
				stream.WriteLine("<!-- support@vendor.example                          /-->");
				stream.WriteLine("<AmpParameter>");
				// ReadParameterFile needs this element before any Joint element in order to
				// allocate the sets. NrOfJoints is par.Length.
				stream.WriteLine("    <Configuration ModuleType=\"" + moduleType + "\" NrOfJoints=\"" + nrOfSets.ToString() + "\"/>");
				stream.WriteLine("");

				for (int i = 0; i < nrOfSets; i++)
				{
					// Joint tags are numbered by array position. The ID and Version attributes
					// written here are not read back by ReadParameterFile.
					stream.WriteLine("<Joint" + i.ToString() + " ID=\"" + par[i].id.ToString() + "\" Version=\"" + par[i].version + "\">");
					WriteParameterSet(i, par[i].objLibary, stream);
					stream.WriteLine("</Joint" + i.ToString() + ">");
					stream.WriteLine("");
					paramSetCounter++;
				}
				stream.WriteLine("</AmpParameter>");
				stream.Flush();
				stream.Close();

				log.InfoFormat("Parameter file {0} written successfully.", filename);

				n = paramSetCounter;
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("HardwareProtocol_FileWriteError"), filename, ex.Message);
				n = 0;
			}


			return n;
		}

		/// <summary>
		/// Writes each entry on its own line, indented three spaces. It catches and logs its own
		/// exceptions, so the caller carries on with the next set.
		/// </summary>
		private static void WriteParameterSet(int nrOfSet, List<FwParameterV2> paramList, StreamWriter stream)
		{
			try
			{
				int nrOfParameters = paramList.Count;
				for (int i = 0; i < nrOfParameters; i++)
				{
					stream.WriteLine("   " + paramList[i].ToStringXML());
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not write parameter set {0}: {1}", nrOfSet, ex.Message);
			}
		}


		/// <summary>
		/// Builds a new par array from a file in the layout WriteDataToFile produces. It returns
		/// the NrOfJoints value from the Configuration element, not the number of Joint elements
		/// found. Exceptions from parsing, a ModuleType mismatch or a malformed parameter propagate
		/// to the caller. par is replaced only once a matching Configuration element is reached.
		/// </summary>
		public static int ReadParameterFile(string filename, ref AmpParameterSet[] par)
		{
			int readCounter = 0;
			string moduleType = "ObjectLibrary";

			XmlTextReader reader = new XmlTextReader(filename);
			// With no resolver the reader does not fetch external resources such as a DTD.
			reader.XmlResolver = null;
			// Positions on the root element; the Read that follows moves past it, so the root's
			// name is never checked.
			reader.MoveToContent();

			while (reader.Read())
			{
				if (reader.NodeType != XmlNodeType.Element) continue;
				if (reader.Name == "Configuration")
				{
					// Parsed before ModuleType is checked. A file with another ModuleType throws
					// before par is replaced.
					readCounter = int.Parse(reader.GetAttribute("NrOfJoints"));
					if (reader.GetAttribute("ModuleType") != moduleType)
					{
						throw new System.Exception(App.LoadString("HardwareProtocol_ModuleTypeMismatch"));
					}

					// New sets only get an empty objLibary; their other fields keep whatever
					// AmpParameterSet's constructor gives them.
					par = new AmpParameterSet[readCounter];
					for (int i = 0; i < readCounter; i++)
					{
						par[i] = new AmpParameterSet();
						par[i].objLibary = new List<FwParameterV2>();
					}
				}


				// Elements seen before Configuration meet a readCounter of 0 and are skipped.
				// Joint elements numbered NrOfJoints or higher match no name, so their parameters
				// are ignored.
				for (int i = 0; i < readCounter; i++)
				{
					string jointStr = "Joint" + i.ToString();
					if (reader.Name == jointStr)
					{
						if (reader.ReadToDescendant("FWParameter")) // For the first element we have to use ReadToDescendant!!!
						{
							// ReadToNextSibling skips siblings with other names. After the last
							// FWParameter the reader sits on the Joint end tag, so the outer Read
							// continues after the joint. A Joint without FWParameter children
							// leaves its list empty.
							do
							{
								par[i].objLibary.Add(new FwParameterV2(reader));
							}
							while (reader.ReadToNextSibling("FWParameter"));
						}
						log.DebugFormat("");
					}
				}
			}

			reader.Close();
			log.InfoFormat(App.LoadString("HardwareProtocol_ParametersRead"), readCounter);

			// Equals NrOfJoints even if some Joint elements were missing from the file.
			return readCounter;
		}



	} //class ParameterVer2ObjectLibrary
} //namespace Hardware
