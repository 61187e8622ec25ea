/*
 * Implements a program command that, in non-fast replay, reads a stored position variable, passes
 * its translation and A/B/C orientation to a named local camera, and stores the returned pose and
 * model class back into program memory. Before the camera is asked for anything, it must exist and
 * its type must equal CameraType. Otherwise the command logs and shows an error and returns -2
 * instead of its successor. Its settings travel as the XML attributes Nr, CameraName, CameraType,
 * VarTargetPos, VarModelClass and Descr, and the stream writer then follows the successor chain.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DravaLix;
using DravaLix.PkgHardware.Camera;
using DataTypes;
using Kinematic;

namespace Programs
{
	public class CommandCamera: Command
	{
		public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary> Name of camer as instance of camera interface (e.g. MyCamera)</summary>
		public string CameraName = "MyCamera";

		/// <summary> Camera type defining the external camera operation mode (e.g., IFMO2D)</summary>
		public string CameraType = "IFMO2D";
		
		/// <summary>Variable name for target position</summary>
		public string VariableTargetPosName = "targetPos";

		/// <summary>Variable name for trained model class</summary>
		public string VariableModelClassName = "modelClass";
		
		public CommandCamera()
		{
			valid = true;
		}

		/// <summary>
		/// valid becomes true only if ReadXML parses without an exception.
		/// </summary>
		public CommandCamera(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}
		
		public override int Interpolate(System.TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
		{
			// In fast replay the camera is never queried, so both target variables keep their
			// previous values.
			if(mode == ReplayMode.Fast)
				return Successor;
			
			RobotState referenceTheta = GetVariablePosition(VariableTargetPosName);
			
			var cam = DravaLix.PkgHardware.Camera.CameraManager.Instance.GetLocal(CameraName);
			// Both checks return -2 rather than Successor, after logging the localized message and
			// showing it in an error dialog.
			if(cam == null)
			{
				string msg = App.LoadString("CommandCamera_ErrNotFound", new string[] { CameraName });
				log.Error(msg);
				DataTypes.ComCentral.ShowErrorMessage(msg, @"Error");
				return -2;
			}
			// The comparison is an exact, case-sensitive string match, so "ifmo2d" does not match
			// "IFMO2D".
			if(CameraType != cam.Type)
			{
				string msg = App.LoadString("CommandCamera_ErrMismatch", new string[] { CameraName, CameraType, cam.Type });
				log.Error(msg);
				DataTypes.ComCentral.ShowErrorMessage(msg, @"Error");
				return -2;
			}
			
			// Column 3 of the pose matrix holds the translation; the camera result is written back
			// into the same column below.
			Vector3 t = new Vector3(referenceTheta.mat.GetColumnVector(3));
			Vector3 o = new Vector3(referenceTheta.A, referenceTheta.B, referenceTheta.C);
			// If the camera leaves this untouched, -1 is what ends up in the model-class variable.
			int modelClass = -1;
			cam.GetTargetPos(ref t, ref o, ref modelClass);


			referenceTheta.mat[0, 3] = t.x;
			referenceTheta.mat[1, 3] = t.y;
			referenceTheta.mat[2, 3] = t.z;
			referenceTheta.A = o.x;
			referenceTheta.B = o.y;
			referenceTheta.C = o.z;
			// The matrix is rebuilt from the returned angles so its rotation follows the new A, B
			// and C values.
			referenceTheta.mat.ABCToMatrix(o.x, o.y, o.z);
			
			StoreVariableInProgramMemory(new MemoryPosition(VariableTargetPosName, referenceTheta));
			// The class is stored as a double, so class 2 becomes 2.0.
			StoreVariableInProgramMemory(new MemoryPosition(VariableModelClassName, (double)modelClass));
			
			return Successor;
		}
		
		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			try
			{
				// int.Parse throws on a missing or non-numeric Nr, and the catch only logs. In
				// that case valid is not set true, and the fields after Nr keep their earlier
				// values. Other missing attributes just yield null.
				cmdNr              = int.Parse(reader.GetAttribute("Nr"));
				CameraName         = reader.GetAttribute("CameraName");
				CameraType         = reader.GetAttribute("CameraType");
				VariableTargetPosName = reader.GetAttribute("VarTargetPos");
				VariableModelClassName = reader.GetAttribute("VarModelClass");
				Description        = reader.GetAttribute("Descr");
				valid              = true;
			}
			catch
			{
				log.ErrorFormat("Could not read Camera command correctly (line {0})", reader.LineNumber - 4);
			}

			if (Description == null) {
				Description = "";
			}
		}
		
		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				// Any writer exception is swallowed and reported as false.
				writer.WriteStartElement("Camera");
				writer.WriteAttributeString("Nr",           cmdNr.ToString());
				writer.WriteAttributeString("CameraName",   CameraName);
				writer.WriteAttributeString("CameraType",   CameraType);
				writer.WriteAttributeString("VarTargetPos", VariableTargetPosName);
				writer.WriteAttributeString("VarModelClass", VariableModelClassName);
				writer.WriteAttributeString("Descr",        Description);
				writer.WriteEndElement();
				return true;
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes this command to the program file, then the successor chain; returns the number of
		/// commands written.
		/// </summary>
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		{
			// Writes this element, then recurses through cmdList[Successor] while Successor > 0,
			// so a chain of three commands returns 3.
			int nrWritten = 0;
			string line = "\t<Camera Nr=\"" + cmdNr.ToString() + "\"";
			line += " CameraName=\"" + EscapeXml(CameraName) + "\"";
			line += " CameraType=\"" + EscapeXml(CameraType) + "\"";
			line += " VarTargetPos=\"" + EscapeXml(VariableTargetPosName) + "\"";
			line += " VarModelClass=\"" + EscapeXml(VariableModelClassName) + "\"";
			line += " Descr=\"" + EscapeXml(Description) + "\"";
			// In debug mode all three successor indices are written into one space-separated
			// attribute.
			if (flagDebugSuccessor)
				line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
			line += "/>";
			sw.WriteLine(line);
			if (Successor > 0)
				nrWritten = cmdList[Successor].WriteXML(cmdList, sw);
			nrWritten++;
			return nrWritten;
		}
	}
}
