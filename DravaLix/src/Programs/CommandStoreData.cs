/*
 * Defines a program step that creates a named variable and stores it in program memory. The
 * variable is either a number or a position. A position takes either the pose current at run time
 * or a fixed translation, A/B/C angles and joint values read from XML. ReadXML normalizes the type
 * and name to lowercase and parses the values, and Interpolate builds a MemoryPosition and stores
 * it in one tick. GetStringInitialValue and GetStringInitialValueJoints produce the same
 * space-separated text that ReadXML parses, and both writers use them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using log4net;
using System.Xml;
using System.Reflection;
using DataTypes;

namespace Programs
{
	public class CommandStoreData : Command
	{
		/// <summary>
		/// When true, a position variable copies the whole pose from cp at run time, ignoring the
		/// fixed values below.
		/// </summary>
		public bool InitializeWithCurrentPosition = false;
		public double InitialValueNumber = 0;
#pragma warning disable 0414
		public Vector3 InitialValuePos = new Vector3();
		public Vector3 InitialValueOri = new Vector3();
		/// <summary>
		/// One value per axis, written out as indices 0 to 8 by GetStringInitialValueJoints, so
		/// NRAxis must be at least 9.
		/// </summary>
		public float[] InitialValuesJoints = new float[NRAxis];
        public string varName = "testVar";
        /// <summary>
        /// Interpolate compares against the lowercase "number" and "position" only, so any other
        /// value, including this default, makes it throw.
        /// </summary>
        public string varType = "Pos";
#pragma warning restore 0414


        //log4net logger
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //---------------------------------------------------------------------
        public CommandStoreData(string type, string name)	// used in recording
		{	this.varName = name;
			// The type is stored as given, without the lowercasing that ReadXML applies.
			this.varType = type;
			this.valid = true;
			log.InfoFormat("recording StoreData");
		}
		//---------------------------------------------------------------------
		public CommandStoreData(XmlTextReader reader, bool silent)	// read from XML
		{	ReadXML(reader, silent);
		}
		//---------------------------------------------------------------------
		public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode) //return the next command to go to -1 to stay in this command
		{	MemoryPosition newMem;
			//fill new Variable and store in Memory Variables:
			if (varType == "number")
			{
				// Runs in one tick: the variable is built, stored and control passes straight to
				// Successor.
				newMem = new MemoryPosition(varName, InitialValueNumber);
			}
			else if (varType == "position")
			{
				RobotState pos = new RobotState(cp);
				pos = new RobotState(cp);
				// The copy of cp supplies any fields not set here. The translation, A/B/C angles
				// and every joint are then replaced with the stored initial values.
				if (this.InitializeWithCurrentPosition == false)
				{
					pos.mat[0, 3] = InitialValuePos.x;
					pos.mat[1, 3] = InitialValuePos.y;
					pos.mat[2, 3] = InitialValuePos.z;
					pos.A = InitialValueOri.x;
					pos.B = InitialValueOri.y;
					pos.C = InitialValueOri.z;
					for (int i = 0; i < NRAxis; i++)
						pos.axis[i] = InitialValuesJoints[i];
				}
				newMem = new MemoryPosition(varName, pos);
			}
			else
				throw new NotSupportedException();
			// Passes the new variable to program memory under varName.
			StoreVariableInProgramMemory(newMem);
			return Successor;
		}
		//---------------------------------------------------------------------
		public override void ReadXML(XmlTextReader reader, bool silent)
		{	//<StoreData Nr="6" Type="number"  Name="banane" Value="122" Descr="store" Successor="0 " />
			//<StoreData Nr="6" Type="position"  Name="varPos0" Value="0 0 0 0 0 0" ValueJoints="90.04.20 -59.880.02 -29.950.020.080" />

            valid = false;
			try
			{	cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);	//need to try get, if not existing ignore
                // Lowercasing means "Position" and "NUMBER" in a file match the comparisons in
                // Interpolate.
                varType = (reader.GetAttribute("Type")).ToLower();
				if (varType == "position")
				{
                    string text = reader.GetAttribute("Value");
					string[] result = text.Split(' ');
					// Any value without exactly six space-separated parts, such as "current",
					// means the pose at run time is used instead.
					if (result.Length != 6)
						InitializeWithCurrentPosition = true;
					else
					{
						InitialValuePos.x = float.Parse(result[0], CultureInfo.InvariantCulture);
						InitialValuePos.y = float.Parse(result[1], CultureInfo.InvariantCulture);
						InitialValuePos.z = float.Parse(result[2], CultureInfo.InvariantCulture);
						InitialValueOri.x = float.Parse(result[3], CultureInfo.InvariantCulture);
						InitialValueOri.y = float.Parse(result[4], CultureInfo.InvariantCulture);
						InitialValueOri.z = float.Parse(result[5], CultureInfo.InvariantCulture);
					}
					if (!InitializeWithCurrentPosition)
					{
						text = reader.GetAttribute("ValueJoints");
						if (text != null)
						{
							result = text.Split(' ');
							// A ValueJoints list of the wrong length sets every joint to 0 rather
							// than filling it partially.
							if (result.Length != NRAxis)
							{
								for (int i = 0; i < NRAxis; i++)
									InitialValuesJoints[i] = 0;
							}
							else
							{
								for (int i = 0; i < NRAxis; i++)
									InitialValuesJoints[i] = float.Parse(result[i], CultureInfo.InvariantCulture);
							}
						}
						else
						{	for (int i = 0; i < NRAxis; i++)
								InitialValuesJoints[i] = 0;
						}
					}
				}
				else if (varType == "number")
				{
					// A missing or malformed Value throws here and makes the command invalid.
					this.InitialValueNumber = Double.Parse(reader.GetAttribute("Value"), CultureInfo.InvariantCulture);

				}
				// Names are stored lowercase, so "VarA" and "vara" refer to the same variable.
				varName = (reader.GetAttribute("Name")).ToLower();
                Description = reader.GetAttribute("Descr");
				if (!silent) log.InfoFormat("line {0} - StoreData {1} in {2}", reader.LineNumber, varType, varName);
				valid = true;
			}
			catch
			{     log.ErrorFormat("Could not read StoreData command correctly (line {0})", reader.LineNumber);
            }

            if (Description == null) Description = "";
        }
		//---------------------------------------------------------------------
		public override bool WriteToXml(XmlTextWriter writer)
		{
			// Writes a single "Store" element without following successors. An unknown type
			// returns false and no closing element is written.
			try
			{	//<StoreData Nr="6" Type="position"  Name="varPos0" Value="0 0 0 0 0 0" ValueJoints="90.04.20 -59.880.02 -29.950.020.080" />
				//<StoreData Nr="6" Type="number"  Name="banane" Value="122" Descr="store" Successor="0 " />
				writer.WriteStartElement("Store");
				writer.WriteAttributeString("Nr", this.cmdNr.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Type", varType);
				switch (varType)
				{
					case "position":
						if (InitializeWithCurrentPosition)
							writer.WriteAttributeString("Value", "current");
						else
						{
							writer.WriteAttributeString("Value", GetStringInitialValue());
							writer.WriteAttributeString("ValueJoints", GetStringInitialValueJoints());
						}
						break;
					case "number":
						writer.WriteAttributeString("Value", InitialValueNumber.ToString(CultureInfo.InvariantCulture));
						break;
					default:
						return false;
				}
				writer.WriteAttributeString("Name", varName);
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();
				return true;
			}
			catch 
			{
			}
			return false;
		}
		//---------------------------------------------------------------------
		public string GetStringInitialValue()
		{	string tmpString = "";
			// "current" is returned first, whatever the type. An unknown type gives an empty
			// string.
			if (InitializeWithCurrentPosition)
				tmpString = "current";
			else if (varType == "position")
				tmpString = InitialValuePos.x.ToString(CultureInfo.InvariantCulture) + " " + InitialValuePos.y.ToString(CultureInfo.InvariantCulture) + " " + InitialValuePos.z.ToString(CultureInfo.InvariantCulture) +
				" " + InitialValueOri.x.ToString(CultureInfo.InvariantCulture) + " " + InitialValueOri.y.ToString(CultureInfo.InvariantCulture) + " " + InitialValueOri.z.ToString(CultureInfo.InvariantCulture) ;
			else if (varType == "number")
				tmpString = this.InitialValueNumber.ToString(CultureInfo.InvariantCulture);
			return tmpString;
		}
		//---------------------------------------------------------------------
		public string GetStringInitialValueJoints()
		{	return InitialValuesJoints[0].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[1].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[2].ToString(CultureInfo.InvariantCulture) + " " +
				InitialValuesJoints[3].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[4].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[5].ToString(CultureInfo.InvariantCulture) + " " +
				InitialValuesJoints[6].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[7].ToString(CultureInfo.InvariantCulture) + " " + InitialValuesJoints[8].ToString(CultureInfo.InvariantCulture);
		}

		//---------------------------------------------------------------------
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		{
			// Writes the element and then the successor chain. ValueJoints is written whenever the
			// current-position flag is false, which includes number variables.
			int size = 0;
			string text = "\t<Store Nr=\"" + this.cmdNr.ToString() +
					"\" Type=\"" + varType +
					"\" Name=\"" + varName + "\"";
					text = text + " Value=\"" + GetStringInitialValue() +"\"";
					if (!this.InitializeWithCurrentPosition)
						text = text + " ValueJoints=\"" + GetStringInitialValueJoints() + "\"";
					text = text + " Descr=\"" + EscapeXml(Description) + "\"";
					if (flagDebugSuccessor)
						text = text + " Successor=\"" + this.Successor.ToString () + " " + this.Successor2.ToString() + " " + this.Successor3.ToString() + "\"";
					text = text + "/>";
			sw.WriteLine(text);

			// Recursion stops at a Successor of 0 or less, and the return value counts this
			// element plus those after it.
			if (this.Successor > 0)
				size = cmdList[this.Successor].WriteXML(cmdList, sw);
			size++;
			return size;
		}
		//--------------------------------------------------------
		public override string ToString()
		{	return "--- " + this.cmdNr.ToString() + " Stor:  " + this.Predecessor.ToString("##0") + "  " + this.Successor.ToString("##0");
		}
	}
}
