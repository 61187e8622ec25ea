/*
 * Converts between joint angles and Cartesian tool poses for a six-axis arm, with optional
 * external axes, using link lengths and limits read from an XML file by Init. The wrist can be a
 * standard z-y-z wrist, an angular wrist or a differential wrist. SetJoints runs forward
 * kinematics and sets the symmetry flags: front/back, elbow up/down and hand up/down. SetPosition
 * runs inverse kinematics, which reads those same flags to pick one solution branch. Both methods
 * keep lastJoints and lastPos, so each call depends on the pose left by the call before it.
 * ForwardKinJ1toJ3 and the angular-wrist helpers share wrist vectors held in fields, so they must
 * run in the order that InverseKin uses.
 */
using System;
using System.Xml;
using System.Globalization;

using DataTypes;
using DravaLix;
using log4net;

using System.Reflection;

namespace Kinematic {
public class RobotKinematicSixAxisPlus : RobotKinematic {

	// standard DH parameters of A6 robot
	private float lz0;
	/// <summary>
	/// The link lengths lz0 to lx6 come from the Kinematic element. The sum lz0+lz1 is the height
	/// of joint 2 and lx1 is its horizontal offset. lx2 is the arm segment from joint 2 to joint 3,
	/// lx3+lx4 runs from joint 3 to the wrist with lz3 as a side offset, and lx6 runs from the
	/// wrist to the flange.
	/// </summary>
	private float lx1;
	private float lz1;
	private float lx2;
	private float lx3;
	private float lz3;
	private float lx4;
	private float lx6;

	// additional DH for angular wrist
	private float wristAngle;
	/// <summary>
	/// wristAngle (in degrees) and wristDist are read only when the Wrist attribute is "angular".
	/// Init derives dPAx, dPAz and dMP from them.
	/// </summary>
	private float wristDist;

	// flags for wrist kinematics
	private bool flagWristAngular;
	/// <summary>
	/// Only one of the two wrist flags is set by a given Kinematic element, because the tests are
	/// an else-if chain. When neither is set, the standard wrist is used.
	/// </summary>
	private bool flagWristDifferential;

	// computed DH for angular wrist
	private float dPAx;
	/// <summary>
	/// These are derived in Init from wristAngle a and wristDist d: dPAx = d·sin a, dPAz = d·(1 −
	/// cos a) and dMP = d·tan(a/2).
	/// </summary>
	private float dPAz;
	private float dMP;

	// math constants
	private double deg2rad = Math.PI / 180.0;
	private double rad2deg = 180.0 / Math.PI;

	// angular wrist kinematic help variables
	private Vector3 wristMP1 = new Vector3();
	/// <summary>
	/// These vectors are shared by the angular-wrist inverse. ForwardKinJ1toJ3 writes wristA4, and
	/// ComputeA4toA6AngularWristForA6 writes the mid points and wristA5. ComputeA4A5AngularWrist
	/// then reads wristA4 and wristA5, so it must run after both of those calls for the same
	/// candidate.
	/// </summary>
	private Vector3 wristA4 = new Vector3();
	private Vector3 wristMP2 = new Vector3();
	private Vector3 wristPA5 = new Vector3();
	private Vector3 wristA5 = new Vector3();

	// kinematic singularities
	private double EpsilonCenter = 20.0;
	/// <summary>
	/// EpsilonCenter is a half-width in the x/y plane around the base axis. EpsilonEllbow is a
	/// margin subtracted from the full arm length in the reach test. EpsilonWrist is a wrist tilt
	/// in degrees. The SINGULARITIES element can override all three.
	/// </summary>
	private double EpsilonEllbow = 30.0;
	private double EpsilonWrist = 1.0;

	// inverse kinematics branches
	private bool flagWristInverseA4;
	/// <summary>
	/// These select which signs the angular-wrist inverse gives to joints 3 and 4. InverseKin tries
	/// all four combinations and leaves the fields set to the combination that won.
	/// </summary>
	private bool flagWristInverseA5;

	// wrist mid point of angular wrist
	private Vector3 wristPoint = new Vector3();

	private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	/// <summary>
	/// Sets identity brand mapping (direction 1, offset 0), limits for external axes 6 to 8 and
	/// default joint velocities. Init later overwrites most of these values.
	/// </summary>
	public RobotKinematicSixAxisPlus(){
		nrOfAxis = 6;
		lastPos = new Matrix44();
		lastJoints = new double[MAX_AXIS];
		lastJointVel = new double[MAX_AXIS];
		minMaxValues = new double[MAX_AXIS, 2];
		jointMaxVelocities = new double[MAX_AXIS];
		brandTrafoZOffset = 0.0f;

		for (int i = 0; i<MAX_AXIS; i++){
			brandTrafoJointOffsets[i] = 0.0f;
			brandTrafoJointDirections[i] = 1.0f;
		}

		// external axis
		minMaxValues[6, 0] = -500.0;
		minMaxValues[6, 1] = 5000.0;
		minMaxValues[7, 0] = -180.0;
		minMaxValues[7, 1] = 180.0;
		minMaxValues[8, 0] = -180.0;
		minMaxValues[8, 1] = 180.0;

		offsetLinearAxis[0] = 0.0;
		offsetLinearAxis[1] = 0.0;
		offsetLinearAxis[2] = 440.0;

		//max joint velocities
		jointMaxVelocities[0] = 90.0;
		jointMaxVelocities[1] = 90.0;
		jointMaxVelocities[2] = 90.0;
		jointMaxVelocities[3] = 90.0;
		jointMaxVelocities[4] = 90.0;
		jointMaxVelocities[5] = 90.0;
		jointMaxVelocities[6] = 500.0;
		jointMaxVelocities[7] = 90.0;
		jointMaxVelocities[8] = 90.0;
	}

	~RobotKinematicSixAxisPlus() {
	}

	public virtual void Dispose(){
	}

	/// <summary>
	/// Applies differential wrist coupling in place. Motor 5 receives j5 + 1.3·j6 and motor 6
	/// receives j5 − 1.3·j6. The array is left unchanged unless the wrist is differential and the
	/// array has at least six entries.
	/// </summary>
	public override void AdaptJointsToMotors(ref double[] j){

		if (flagWristDifferential && j.Length >= 6){
			double gear = 1.3;
			double temp1 = j[4];
			double temp2 = j[4];
			temp1 += j[5] * gear;
			temp2 -= j[5] * gear;
			j[4] = temp1;
			j[5] = temp2;
		}
	}

	/// <summary>
	/// Runs under the same condition as AdaptJointsToMotors, so the two methods round-trip only
	/// when that condition holds.
	/// </summary>
	public override void AdaptMotorsToJoints(ref double[] m){

		if (flagWristDifferential && m.Length >= 6){
			double gear = 1.3;
			// Inverse of AdaptJointsToMotors: sum and difference of the two motors undo the
			// coupling. Example with gear 1.3, j5 = 10 and j6 = 2: motors are 12.6 and 7.4, and
			// this gives back 10 and (5.2/2)/1.3 = 2.
			double j5 = (m[4] + m[5]) / 2.0;
			double j6 = (m[4] - m[5]) / 2.0;
			m[4] = j5;
			m[5] = j6 / gear;
			}
	}

	/// <summary>
	/// Resets the external-axis limits, velocities and accelerations, then reads the XML file
	/// element by element. Any exception in the try block, including a missing required attribute,
	/// ends the read. Control then goes to the catch block, which loads fixed default link lengths
	/// and joint limits.
	/// </summary>
	public override void Init(String name, String type, String path){

		this.RobotName = name;
		this.RobotType = type;
		// Records the name of the last element section reached, so the error message can say where
		// reading stopped.
		string line = "not started";
		String infoName = "";

		// external axis
		minMaxValues[6, 0] = -500.0;
		minMaxValues[6, 1] = 5000.0;
		minMaxValues[7, 0] = -180.0;
		minMaxValues[7, 1] = 180.0;
		minMaxValues[8, 0] = -180.0;
		minMaxValues[8, 1] = 180.0;

		offsetLinearAxis[0] = 0.0;
		offsetLinearAxis[1] = 0.0;
		offsetLinearAxis[2] = 387.0;

		//max joint velocities
		jointMaxVelocities[0] = 90.0;
		jointMaxVelocities[1] = 90.0;
		jointMaxVelocities[2] = 90.0;
		jointMaxVelocities[3] = 90.0;
		jointMaxVelocities[4] = 90.0;
		jointMaxVelocities[5] = 90.0;
		jointMaxVelocities[6] = 500.0;
		jointMaxVelocities[7] = 90.0;
		jointMaxVelocities[8] = 90.0;

		// joint accelerations
		jointMaxAccelerations = new double[MAX_AXIS];
		jointMaxAccelerations[0] = 100.0;
		jointMaxAccelerations[1] = 100.0;
		jointMaxAccelerations[2] = 100.0;
		jointMaxAccelerations[3] = 100.0;
		jointMaxAccelerations[4] = 100.0;
		jointMaxAccelerations[5] = 100.0;
		jointMaxAccelerations[6] = 100.0;
		jointMaxAccelerations[7] = 100.0;
		jointMaxAccelerations[8] = 100.0;

		try {
			using (XmlTextReader textReader = new XmlTextReader(path)) {
			// Setting the resolver to null means external DTDs and entities referenced by the file
			// are not fetched.
			textReader.XmlResolver = null;
			textReader.MoveToContent();
			while (textReader.Read()) {
				if (textReader.NodeType == XmlNodeType.Element) {
					if (textReader.Name == "INFO"){
						line = "INFO";
						infoName = textReader.GetAttribute("NAME");
					}
					else if (textReader.Name == "Kinematic"){
						line = "Kinematic";

						//wrist type
						try {
						// The wrist type is matched case-insensitively. Any exception here is
						// swallowed, so a bad value leaves both wrist flags unchanged.
						string wristType = textReader.GetAttribute("Wrist");
						if (wristType != null) {
							wristType = wristType.ToLower();
							if (wristType == "angular") {
								flagWristAngular = true;
							} else if (wristType == "differential") {
								flagWristDifferential = true;
							}
						}
						}catch (Exception){
						}

						// GetAttribute returns null for a missing attribute, and float.Parse
						// throws on null. That exception aborts the whole read and sends control
						// to the defaults in the catch block.
						lz0 = float.Parse(textReader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
						lx1 = float.Parse(textReader.GetAttribute("lx1"), CultureInfo.InvariantCulture);
						lz1 = float.Parse(textReader.GetAttribute("lz1"), CultureInfo.InvariantCulture);
						lx2 = float.Parse(textReader.GetAttribute("lx2"), CultureInfo.InvariantCulture);
						lx3 = float.Parse(textReader.GetAttribute("lx3"), CultureInfo.InvariantCulture);
						lz3 = float.Parse(textReader.GetAttribute("lz3"), CultureInfo.InvariantCulture);
						lx4 = float.Parse(textReader.GetAttribute("lx4"), CultureInfo.InvariantCulture);
						lx6 = float.Parse(textReader.GetAttribute("lx6"), CultureInfo.InvariantCulture);

						// The two angular attributes are required only when the wrist is angular.
						if (flagWristAngular){
							wristAngle = float.Parse(textReader.GetAttribute("wristAngle"), CultureInfo.InvariantCulture);
							wristDist = float.Parse(textReader.GetAttribute("wristDist"), CultureInfo.InvariantCulture);
						}
					}
					else if (textReader.Name == "SoftwareMinMax"){
						line = "SoftwareMinMax";
						minMaxValues[0, 0] = float.Parse(textReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
						minMaxValues[0, 1] = float.Parse(textReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
						minMaxValues[1, 0] = float.Parse(textReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
						minMaxValues[1, 1] = float.Parse(textReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
						minMaxValues[2, 0] = float.Parse(textReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
						minMaxValues[2, 1] = float.Parse(textReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
						minMaxValues[3, 0] = float.Parse(textReader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
						minMaxValues[3, 1] = float.Parse(textReader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
						minMaxValues[4, 0] = float.Parse(textReader.GetAttribute("A5Min"), CultureInfo.InvariantCulture);
						minMaxValues[4, 1] = float.Parse(textReader.GetAttribute("A5Max"), CultureInfo.InvariantCulture);
						minMaxValues[5, 0] = float.Parse(textReader.GetAttribute("A6Min"), CultureInfo.InvariantCulture);
						minMaxValues[5, 1] = float.Parse(textReader.GetAttribute("A6Max"), CultureInfo.InvariantCulture);
					}
					else if (textReader.Name == "JointVelocities"){
						line = "JointVelocities";
						jointMaxVelocities[0] = float.Parse(textReader.GetAttribute("A1"),CultureInfo.InvariantCulture);
						jointMaxVelocities[1] = float.Parse(textReader.GetAttribute("A2"),CultureInfo.InvariantCulture);
						jointMaxVelocities[2] = float.Parse(textReader.GetAttribute("A3"),CultureInfo.InvariantCulture);
						jointMaxVelocities[3] = float.Parse(textReader.GetAttribute("A4"),CultureInfo.InvariantCulture);
						jointMaxVelocities[4] = float.Parse(textReader.GetAttribute("A5"),CultureInfo.InvariantCulture);
						jointMaxVelocities[5] = float.Parse(textReader.GetAttribute("A6"),CultureInfo.InvariantCulture);
						// The "cart" attribute is optional. If it is absent, cartMaxVelocity keeps
						// its previous value.
						if (textReader.GetAttribute("cart") != null){
							cartMaxVelocity = float.Parse(textReader.GetAttribute("cart"),CultureInfo.InvariantCulture);
						}
					}
					else if (textReader.Name == "JointAccelerations") {
						jointMaxAccelerations[0] = float.Parse(textReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
						jointMaxAccelerations[1] = float.Parse(textReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
						jointMaxAccelerations[2] = float.Parse(textReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
						jointMaxAccelerations[3] = float.Parse(textReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
						jointMaxAccelerations[4] = float.Parse(textReader.GetAttribute("A5"), CultureInfo.InvariantCulture);
						jointMaxAccelerations[5] = float.Parse(textReader.GetAttribute("A6"), CultureInfo.InvariantCulture);
					}
					else if (textReader.Name == "ManufacturerJointConfig") {
						line = "ManufacturerJointConfig";
						// A joint value from the caller maps to the brand range as dir·j + offset;
						// SetJoints applies this mapping.
						brandTrafoZOffset = float.Parse(textReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[0] = float.Parse(textReader.GetAttribute("A1Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[1] = float.Parse(textReader.GetAttribute("A2Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[2] = float.Parse(textReader.GetAttribute("A3Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[3] = float.Parse(textReader.GetAttribute("A4Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[4] = float.Parse(textReader.GetAttribute("A5Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointDirections[5] = float.Parse(textReader.GetAttribute("A6Dir"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[0] = float.Parse(textReader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[1] = float.Parse(textReader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[2] = float.Parse(textReader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[3] = float.Parse(textReader.GetAttribute("A4Offset"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[4] = float.Parse(textReader.GetAttribute("A5Offset"), CultureInfo.InvariantCulture);
						brandTrafoJointOffsets[5] = float.Parse(textReader.GetAttribute("A6Offset"), CultureInfo.InvariantCulture);
					}
					else if (textReader.Name == "VirtualBox") {
						line = "VirtualBox";
						// Boolean.Parse accepts "true" and "false" in any letter case and throws
						// on any other value.
						flagVirtualBoxActive = Boolean.Parse(textReader.GetAttribute("active"));
						virtualBoxMin.x = float.Parse(textReader.GetAttribute("xMin"), CultureInfo.InvariantCulture);
						virtualBoxMax.x = float.Parse(textReader.GetAttribute("xMax"), CultureInfo.InvariantCulture);
						virtualBoxMin.y = float.Parse(textReader.GetAttribute("yMin"), CultureInfo.InvariantCulture);
						virtualBoxMax.y = float.Parse(textReader.GetAttribute("yMax"), CultureInfo.InvariantCulture);
						virtualBoxMin.z = float.Parse(textReader.GetAttribute("zMin"), CultureInfo.InvariantCulture);
						virtualBoxMax.z = float.Parse(textReader.GetAttribute("zMax"), CultureInfo.InvariantCulture);
					}
					else if (textReader.Name == "SINGULARITIES"){
						line = "SINGULARITIES";
						// These values replace the field initial values 20, 30 and 1 only when the
						// element is present.
						EpsilonWrist = Double.Parse(textReader.GetAttribute("Wrist"), CultureInfo.InvariantCulture);
						EpsilonCenter = Double.Parse(textReader.GetAttribute("Center"), CultureInfo.InvariantCulture);
						EpsilonEllbow = Double.Parse(textReader.GetAttribute("Ellbow"), CultureInfo.InvariantCulture);
					}
				}
			}
			textReader.Close();
			log.InfoFormat("Robot ini file for {0} read", infoName);
			}

			// adapt min/max values from Brand dependend transformation
			for (int i = 0; i < MAX_AXIS; i++) {
				// Maps each joint limit through the brand transform and swaps the ends if the
				// direction reversed them. Example: with direction −1, offset 0 and limits
				// −60..130, the mapped values are 60 and −130, which are swapped to −130..60.
				minMaxValues[i, 0] = brandTrafoJointDirections[i] * minMaxValues[i, 0] + brandTrafoJointOffsets[i];
				minMaxValues[i, 1] = brandTrafoJointDirections[i] * minMaxValues[i, 1] + brandTrafoJointOffsets[i];
				if (minMaxValues[i, 0] > minMaxValues[i, 1]) {
					// change min/max
					double temp = minMaxValues[i, 0];
					minMaxValues[i, 0] = minMaxValues[i, 1];
					minMaxValues[i, 1] = temp;
				}
			}

			// Example: wristAngle 60 and wristDist 100 give dPAx ≈ 86.6, dPAz = 50 and dMP ≈ 57.7.
			if (flagWristAngular) {
				dPAx = (float)Math.Sin((wristAngle / 180.0f) * Math.PI) * wristDist;
				dPAz = (float)(wristDist - (Math.Cos((wristAngle / 180.0f) * Math.PI)) * wristDist);
				dMP = (float)Math.Tan(0.5f * (wristAngle / 180.0f) * Math.PI ) * wristDist;
			}

		} catch (Exception mex) {
			// use standard values

			// show error info
			string exMessage = "Could not read robot ini file!" + Environment.NewLine +
				"Line: " + line + Environment.NewLine +
				"Using standard values.";
			// In this fallback path the default limits are not passed through the brand mapping,
			// and the angular-wrist values dPAx, dPAz and dMP are not computed.
			log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", line, mex.Message);
			DataTypes.ComCentral.ShowErrorMessage(exMessage, "Error in Ini File");

			lz0 = 510.0f;
			lx1 = 350.0f;
			lz1 = 360.0f;
			lx2 = 1080.0f;
			lx3 = 210.0f;
			lz3 = 0.0f;
			lx4 = 780.0f;
			lx6 = 230.0f;

			minMaxValues[0, 0] = -170.0;
			minMaxValues[0, 1] = 170.0;
			minMaxValues[1, 0] = -60.0;
			minMaxValues[1, 1] = 130.0;
			minMaxValues[2, 0] = -130.0;
			minMaxValues[2, 1] = 160;
			minMaxValues[3, 0] = -180.0;
			minMaxValues[3, 1] = 180;
			minMaxValues[4, 0] = -150.0;
			minMaxValues[4, 1] = 150.0;
			minMaxValues[5, 0] = -180.0;
			minMaxValues[5, 1] = 180.0;
		}
	}

	/// <summary>
	/// Forward path. j must hold at least MAX_AXIS values in the caller's convention. They are
	/// mapped to the brand range, checked, turned into a pose, and then stored together with the
	/// resulting configuration flags. Later SetPosition calls read those flags.
	/// </summary>
	public override void SetJoints(double[] j, bool flagCheckJoints){
		double[] temp = new double[MAX_AXIS];
		Matrix44 m;

		// Map from cadro to Brands value range
		for (int i = 0; i < MAX_AXIS; i++) {
			// Example: direction −1, offset 90 and j = 30 give 60. lastJoints stores these mapped
			// values, not the caller's values.
			temp[i] = brandTrafoJointDirections[i] * j[i] + brandTrafoJointOffsets[i];
		}

		// compute joint velocities
		ComputeJointVel(lastJoints, temp);

		if(flagCheckJoints) {
			// check joint max accelerations
			CheckJoints(temp);
		}

		// do forward kinematic
		m = new Matrix44(lastPos);
		// The pose is computed into a copy of lastPos, so the velocity and virtual-box checks
		// below can compare it with the previous pose.
		ForwardKin(temp, ref m);

		if (flagCheckJoints) {
			// check for Max Cartesian velocity
			CheckCartVelocity(ref m);
		}

		// VirtualBox
		if(flagCheckJoints) {
			// check for virtual box definition
			CheckVirtualBox(m.GetColumnVector(3), lastPos.GetColumnVector(3));
		}

		// update
		for (int i = 0; i < nrOfAxis; i++) {
			lastJoints[i] = temp[i];
		}
		lastPos = m;

		// symmetry flags
		if (temp[2] >= 0) {
			// Elbow up is taken from the sign of joint 3 (index 2). The front/back test below may
			// still invert it.
			flagSymmetryEllbowUp = true;
		} else {
			flagSymmetryEllbowUp = false;
		}

		// Hand up means joint 5 (index 4) is zero or negative. ComputeA4toA6 uses this to choose
		// between its two wrist solutions.
		if (temp[4] <= 0.0) {
			flagSymmetryHandUp = true;
		}
		else {
			flagSymmetryHandUp = false;
		}

		// Rotating the wrist point by −joint1 brings it into the arm plane. A non-negative x there
		// means the wrist lies in front of the base axis. If it is behind, the elbow flag is
		// inverted, because the inverse mirrors joints 2 and 3 for back solutions.
		Vector3 wristvtemp = new Vector3(wristPoint);
		wristvtemp.RotateZDeg(-temp[0]);
		if (wristvtemp.x >= 0.0) {
			flagSymmetryFront = true;
		}
		else {
			flagSymmetryFront = false;
			if(flagSymmetryEllbowUp) {
				flagSymmetryEllbowUp = false;
			}
			else {
				flagSymmetryEllbowUp = true;
			}
		}

		// When the linear axis is coupled, its travel from joint index 6 and the fixed height
		// offset are added to lastPos. The stored pose is then in the frame that carries the
		// linear axis.
		if (flagLinearAxis && (!flagExtAxisIndependent)) {
			positionLinearAxis[0] = 0.0f;
			positionLinearAxis [1] = (float) temp [6];
			positionLinearAxis [2] = (float) offsetLinearAxis [2];
			lastPos[0, 3] += positionLinearAxis[0];
			lastPos[1, 3] += positionLinearAxis[1];
			lastPos[2, 3] += positionLinearAxis[2];
		}

		if (flagTwoAxisTable) {
			ComputeTwoAxisTablePosition ();
		}
	}

	/// <summary>
	/// Inverse path. joints supplies the linear-axis travel (index 6) and the external axes 6 to 8,
	/// so it must hold at least nine values. pos is clamped to the virtual box and shifted by the
	/// brand z offset. The linear-axis offset is then removed before solving.
	/// </summary>
	public override void SetPosition(Matrix44 pos, double[] joints){
		double[] jtmp = new double[MAX_AXIS];
		Matrix44 positionToRobot = new Matrix44();

		// check for virtual box definition
		Vector3 newPosition = new Vector3(pos.GetColumnVector(3));
		// CheckVirtualBox may change newPosition in place. That is why the result is written back
		// into pos before solving.
		CheckVirtualBox(newPosition, lastPos.GetColumnVector(3));
		pos.SetColumnVector(3, newPosition);

		// Add Brand dependend TCP offset
		pos[2, 3] += brandTrafoZOffset;

		positionToRobot = new Matrix44(pos);

		// This subtracts the same offset that SetJoints adds, so the inverse solves in the robot's
		// own base frame.
		if (flagLinearAxis && (!flagExtAxisIndependent)) {
			// compensate linear axis coordinates
			positionLinearAxis[0] = 0.0f;
			positionLinearAxis[1] = (float) joints[6];
			positionLinearAxis [2] = (float)offsetLinearAxis [2];
			positionToRobot[0, 3] -= positionLinearAxis[0];
			positionToRobot[1, 3] -= positionLinearAxis[1];
			positionToRobot[2, 3] -= positionLinearAxis[2];
		}

		// check for cart max velocity 
		CheckCartVelocity(ref positionToRobot);

		// compute inverse kinematic
		InverseKin(positionToRobot, ref jtmp);

		// compute joint velocities
		ComputeJointVel(lastJoints, jtmp);

		// check joint max accelerations
		CheckJoints(jtmp);

		// update
		lastPos = new Matrix44(pos);
		// Joints 0 to 5 come from the inverse solution. The external axes are copied unchanged
		// from the caller.
		for (int i = 0; i < 6; i++) {
			lastJoints [i] = jtmp [i];
		}
		lastJoints [6] = joints[6];
		lastJoints [7] = joints [7];
		lastJoints [8] = joints [8];

		if (flagTwoAxisTable) {
			ComputeTwoAxisTablePosition ();
		}
	}

	/// <summary>
	/// Builds the full pose from the base-to-wrist chain, the wrist chain chosen by wrist type, and
	/// the tool matrix. As a side effect it refreshes wristPoint and wristA4.
	/// </summary>
	private void ForwardKin(double[] joints, ref Matrix44 result){

		Matrix44 m13 = new Matrix44();
		Matrix44 m46 = new Matrix44();

		ForwardKinJ1toJ3(joints, ref m13);

		if(flagWristAngular == false) {
			ForwardKinJ4toJ6(joints, ref m46);
		}
		else {
			ForwardKinJ4toJ6AngularWrist(joints, ref m46);
		}

		// The product is written with the base chain rightmost and the tool leftmost, the same
		// order used inside each sub-chain.
		result = tool.mat * m46 * m13;
	}

	/// <summary>
	/// Chains joint 1 about z, joint 2 about y at height lz0+lz1 and offset lx1, and joint 3 about
	/// y after lx2. It then adds the fixed offset to the wrist centre. Only indices 0 to 2 of
	/// joints are read.
	/// </summary>
	private void ForwardKinJ1toJ3(double[] joints, ref Matrix44 res){
		Matrix44 t1 = new Matrix44();
		Matrix44 t2 = new Matrix44();
		Matrix44 t3 = new Matrix44();
		Matrix44 t4 = new Matrix44();

		// axis 1 (static)
		t1.SetRotationDeg("z", joints[0]);
		t1.SetTranslation(0.0, 0.0, 0.0);
		t1[3, 3] = 1.0f;

		// axis 2 (static)
		t2.SetRotationDeg("y", joints[1]);
		t2.SetTranslation(lx1, 0.0, lz0+lz1);
		t2[3, 3] = 1.0f;

		// axis 3 (static)
		t3.SetRotationDeg("y", joints[2]);
		t3.SetTranslation(0.0f, 0.0, lx2);
		t3[3, 3] = 1.0f;

		// axis 4 (static)
		t4.SetTranslation(-lz3, 0.0, lx3+lx4);
		t4[3, 3] = 1.0f;

		// The parentheses only group the first two factors; the chain order stays base rightmost.
		res = t4 * t3 * (t2 * t1);

		// wrist point
		wristPoint = new Vector3(res[0, 3], res[1, 3], res[2, 3]);
		// The translation of the result is the wrist centre, which SetJoints uses for the
		// front/back test. Its z column is the joint-4 axis direction that the angular-wrist
		// inverse needs.
		wristA4 = res.GetColumnVector(2);
		Vector3.Normalize(ref wristA4);
	}

	/// <summary>
	/// Standard wrist: rotations z(joint 4), y(joint 5) and z(joint 6), followed by the flange
	/// length lx6 along z.
	/// </summary>
	private void ForwardKinJ4toJ6(double[] joints, ref Matrix44 res){

		Matrix44 t4 = new Matrix44();
		Matrix44 t5 = new Matrix44();
		Matrix44 t6 = new Matrix44();

		// axis 4
		t4.SetRotationDeg("z", joints[3]);
		t4[3, 3] = 1.0f;

		// axis 5
		t5.SetRotationDeg("y", joints[4]);
		t5.SetTranslation(0.0, 0.0, 0.0);
		t5[3, 3] = 1.0f;

		// axis 6
		t6.SetRotationDeg("z", joints[5]);
		t6.SetTranslation(0.0, 0.0, 0.0);
		t6[3, 3] = 1.0f;

		Matrix44 pre = new Matrix44();

		// post-static
		pre.SetTranslation(0.0f, 0.0f, lx6);
		pre[3, 3] = 1.0f;

		// As in ForwardKinJ1toJ3, the grouping does not change the base-rightmost order of the
		// product.
		res = pre * t6 * (t5 * t4);
	}

	/// <summary>
	/// Angular wrist. A fixed tilt of −wristAngle with offsets dPAz and dPAx puts the next axis on
	/// the slanted wrist. The local t4 rotates about z by joints[4], and t5 tilts back by
	/// +wristAngle. m3 then applies the same offsets and rotates by joints[5], and t6 adds lx6.
	/// </summary>
	private void ForwardKinJ4toJ6AngularWrist(double[] joints, ref Matrix44 res){

		Matrix44 m1 = new Matrix44();
		Matrix44 m2 = new Matrix44();
		Matrix44 t4 = new Matrix44();
		Matrix44 t5 = new Matrix44();
		Matrix44 m3 = new Matrix44();
		Matrix44 t6 = new Matrix44();

		// axis 4
		m1.SetRotationDeg("z", joints[3]);
		m1.SetTranslation(lz3, 0.0, 0.0);
		m1[3, 3] = 1.0f;

		// additional zero position trafo
		m2.SetTranslation(-dPAz, 0.0f, dPAx);
		// The fixed tilt, together with the opposite tilt in t5, makes joints[4] = 0 leave the
		// wrist straight.
		m2.SetRotationDeg("y", -wristAngle);
		m2[3, 3] = 1.0f;

		// axis 5
		t4.SetRotationDeg("z", joints[4]);
		t4[3, 3] = 1.0f;

		// dual axis 5 zero
		t5.SetRotationDeg("y",  wristAngle);
		t5[3, 3] = 1.0f;

		// additional axis 6 negative trafo
		m3.SetTranslation(-dPAz, 0.0f, dPAx);
		m3.SetRotationDeg("z", joints[5]);
		m3[3, 3] = 1.0f;

		// post-static
		t6.SetTranslation(0.0, 0.0, lx6);
		t6[3, 3] = 1.0f;

		// straight MNP and angular wrist
		res = t6 * (m3 * (t5 * (t4 * (m2 * m1))));
	}

	/// <summary>
	/// Solves joints 1 to 3 from the translation of targetMat only, treating it as the
	/// angular-wrist mid point. The forearm length is extended by dMP. There is no reach test here.
	/// A point out of reach makes Acos return NaN, and the caller's comparisons reject NaN.
	/// </summary>
	private void ComputeA1toA3AngularWrist(Matrix44 targetMat, ref double[] jtmp) {
		// get position vector
		double xh = targetMat[0, 3];
		double yh = targetMat[1, 3];
		double zh = targetMat[2, 3];

		// subtract sizes of static joints
		zh -= lz0 + lz1;

		// divide by zero problem!
		if(Math.Abs(xh) < EpsilonCenter && Math.Abs(yh) < EpsilonCenter) {
			// Example: with EpsilonCenter 20, a point at x = 10, y = −15 throws. A point at x =
			// 25, y = 0 passes.
			ComCentral.Instance.SetKinematicError("Too close to center axis!", (int)ErrorIdent.TooCloseToCenterAxis);
			throw new Exception("Kinematic error: too close to center axis");
		}

		double j1rad = Math.Atan2(yh, xh);
		double p = Math.Sqrt((double)(xh * xh + yh * yh));
		// Front solutions reach forward past the joint-2 offset lx1. Back solutions reach over the
		// base, so lx1 adds to the horizontal distance.
		if (flagSymmetryFront) {
			p -= lx1;
		} else {
			p += lx1;
		}

		// hypotenuse of joint 2 til 4
		double rhyp = Math.Sqrt(p * p + zh * zh);

		// angle of j2 til j4 in pq-system
		double pqangle = Math.Asin(zh / rhyp);
		double pqangledeg = (pqangle * 180.0) / Math.PI;

		// distance from joint2 to dummy joint at A5Zero
		double l = Math.Sqrt( ((lx3 + lx4+dMP)*(lx3 + lx4+dMP)) + lz3*lz3 );

		// computation of joint angles of A2 and A3
		// angle A5 to A2 in A2 to dummy(J4)j2 triangle
		double angle25 = Math.Acos((-(l * l) + (rhyp * rhyp) + (lx2 * lx2)) / (2.0 * rhyp * lx2));

		// angle A2 to A3 in A2 to dummy(J4)j2 triangle
		double angle23 = Math.Acos((-(rhyp * rhyp) + (l * l) + (lx2 * lx2)) / (2.0 * l * lx2));

		// angle for offset A3 Zero
		double angle3Offset = Math.Atan(lz3 / (lx3 + lx4+dMP));

		// update joint1
		jtmp[0] = rad2deg * j1rad;

		// update joint2
		double del;
		// This uses the law-of-cosines angles. Elbow up adds angle25 to the elevation and elbow
		// down subtracts it. A non-positive horizontal distance p uses the mirrored formula.
		if (p > 0.0) {
			if(flagSymmetryEllbowUp) {
				del = pqangle + angle25;
				jtmp[1] = 90.0 - rad2deg * del;
			} else {
				del = angle25 - pqangle;
				jtmp[1] = 90.0 + rad2deg * del;
			}
		} else {
			del = pqangle - angle25;
			jtmp[1] = -90.0 + rad2deg * del;
		}

		// update joint3
		double temp;
		// angle3Offset accounts for the lz3 side offset, so that joint 3 is measured from the
		// straight forearm line.
		if(flagSymmetryEllbowUp) {
			temp = angle23 - angle3Offset;
			jtmp[2] = 180.0 - rad2deg * temp;
		} else {
			temp = angle23 + angle3Offset;
			jtmp[2] = -180.0 + rad2deg * temp;
		}

		// Symmetry : flag up/down and front/back support
		// switch all joints if value is negative
		if (!flagSymmetryFront){
			// For back solutions, joint 1 is turned by 180 and wrapped into (−180, 180], and
			// joints 2 and 3 are negated. Example: 150 becomes 330, which wraps to −30.
			jtmp [0] += 180.0;
			if (jtmp [0] > 180.0) {
				jtmp [0] -= 360.0;
			}
			jtmp [1] *= -1.0;
			jtmp [2] *= -1.0;
		}
	}

	/// <summary>
	/// Standard-wrist version of the joint 1 to 3 solve. With flangeSub set, it first steps back by
	/// lx6 along the target z column to get from the flange to the wrist centre.
	/// </summary>
	private void ComputeA1toA3StandardWrist(Matrix44 targetMat, ref double[] jtmp, bool flangeSub) {
		// get position vector
		double xh = targetMat[0, 3];
		double yh = targetMat[1, 3];
		double zh = targetMat[2, 3];

		// subtract sizes of static joints
		if (flangeSub) {
			xh -= targetMat[0, 2] * lx6;
			yh -= targetMat[1, 2] * lx6;
			zh -= targetMat[2, 2] * lx6;
		}

		// divide by zero problem!
		if(Math.Abs(xh) < EpsilonCenter && Math.Abs(yh) < EpsilonCenter) {
			// The centre check uses x and y only, so it runs before the height offset is
			// subtracted.
			ComCentral.Instance.SetKinematicError("Too close to center axis!", (int)ErrorIdent.TooCloseToCenterAxis);
			throw new Exception("Kinematic error: too close to center axis");
		}

		zh -= lz0 + lz1;

		double j1rad = Math.Atan2(yh, xh);
		double p = Math.Sqrt((double)(xh * xh + yh * yh));
		if (flagSymmetryFront) {
			p -= lx1;
		} else {
			p += lx1;
		}

		// hypotenuse of joint 2 til 4
		double rhyp = Math.Sqrt(p * p + zh * zh);
		// Example with the default lengths: 1080 + 210 + 780 − 30 = 2040. A hypotenuse above that
		// throws out of reach before Acos could receive an argument outside [−1, 1].
		if (rhyp >(lx2 + lx3 + lx4 - EpsilonEllbow)) {
			ComCentral.Instance.SetKinematicError("Out of reach!", (int)ErrorIdent.OutOfReach);
			throw new Exception("Kinematic error: out of reach");
		}

		// angle of j2 til j4 in pq-system
		double pqangle = Math.Asin(zh / rhyp);
		double pqangledeg = (pqangle  * 180.0) / Math.PI;

		// distance from joint2 to dummy joint at A5Zero
		double l = Math.Sqrt( ((lx3 + lx4)*(lx3 + lx4)) + lz3*lz3 );

		// computation of joint angles of A2 and A3
		// angle A5 to A2 in A2 to dummy(J4)j2 triangle
		double angle25 = Math.Acos((-(l * l) + (rhyp * rhyp) + (lx2 * lx2)) / (2.0 * rhyp * lx2));

		// angle A2 to A3 in A2 to dummy(J4)j2 triangle
		double angle23 = Math.Acos((-(rhyp * rhyp) + (l * l) + (lx2 * lx2)) / (2.0 * l * lx2));

		// angle for offset A3 Zero
		double angle3Offset = Math.Atan(lz3 / (lx3 + lx4));

		// update joint1
		jtmp[0] = rad2deg * j1rad;

		// update joint2
		double del;
		if (p > 0.0) {
			if(flagSymmetryEllbowUp) {
				del = pqangle + angle25;
				jtmp[1] = 90.0 - rad2deg * del;
			} else {
				del = angle25 - pqangle;
				jtmp[1] = 90.0 + rad2deg * del;
			}
		} else {
			del = pqangle - angle25;
			jtmp[1] = -90.0 + rad2deg * del;
		}

		// update joint3
		double temp;
		if(flagSymmetryEllbowUp) {
			temp = angle23 - angle3Offset;
			jtmp[2] = 180.0 - rad2deg * temp;
		} else {
			temp = angle23 + angle3Offset;
			jtmp[2] = -180.0 + rad2deg * temp;
		}

		// Symmetry : flag up/down and front/back support
		// switch all joints if value is negative
		if (!flagSymmetryFront) {
			// This mirrors the back-solution handling in the angular version, so both wrist types
			// give the same joint-1 range.
			jtmp [0] += 180.0;
			if (jtmp [0] > 180.0) {
				jtmp [0] -= 360.0;
			}
			jtmp [1] *= -1.0;
			jtmp [2] *= -1.0;
		}
	}

	// compute Axis 4-6 for standard wrist
	private void ComputeA4toA6(Matrix44 targetMat, Matrix44 mat13, ref double[] joints) {
		// orientation parameters
		double t1 = 0.0;
		double t2 = 0.0;
		double t3 = 0.0;

		// matrix for recalculation
		Matrix44 c1 = new Matrix44();

		// target calculation
		Matrix44 inverseMatrix13 = Matrix44.inverse(mat13);
		// Removing the joint 1 to 3 frame leaves only the rotation that joints 4 to 6 must
		// produce.
		Matrix44 target = targetMat * inverseMatrix13;

		// singularity detection!
		double sinusT2 = Math.Sqrt(target[0, 2] * target[0, 2] + target[1, 2] * target[1, 2]);
		// The z column's tilt from the joint-4 axis is compared with tan(EpsilonWrist). With the
		// default of 1°, this is about 0.0175, and anything smaller throws a hand singularity.
		double epsT2 = Math.Tan(EpsilonWrist * deg2rad);

		if(sinusT2 < epsT2) {
			//epsilon area!
			ComCentral.Instance.SetKinematicError("Hand Singularity!", (int)ErrorIdent.HandSingularity);
			throw new Exception("Kinematic error: hand singularity");
		}
		else {
			// Extracts z-y-z angles step by step. t1 comes from the z column, that rotation is
			// removed, then t2 is found, that rotation is removed, and t3 is read from the x
			// column.
			t1 = -Math.Atan2((double)target[1, 2], (double)(-target[0, 2]));
			c1.SetRotationDeg("z", -t1 * rad2deg);
			Matrix44 target1 = target*c1;
			t2 = -Math.Atan2((double)(-target1[0, 2]), (double)target1[2, 2]);
			c1.SetRotationDeg("y", -t2 * rad2deg);
			Matrix44 target2 = target1*c1;
			t3 = Math.Atan2((double)target2[1, 0], (double)target2[0, 0]);
		}

		// A z-y-z rotation has a second solution (t1±π, −t2, t3±π). It is chosen when t2 disagrees
		// with the hand flag set by SetJoints. Example: hand up with 30, 40, −10 degrees gives
		// −150, −40, 170.
		if ( (flagSymmetryHandUp && (t2 > 0.0)) || ((!flagSymmetryHandUp) && (t2 < 0.0))) {
			if (t1 > 0.0) {
				t1 -= Math.PI;
			} else {
				t1 += Math.PI;
			}
			t2 *= -1.0;
			if (t3 > 0.0) {
				t3 -= Math.PI;
			} else {
				t3 += Math.PI;
			}
		}
		// update joints
		joints[3] = rad2deg * t1;
		joints[4] = rad2deg * t2;
		joints[5] = rad2deg * t3;
	}


	/// <summary>
	/// For a trial joint-6 angle A6 (in degrees), this finds where the angular-wrist mid points
	/// must lie. It writes wristMP2, wristPA5, wristMP1 and wristA5, and returns wristMP1 in ep for
	/// the arm solve.
	/// </summary>
	private void ComputeA4toA6AngularWristForA6(double A6, Matrix44 targetMat, ref Vector3 ep) {

		wristMP2 = targetMat.GetColumnVector(3);
		Vector3 temp = new Vector3(targetMat.GetColumnVector(2));
		// The point wristMP2 lies lx6+dMP back from the flange along the tool z axis.
		wristMP2 -= temp * (lx6+dMP);

		Vector3 a = new Vector3(targetMat.GetColumnVector(0));
		// Turning the tool x axis by −A6 about tool z gives the direction in which the wrist
		// offset dPAz points for this A6.
		a.RotateAxisDeg(new Vector3(), targetMat.GetColumnVector(2), -A6);
		Vector3.Normalize(ref a);

		wristPA5 = targetMat.GetColumnVector(3);
		wristPA5 -= temp * (lx6+dPAx);
		wristPA5 += dPAz * a;

		// This equals 2·wristPA5 − wristMP2, the mirror image of wristMP2 through wristPA5.
		wristMP1 = wristMP2 - 2.0f * (wristMP2 - wristPA5);

		ep = new Vector3(wristMP1);

		// The unit direction from wristMP1 to wristMP2 is the wrist axis that
		// ComputeA4A5AngularWrist uses.
		wristA5 = wristMP2 - wristMP1;
		Vector3.Normalize(ref wristA5);
	}

	/// <summary>
	/// Scores a candidate solution by running it forward. The score adds the position distance, the
	/// angle in degrees between the z columns and the angle between the x columns as a Euclidean
	/// norm. It then adds the total change of joints 3 to 5 since lastJoints, which favours
	/// solutions close to the previous pose.
	/// </summary>
	private double GetPositionError(Matrix44 targetMat, double[] joints) {
		Matrix44 m = new Matrix44();
		ForwardKin(joints, ref m);

		double e1 = Vector3.Magnitude(targetMat.GetColumnVector(3) - m.GetColumnVector(3));

		double e2, e3;
		e2 = e3 = 0.0;

		e2 = Vector3.Cos(targetMat.GetColumnVector(2), m.GetColumnVector(2));
		// Clamping keeps Acos defined when rounding pushes the cosine slightly beyond ±1.
		e2 = Math.Acos(Math.Max(-1.0, Math.Min(1.0, e2)));
		e2 = e2 * 180.0 / Math.PI;

		e3 = Vector3.Cos(targetMat.GetColumnVector(0), m.GetColumnVector(0));
		e3 = Math.Acos(Math.Max(-1.0, Math.Min(1.0, e3)));
		e3 = e3 * 180.0 / Math.PI;

		double esum = Math.Sqrt(e1 * e1 + e2 * e2 + e3 * e3);

		double esumJoints = 0.0;
		for (int i = 3; i < 6; i++){
			esumJoints += Math.Abs(lastJoints[i] - joints[i]);
		}

		return esum + esumJoints;
	}

	/// <summary>
	/// Derives the two wrist joints that precede joint 6 from the shared wrist axes. The result is
	/// written to jtmp[3] and jtmp[4], and jtmp[5] keeps the trial A6. wristA4 and wristA5 must
	/// already belong to the current candidate.
	/// </summary>
	private void ComputeA4A5AngularWrist(Matrix44 targetMat, Matrix44 targetMid, ref double[] jtmp){
		Vector3 final = Vector3.Cross(wristA4, wristA5);
		Vector3.Normalize(ref final);

		Vector3 target = new Vector3(targetMid.GetColumnVector(0));
		Vector3.Normalize(ref target);

		// The angle between the normal of the two wrist axes and the x column of targetMid, minus
		// 90, gives the value stored as joint index 3.
		double a5 = Vector3.Cos(final, target);
		a5 = Math.Acos(a5);
		a5 *= 180.0 / Math.PI;
		a5 -= 90.0;

		Vector3 temp = new Vector3(targetMat.GetColumnVector(2));
		Vector3.Normalize(ref temp);
		// Acos returns a value between 0 and 180 degrees, and the negation below gives 0 to −180
		// before the branch flags are applied.
		double a6 = Vector3.Cos(Vector3.Cross(temp, wristA5), final);
		if (a6 > 1.0) {
			a6 = 1.0;
		}
		if (a6 < -1.0) {
			a6 = -1.0;
		}
		a6 = -Math.Acos(a6);
		a6 *= 180.0 / Math.PI;

		if(flagWristInverseA4) {
			a5 *= -1.0;
		}
		if(flagWristInverseA5) {
			a6 *= -1.0;
		}

		// The values named a5 and a6 go to indices 3 and 4 respectively.
		jtmp[3] = a5;
		jtmp[4] = a6;
	}

	/// <summary>
	/// Removes the tool from the target, then solves. The standard wrist is solved in closed form.
	/// The angular wrist is solved by a search over joint 6 and the four sign branches. Exceptions
	/// from the helpers leave this method uncaught.
	/// </summary>
	private void InverseKin(Matrix44 pos, ref double[] joints) {

		Matrix44 posInTool = new Matrix44();
		posInTool = tool.matInv * pos;

		double[] jtmp = new double[nrOfAxis];

		if (flagWristAngular == false) {
			// standard wrist
			ComputeA1toA3StandardWrist(posInTool, ref jtmp, true);

			Matrix44 mat13 = new Matrix44();
			// The forward chain of the just-solved joints 1 to 3 gives the frame that
			// ComputeA4toA6 removes.
			ForwardKinJ1toJ3(jtmp, ref mat13);
			ComputeA4toA6(posInTool, mat13, ref jtmp);
		}
		else {
			// angular wrist
			Matrix44 trafo1 = new Matrix44();
			Vector3 mp1 = new Vector3();
			Matrix44 mat13 = new Matrix44();
			double error;
			int j;

			// This is the starting value for the smallest error found. A candidate must beat the
			// current best by more than 0.001 to replace it, so among near-equal candidates the
			// earlier one stays.
			double minAbsError = 99999;
			double[] minJoint = new double[6];
			for (int i = 0; i < 6; i++) {
				jtmp[i] = 0.0;
				minJoint[i] = 0.0;
			}

			bool minInverseA4 = false;
			bool minInverseA5 = false;

			// There are 4 branches, 20 steps and 2 directions, which gives 160 candidate
			// evaluations. At step 0 both directions test the same joint-6 value.
			for (int k = 0; k < 4; k++){
				if (k == 0){
					flagWristInverseA4 = false;
					flagWristInverseA5 = false;
				}
				if (k == 1){
					flagWristInverseA4 = true;
					flagWristInverseA5 = false;
				}
				if (k == 2){
					flagWristInverseA4 = false;
					flagWristInverseA5 = true;
				}
				if (k == 3){
					flagWristInverseA4 = true;
					flagWristInverseA5 = true;
				}

				// search a post axis 6 as close as possible to last position
				for (j = 0; j < 20; ++j) {
					// The joint-6 trials go outward from the last value in steps of 0.1 degree, up
					// to ±1.9. The search never leaves that window.
					jtmp[5] = lastJoints[5] + ((double)j * 0.1);
					ComputeA4toA6AngularWristForA6(jtmp[5], posInTool, ref mp1);
					trafo1.SetColumnVector(3, mp1);
			
					ComputeA1toA3AngularWrist(trafo1, ref jtmp);			// mittlerweile A1-A3
					ForwardKinJ1toJ3(jtmp, ref mat13);
			
					ComputeA4A5AngularWrist(posInTool, mat13, ref jtmp);
			
					error = GetPositionError(posInTool, jtmp);		// werden sehr grosse Fehler erkannt, wenn Werkzeug falsch eingestellt ist
					// A NaN error fails this comparison, so unreachable candidates are never kept.
					if (Math.Abs(error) + 0.001 < minAbsError) {
						// min error found
						for (int l = 0; l < 6; ++l) {
							minJoint[l] = jtmp[l];
						}
						minAbsError = Math.Abs(error);
						minInverseA4 = flagWristInverseA4;
						minInverseA5 = flagWristInverseA5;
					}
					// This is the mirror trial below the last joint-6 value, evaluated the same
					// way.
					jtmp[5] = lastJoints[5] - ((double)j * 0.1);
					ComputeA4toA6AngularWristForA6(jtmp[5], posInTool, ref mp1);
					trafo1.SetColumnVector(3, mp1);
			
					ComputeA1toA3AngularWrist(trafo1, ref jtmp);
					ForwardKinJ1toJ3(jtmp, ref mat13);
			
					ComputeA4A5AngularWrist(posInTool, mat13, ref jtmp);
			
					error = GetPositionError(posInTool, jtmp);
					if (Math.Abs(error) + 0.001 < minAbsError) {
						// min error found
						for (int l = 0; l < 6; ++l) {
							minJoint[l] = jtmp[l];
						}
						minAbsError = Math.Abs(error);
						minInverseA4 = flagWristInverseA4;
						minInverseA5 = flagWristInverseA5;
					}
				}
			}

			// No candidate gave a finite error: every wrist point lay beyond the arm's reach.
			if (minAbsError >= 99999) {
				ComCentral.Instance.SetKinematicError("Out of reach!", (int)ErrorIdent.OutOfReach);
				throw new Exception("Kinematic error: out of reach");
			}
			for (int i = 0; i < 6; i++) {
				jtmp[i] = minJoint[i];
			}
			// After the search, the helpers run once more with the winning branch and joint-6
			// value. This refreshes the shared wrist fields and the joint values for that
			// solution.
			flagWristInverseA4 = minInverseA4;
			flagWristInverseA5 = minInverseA5;
			ComputeA4toA6AngularWristForA6(jtmp[5], posInTool, ref mp1);
			trafo1.SetColumnVector(3, mp1);
			ComputeA1toA3AngularWrist(trafo1, ref jtmp);
			ForwardKinJ1toJ3(jtmp, ref mat13);
			ComputeA4A5AngularWrist(posInTool, mat13, ref jtmp);
			error = GetPositionError(posInTool, jtmp);
		}

		// output
		for (int i = 0; i < nrOfAxis; i++) {
			// Only nrOfAxis values are copied, so the caller's entries beyond index 5 are left
			// unchanged.
			joints[i] = jtmp[i];
		}
	}

}
}
