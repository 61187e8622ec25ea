using System;
using System.Linq;
using System.Xml;
using DataTypes;
using System.Reflection;
using log4net;

/// <summary>
/// Namespace containing work cell kinematics.
/// </summary>
namespace Kinematic
{
    /// <summary>
    /// This class contains the tool entry offset into the robot guide.
    /// </summary>
    public class ToolOffset
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        private double m_CurrentState = 0;		/// <summary>This variable corresponds to the property <see cref="CurrentState"/></summary>
		private double m_DesiredState = 0;		/// <summary>This variable corresponds to the property <see cref="DesiredState"/></summary>



		public double hwPosition = 0; //hardware position (used in Controller.cs)
		public double currentScale = 0; //converting fom driven current mA to int32 value (used in Controller.cs)
		public double currentZero = 0; //converting fom driven current mA to int32 value (used in Controller.cs)
		public event DataTypes.ChangedHandler ProtocolChanged; //protocol (tp be bus or digital)
		public event DataTypes.ChangedHandler CurrentStateChanged; //change of its current state
		public event DataTypes.ChangedHandler DesiredStateChanged; //change of its desired state

		public double CurrentState
		{
			get { return m_CurrentState; }
			set 
			{
				if (m_CurrentState != value) 
				{
					m_CurrentState = value;
					if (CurrentStateChanged != null) CurrentStateChanged();
				} 
			}
		}

		public double DesiredState
		{
			get { return m_DesiredState; }
			set 
			{
				if (m_DesiredState != value) 
				{
					m_DesiredState = value;
					if (DesiredStateChanged != null) DesiredStateChanged();
				} 
			}
		}

		public string Protocol 
		{
			get{ return m_Protocol; }
		}
	
		/// <summary>
		/// Type of end effectors motion can be:<br>
		/// <i>"rotational": revolut joint (e.g. parallel gripper)</i> <br>
		/// <i>"linear": prismatic joint (e.g. a gripper consisting of two opposing fingers or piston) </i> <br>
		/// <i>"digital": digital output (e.g. vaccum gripper or screw driver) </i>  <br>
		/// </summary>
		public string motionType = "none";  //type of motion can be rotationa, linear or digital (string)
		
		/// <summary>
		/// Minimum motion range of the variable gripper value. <br>
		/// If motion type is linear and gripper value is 0%, end effector deviates by this distance from fully open gripper. <br>
		/// If motion is rotational, and gripper is 0%, angle is motionMin. <br>
		/// This variable is not used when end effector has digital interface. <br>
		/// </summary>
		public double motionMin = 10.0; //minimal motion devitation or motion angle from fully open gripper
		
		/// <summary>
		/// 	Maximum motion range of the variable gripper value. <br>
		/// If motion type is linear and gripper value is 100%, end effector deviates by this distance from fully open gripper. <br>
		/// If motion is rotational, and gripper is 100%, angle is motionMax. <br>
		/// This variable is not used when end effector has digital interface. <br>
		/// </summary>
		public double motionMax = 65.0; //maximal motion devitation or motion angle from fully open gripper

		
		/// <summary>
		/// This variable corresponds to the property <see cref="deltaStep"/>
		/// </summary>
		double deltaStep = 0.55;//minimal distance steps of gripper movement (must not be under one servo step)

		/// <summary>
		/// End effector (gripper) motion velocity.<br>
		/// If motion type is linear, velocity is in mm/s, <br>
		/// if motion type is rotational, velocity is angular velocity in deg/s<br>
		/// </summary>
		public double motionVel = 1.0; // gripper velocity

		/// <summary>
		/// This variable corresponds to the property <see cref="offsetRotCenter"/>.
		/// </summary>
		public Vector3 offsetRotCenter = new Vector3(0, 10, 30); //rotation center with respect to gripper TCP as defined in tool file

		/// <summary>
		/// Interface of tool to Robot or Controller<br>
		/// Can be:<br> 
		/// <i>"digital": tool has digital input, e.g. SpeedTip, vaccum gripper, etc.</i><br>
		/// <i>"bus": tool has bus interface, e.g. Dynamixel gripper, RS232, etc.</i><br>
		/// </summary>
		private string m_Protocol = "digital"; //protocol is digital or bus (string)

		/// <summary>
		/// Motor ID in case bus protocol is used as interface, otherwise -1. <br>
		/// </summary>
		public int id = 4;

		/// <summary>
		/// This variable corresponds to the property <see cref="gearScale"/>.
		/// </summary>
		public double gearScale = 20.0;	//scaling of the gear to degree

		/// <summary>
		/// This variable corresponds to the property <see cref="gearZero"/>.
		/// </summary>
		public double gearZero = 2000.0;	//offset of zero position of gear
		
		/// <summary>
		/// This variable corresponds to the property <see cref="bus"/>.
		/// </summary>
		public string bus = "ttl"; //ttl or rs485 (Dynamixel ax12)
		
		/// <summary>
		/// This variable corresponds to the property <see cref="torque"/>.
		/// </summary>
		public int torque = 1023; // maximal torque (for servos only), unit: Dynamixel value

		/// <summary>
		/// This variable corresponds to the property <see cref="complianceSlope"/>.
		/// </summary>
		public int complianceSlope = 100; //servo compliance (for servos only), unit: Dynamixel value
		
		/// <summary>
		/// This variable corresponds to the property <see cref="maxCurrentmA"/>.
		/// </summary>
		public int maxCurrentmA = 900; // maximum allowble current for servos in mA (must be in accordance with safety definition), unit: mA

		/// <summary>
		/// This variable corresponds to the property <see cref="chEnable"/>.
		/// </summary>
		public int chEnable = 11; // Io Channel 11 is enabled if digital end effector is opened

		/// <summary>
		/// This variable corresponds to the property <see cref="chOpen"/>.
		/// </summary>
		public int chOpen = 10; // Io Chanel 10
		
		/// <summary>
		/// Geometrical transformation of robot TCP to tool TCP.
		/// </summary>
		public Matrix44 mat = new Matrix44();
		
		/// <summary>
		/// Inverse geometrical transformation of robot TCP to tool TCP.
		/// </summary>
		public Matrix44 matInv = new Matrix44();

		/// <summary>
		/// Standard constructor.
		/// </summary>
		public ToolOffset()
		{

		}

		/// <summary>
		/// Initializing the tool.
		/// </summary>
		/// <param name="data">Position (x,y,z) and orientation (a,b,c) in mm and deg using RPY convention.</param>
		public void ToolInit(double[] data)
		{
			// Builds the rotation first and then writes the translation into column 3. The angles
			// are passed in the order data[3], data[4], data[5].
			mat.ABCToMatrix((float)data[3], (float)data[4], (float)data[5]);
			mat[0,3] = (float)data[0];
			mat[1,3] = (float)data[1];
			mat[2,3] = (float)data[2];
			// The inverse is recomputed here so that it always matches the matrix just built. Any
			// code that changes mat must do the same.
			matInv = Matrix44.inverse(mat);
		}

		/// <summary>
		/// Initializing the tool.
		/// </summary>
		/// <param name="offsetTrans">Position (x,y,z) in mm.</param>
		/// <param name="offsetOri">Orientation (A,B,C) in deg.</param>
		public void ToolInit(Vector3 offsetTrans, Vector3 offsetOri)
		{
			// The orientation vector is passed in reversed order (z, y, x). Keep this order in
			// step with how offsetOri is filled in GetToolInfo.
			mat.ABCToMatrix(offsetOri.z, offsetOri.y, offsetOri.x);
			mat.SetColumnVector(3, offsetTrans);
			matInv = Matrix44.inverse(mat);
			log.InfoFormat("Tool loaded: X: {0} Y: {1} Z: {2} A: {3} B: {4} C: {5}", offsetTrans.x, offsetTrans.y, offsetTrans.z, offsetOri.x, offsetOri.y, offsetOri.z);
		}

		/// <summary>
		/// Updating the tool state.
		/// </summary>
		public void updateState() 
		{
			// Moves CurrentState toward DesiredState by at most motionVel per call, so motionVel
			// counts as units of the 0..100 state per update. Example: current 10, desired 12.5,
			// motionVel 1 gives 11, 12, then 12.5 once the gap falls below 1.
			double diff = DesiredState - CurrentState;
			// A gap smaller than one step snaps straight to the target, so the state never
			// overshoots and never oscillates around DesiredState.
			if (Math.Abs(diff) < motionVel) CurrentState = DesiredState;
			else
			{
				if (diff > 0) CurrentState += motionVel;
				if (diff < 0) CurrentState -= motionVel;
			}
			// Maps the 0..100 state onto the motion range. With MotionMin 10 and MotionMax 65,
			// deltaStep is 0.55, so state 0 gives 10, 50 gives 37.5 and 100 gives 65.
			hwPosition = (motionMin + deltaStep * CurrentState);
		}

		/// <summary>
		/// Updating the tool state using instant velocity.
		/// </summary>
		public void updateStateNoVel() 
		{
			// Uses the same mapping as updateState but leaves CurrentState where it is, so the
			// hardware position follows any state set directly.
			hwPosition = (motionMin + deltaStep * CurrentState);
		}

		/// <summary>
		/// Setup the hardware position (as position(0..100%)).
		/// </summary>
		/// <param name="realGripperPos">An array containing the gripper position of each tool. </param>
		/// <seealso cref="hwPosition"/>
		public void SetHWPosition(double[] realGripperPos)
		{
			// Only the first array element is read, so the array must hold at least one value or
			// this throws.
			hwPosition = realGripperPos[0];
			// This is the inverse of the mapping in updateState. Example: hwPosition 37.5 with min
			// 10 and deltaStep 0.55 gives 50. If deltaStep is 0 this divides by zero and yields
			// infinity or NaN.
			double val = (hwPosition - motionMin) / deltaStep;
			// DesiredState is set before CurrentState and both get the same value, so a later
			// updateState call finds no gap and does not move the gripper.
			DesiredState = val;
			CurrentState = val;
		}
		
		/// <summary>
		/// Read the tool file and get all tools properties.
		/// </summary>
		/// <param name="filename">Tool filename.</param>
		/// <param name="fileStandard">Path name of tool mesh.</param>
		/// <param name="fileActive">If tool is a dynamic tool, path name of dynamic tool mesh.</param>
		/// <param name="offsetTrans">Tool position offset in mm.</param>
		/// <param name="offsetOri">Tool orientation offset (A,B,C) in deg.</param>
		/// <param name="flipMesh">Flag to mirror tool.</param>
		public void GetToolInfo(string filename, ref string fileStandard, ref string fileActive, ref Vector3 offsetTrans, ref Vector3 offsetOri, ref bool flipMesh)
		{
			try
			{
				// The path is relative to the working directory, so the tool files are only found
				// when the program starts from the expected folder.
				XmlTextReader textReader = new XmlTextReader("..\\..\\Data\\Tools\\" + filename);
				// Setting XmlResolver to null stops external entities and DTDs from being resolved
				// while the file is read.
				textReader.XmlResolver = null;
				textReader.MoveToContent();
              
                // from gripper file
				while(textReader.Read())
				{
					// Node is an element.
					if (textReader.NodeType == XmlNodeType.Element)
					{

						//INTERFACE DESCRIPTION
						// 
						if(textReader.Name == "INTERFACE")
						{
							// A missing Protocol attribute makes ToLower throw. The outer catch
							// then ends the whole read, and any values already parsed stay set.
							m_Protocol = textReader.GetAttribute("Protocol").ToLower();
							if(m_Protocol == "bus")
							{
								id = int.Parse(textReader.GetAttribute("BusID"));
								gearScale = Double.Parse(textReader.GetAttribute("GearScale"), System.Globalization.CultureInfo.InvariantCulture);
								gearZero = Double.Parse(textReader.GetAttribute("GearZero"), System.Globalization.CultureInfo.InvariantCulture);
								// MaxCurrent and the current scaling are optional. If any one is
								// missing or malformed, the values parsed before it are kept and
								// the rest keep their defaults.
								try
								{
									maxCurrentmA = int.Parse(textReader.GetAttribute("MaxCurrent"));
									currentScale = Double.Parse(textReader.GetAttribute("CurrentScale"), System.Globalization.CultureInfo.InvariantCulture);
									currentZero = Double.Parse(textReader.GetAttribute("CurrentZero"), System.Globalization.CultureInfo.InvariantCulture);
								}
								catch (Exception) { }

								// Bus, Torque and ComplianceSlope are optional in the same way: a
								// partial parse keeps whatever succeeded before the failure.
								try
								{
									bus = textReader.GetAttribute("Bus").ToLower();
									torque = int.Parse(textReader.GetAttribute("Torque"));
									complianceSlope = int.Parse(textReader.GetAttribute("ComplianceSlope"));

								}
								catch (Exception) { }
                    
							}
							else if (m_Protocol == "digital")
							{
								// The file numbers channels from 1 and the code stores them from
								// 0, so ChannelEnable 12 becomes 11.
								chEnable = int.Parse(textReader.GetAttribute("ChannelEnable"))-1;
								chOpen = int.Parse(textReader.GetAttribute("ChannelOpenClose"))-1;
							}
							//Tool file successfully loaded: choose function for protocol selection
							if(ProtocolChanged != null) ProtocolChanged();
						}

						//KINEMATIC DESCRIPTION
						// 
						if(textReader.Name == "KINEMATIC")
						{
							// Matching is case-insensitive because the value is lowercased. A
							// missing Motion attribute throws and aborts the read.
							motionType = textReader.GetAttribute("Motion").ToLower();
							//Type Axis Translational <LINEAR>
							if(motionType == "linear") 
							{
								
								motionVel = Double.Parse(textReader.GetAttribute("MotionVel"), System.Globalization.CultureInfo.InvariantCulture);
								motionMin = Double.Parse(textReader.GetAttribute("MotionMin"), System.Globalization.CultureInfo.InvariantCulture);
								motionMax = Double.Parse(textReader.GetAttribute("MotionMax"), System.Globalization.CultureInfo.InvariantCulture);
								// deltaStep is one percent of the range, which makes state 0..100
								// span MotionMin..MotionMax. If MotionMax is below MotionMin,
								// deltaStep is negative.
								deltaStep = (motionMax - motionMin) / 100;
							}
							
							//Type Axis Rotational (around center with motionMin value ) <ROTATIONAL>
							else if(motionType == "rotational") 
							{
								motionVel = Double.Parse(textReader.GetAttribute("MotionVel"), System.Globalization.CultureInfo.InvariantCulture);
								motionMin = Double.Parse(textReader.GetAttribute("MotionMin"), System.Globalization.CultureInfo.InvariantCulture);
								motionMax = Double.Parse(textReader.GetAttribute("MotionMax"), System.Globalization.CultureInfo.InvariantCulture);
								
								offsetRotCenter.x = float.Parse(textReader.GetAttribute("MotionOffsetX"), System.Globalization.CultureInfo.InvariantCulture);
								offsetRotCenter.y = float.Parse(textReader.GetAttribute("MotionOffsetY"), System.Globalization.CultureInfo.InvariantCulture);
								offsetRotCenter.z = float.Parse(textReader.GetAttribute("MotionOffsetZ"), System.Globalization.CultureInfo.InvariantCulture);
								deltaStep = (motionMax - motionMin) / 100;

							}
							else if (motionType == "rotationaltwofinger")
							{
								motionVel = Double.Parse(textReader.GetAttribute("MotionVel"), System.Globalization.CultureInfo.InvariantCulture);
								motionMin = Double.Parse(textReader.GetAttribute("MotionMin"), System.Globalization.CultureInfo.InvariantCulture);
								motionMax = Double.Parse(textReader.GetAttribute("MotionMax"), System.Globalization.CultureInfo.InvariantCulture);

								offsetRotCenter.x = float.Parse(textReader.GetAttribute("MotionOffsetX"), System.Globalization.CultureInfo.InvariantCulture);
								offsetRotCenter.y = float.Parse(textReader.GetAttribute("MotionOffsetY"), System.Globalization.CultureInfo.InvariantCulture);
								offsetRotCenter.z = float.Parse(textReader.GetAttribute("MotionOffsetZ"), System.Globalization.CultureInfo.InvariantCulture);
								deltaStep = (motionMax - motionMin) / 100;

							}
							//digital (vaccum gripper, speed tip, etc.)   <DIGITAL>
							else if(motionType == "digital") 
							{
                                
								// Digital tools keep the previous motionMin and deltaStep, so
								// hwPosition is still computed from those values.
								motionVel = Double.Parse(textReader.GetAttribute("MotionVel"), System.Globalization.CultureInfo.InvariantCulture);

							}
							else
							{
								log.ErrorFormat("Tool initialization Kinematic: Motion type {0} not known!", motionType);
							}
						}

						// TOOL DESCRIPTION
						//
						//TOOL DEFAULT OFFSET ORIENTATION and POSITION
						if(textReader.Name == "OFFSET")
						{
							// All six offset attributes are required. One missing value aborts the
							// read before offsetTrans or offsetOri is assigned.
							double x =  Double.Parse(textReader.GetAttribute("OffsetX"), System.Globalization.CultureInfo.InvariantCulture);
							double y =  Double.Parse(textReader.GetAttribute("OffsetY"), System.Globalization.CultureInfo.InvariantCulture);
							double z =  Double.Parse(textReader.GetAttribute("OffsetZ"), System.Globalization.CultureInfo.InvariantCulture);
				
							double a =  Double.Parse(textReader.GetAttribute("OffsetA"), System.Globalization.CultureInfo.InvariantCulture);
							double b =  Double.Parse(textReader.GetAttribute("OffsetB"), System.Globalization.CultureInfo.InvariantCulture);
							double c =  Double.Parse(textReader.GetAttribute("OffsetC"), System.Globalization.CultureInfo.InvariantCulture);

							offsetTrans = new Vector3(x,y,z);
							offsetOri = new Vector3(a,b,c);
						}
						else if (textReader.Name == "CAD")
						{
							fileStandard = "..\\..\\Data\\Tools\\";
							fileStandard += textReader.GetAttribute("FileStandard");
						
							// FileActive is optional. When it is absent or empty, fileActive keeps
							// the value the caller passed in.
							string tst = textReader.GetAttribute("FileActive");
							//ACTIVE TOOL GEOMETRY DESCRIPTION (IF IT IS A DYNAMIC TOOL)
							if(tst!=null && tst.Length > 0) 
							{
								fileActive = "..\\..\\Data\\Tools\\";
								fileActive += tst;
							}

							//OPTIONAL TOOL PARAMETERS
							try
							{
								// Mirror Mesh
								flipMesh = bool.Parse(textReader.GetAttribute("FlipMesh"));
							}
							catch (Exception)
							{
							}
						}

				
						// Runs for every element, so a FlipMesh attribute on any element overrides
						// earlier ones. The last one in the file wins.
						try
						{
							string tmp = textReader.GetAttribute("FlipMesh");
							if (tmp != null) { flipMesh = bool.Parse(tmp); }
						}
						catch (Exception)
						{
						}
				

					}
				}

				//Close file
				textReader.Close();
				log.InfoFormat("Tool file {0} read", filename);
			}
			catch(Exception ex)
			{
				// Errors are logged and not rethrown, so callers cannot tell a failed read from a
				// successful one. Fields may be left partly updated.
				log.ErrorFormat("Could not read tool file ({0})", ex.Message);
			}
		
		
		
		}

	}
}
