/*
 * Loads the PLC interface signal numbers from the shared Blackboard into this page's check boxes
 * and number fields, and writes the edited values back. Stored numbers are 0-based, with -1
 * marking an unused signal, while the page shows them 1-based beside a "use" check box. Apply does
 * nothing until Init has completed. It then builds a new settings object, stores it on the
 * Blackboard, and sends it to the active robot's CRI client when the protocol version is 16 or
 * higher. The nested program triggers control is initialized and applied along with the page.
 */
using DravaLix;
using DataTypes;
using Hardware;
using Kinematic;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface.Configuration
{
	/// <summary>
	/// Interaktionslogik für PLCConfigurationControl.xaml
	/// </summary>
	public partial class PLCConfigurationControl : UserControl
	{
		public PLCConfigurationControl()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Cleared at the start of Init and set only at its end, so Apply cannot write half-loaded
		/// page values back; if Init throws partway, the flag stays false.
		/// </summary>
		private bool plcInitialized = false;

		public void Init()
		{
			this.plcInitialized = false;
			//PlcConfigurationControl
			this.lPlcIfInDravaLixOnlyNote.Text = App.LoadString("InterfaceConfigurationPlcIfInDravaLixOnly", App.LoadString("SWNameShort"));

			// PLC-Interface
			PLCInterfaceNumbers plcIfNr = Blackboard.Instance.plcInterfaceNr;
			this.cbPlcIfActive.IsChecked = plcIfNr.flagActive;
			this.cbPlcIfAutoConnect.IsChecked = plcIfNr.flagAutoConnect;
			// Each shown number is the stored index plus one: stored 4 shows 5, and an unused
			// signal (-1) shows 0.
			this.tbPlcIfInEnableNumber.Value = plcIfNr.InEnable + 1;
			this.tbPlcIfInRequestReferenceNumber.Value = plcIfNr.InRequestReference + 1;
			this.tbPlcIfInPlayNumber.Value = plcIfNr.InPlay + 1;
			this.tbPlcIfInPauseNumber.Value = plcIfNr.InPause + 1;
			this.tbPlcIfInAltStartNumber.Value = plcIfNr.InAltStart + 1;
			this.tbPlcIfInAltStopNumber.Value = plcIfNr.InAltStop + 1;
			this.tbPlcIfInShutdownNumber.Value = plcIfNr.InShutdown + 1;
			this.tbPlcIfInStartMission.Value = plcIfNr.InStartPlatformMission + 1;
			this.tbPlcIfInAddJointNumber.Value = plcIfNr.InAddJointCommand + 1;
			this.tbPlcIfInAddLinearNumber.Value = plcIfNr.InAddLinearCommand + 1;
			this.tbPlcIfOutNoFaultNumber.Value = plcIfNr.OutNoError + 1;
			this.tbPlcIfOutFaultNumber.Value = plcIfNr.OutError + 1;
			this.tbPlcIfOutRobotIsReferencedNumber.Value = plcIfNr.OutRobotIsReferenced + 1;
			this.tbPlcIfOutProgramRunningNumber.Value = plcIfNr.OutProgramRunning + 1;
			this.tbPlcIfOutProgramNotRunningNumber.Value = plcIfNr.OutProgramNotRunning + 1;
			this.tbPlcIfOutMissionRunningNumber.Value = plcIfNr.OutPlatformMissionRunning + 1;

			// The use check box is derived only from the -1 marker, so an unused signal appears
			// unchecked with 0 in its field.
			this.cbUseInEnable.IsChecked = plcIfNr.InEnable != -1;
			this.cbUseInRequestReference.IsChecked = plcIfNr.InRequestReference != -1;
			this.cbUseInPlay.IsChecked = plcIfNr.InPlay != -1;
			this.cbUseInPause.IsChecked = plcIfNr.InPause != -1;
			this.cbUseInAltStart.IsChecked = plcIfNr.InAltStart != -1;
			this.cbUseInAltStop.IsChecked = plcIfNr.InAltStop != -1;
			this.cbUseInShutdown.IsChecked = plcIfNr.InShutdown != -1;
			this.cbUseInStartMission.IsChecked = plcIfNr.InStartPlatformMission != -1;
			this.cbUseInAddJoint.IsChecked = plcIfNr.InAddJointCommand != -1;
			this.cbUseInAddLinear.IsChecked = plcIfNr.InAddLinearCommand != -1;
			this.cbUseOutNoError.IsChecked = plcIfNr.OutNoError != -1;
			this.cbUseOutError.IsChecked = plcIfNr.OutError != -1;
			this.cbUseOutProgRunning.IsChecked = plcIfNr.OutProgramRunning != -1;
			this.cbUseOutProgNotRunning.IsChecked = plcIfNr.OutProgramNotRunning != -1;
			this.cbUseOutReferenced.IsChecked = plcIfNr.OutRobotIsReferenced != -1;
			this.cbUseOutMissionRunning.IsChecked = plcIfNr.OutPlatformMissionRunning != -1;

			// The nested trigger control loads its own settings here and writes them back in
			// Apply.
			this.programTriggersControl.Init();

			this.plcInitialized = true;
		}

		public void Apply()
		{
			if(this.plcInitialized == true) {
				// A fresh object is filled and assigned to the Blackboard in one step at the end,
				// instead of the stored object being edited field by field.
				PLCInterfaceNumbers plcIfNr = new PLCInterfaceNumbers();
				plcIfNr.flagActive = this.cbPlcIfActive.IsChecked ?? false;
				plcIfNr.flagAutoConnect = this.cbPlcIfAutoConnect.IsChecked ?? false;
				// This reverses the +1 from Init: a shown 5 becomes 4, and an empty field (null)
				// becomes -1, the same as unused.
				plcIfNr.InEnable = (this.tbPlcIfInEnableNumber.Value ?? 0) - 1;
				plcIfNr.InRequestReference = (this.tbPlcIfInRequestReferenceNumber.Value ?? 0) - 1;
				plcIfNr.InPlay = (this.tbPlcIfInPlayNumber.Value ?? 0) - 1;
				plcIfNr.InPause = (this.tbPlcIfInPauseNumber.Value ?? 0) - 1;
				plcIfNr.InAltStart = (this.tbPlcIfInAltStartNumber.Value ?? 0) - 1;
				plcIfNr.InAltStop = (this.tbPlcIfInAltStopNumber.Value ?? 0) - 1;
				plcIfNr.InShutdown = (this.tbPlcIfInShutdownNumber.Value ?? 0) - 1;
				plcIfNr.InStartPlatformMission = (this.tbPlcIfInStartMission.Value ?? 0) - 1;
				plcIfNr.InAddJointCommand = (this.tbPlcIfInAddJointNumber.Value ?? 0) - 1;
				plcIfNr.InAddLinearCommand = (this.tbPlcIfInAddLinearNumber.Value ?? 0) - 1;
				plcIfNr.OutNoError = (this.tbPlcIfOutNoFaultNumber.Value ?? 0) - 1;
				plcIfNr.OutError = (this.tbPlcIfOutFaultNumber.Value ?? 0) - 1;
				plcIfNr.OutProgramRunning = (this.tbPlcIfOutProgramRunningNumber.Value ?? 0) - 1;
				plcIfNr.OutProgramNotRunning = (this.tbPlcIfOutProgramNotRunningNumber.Value ?? 0) - 1;
				plcIfNr.OutRobotIsReferenced = (this.tbPlcIfOutRobotIsReferencedNumber.Value ?? 0) - 1;
				plcIfNr.OutPlatformMissionRunning = (this.tbPlcIfOutMissionRunningNumber.Value ?? 0) - 1;

				// An unchecked or indeterminate use box discards whatever number is in the field
				// and marks the signal unused; these overrides must run after the number
				// conversions above.
				if (this.cbUseInEnable.IsChecked != true) {
					plcIfNr.InEnable = -1;
				}

				if (this.cbUseInRequestReference.IsChecked != true) {
					plcIfNr.InRequestReference = -1;
				}

				if (this.cbUseInPlay.IsChecked != true) {
					plcIfNr.InPlay = -1;
				}

				if (this.cbUseInPause.IsChecked != true) {
					plcIfNr.InPause = -1;
				}

				if (this.cbUseInAltStart.IsChecked != true) {
					plcIfNr.InAltStart = -1;
				}

				if (this.cbUseInAltStop.IsChecked != true) {
					plcIfNr.InAltStop = -1;
				}

				if (this.cbUseInShutdown.IsChecked != true) {
					plcIfNr.InShutdown = -1;
				}

				if (this.cbUseInStartMission.IsChecked != true) {
					plcIfNr.InStartPlatformMission = -1;
				}

				if (this.cbUseInAddJoint.IsChecked != true) {
					plcIfNr.InAddJointCommand = -1;
				}

				if (this.cbUseInAddLinear.IsChecked != true) {
					plcIfNr.InAddLinearCommand = -1;
				}

				if (this.cbUseOutNoError.IsChecked != true) {
					plcIfNr.OutNoError = -1;
				}

				if (this.cbUseOutError.IsChecked != true) {
					plcIfNr.OutError = -1;
				}

				if (this.cbUseOutProgRunning.IsChecked != true) {
					plcIfNr.OutProgramRunning = -1;
				}

				if (this.cbUseOutProgNotRunning.IsChecked != true) {
					plcIfNr.OutProgramNotRunning = -1;
				}

				if (this.cbUseOutReferenced.IsChecked != true) {
					plcIfNr.OutRobotIsReferenced = -1;
				}

				if (this.cbUseOutMissionRunning.IsChecked != true) {
					plcIfNr.OutPlatformMissionRunning = -1;
				}

				// The older OutProgrammRunning (sent to a remote controller) names the same output
				// (a 0 left there would drive output 1), and the reference order, not set on this
				// page, is kept.
				plcIfNr.OutProgrammRunning = plcIfNr.OutProgramRunning;
				plcIfNr.RefSequence = Blackboard.Instance.plcInterfaceNr.RefSequence;
				// From here on, the Blackboard holds the new settings even if the robot below
				// rejects them or is absent.
				Blackboard.Instance.plcInterfaceNr = plcIfNr;


				// With no active robot, or with a hardware interface that is not a CRI client, the
				// settings are only stored and not sent.
				RobotMaster robothandle = KinematicsManager.Instance.GetActiveRobot();
				if (robothandle != null) {
					if (robothandle.HardwareInterface is HardwareProtocolCRIClient hwProtocol) {
						// Clients below protocol version 16 get nothing; the user is told to
						// update, and the stored settings stay as they are.
						if (hwProtocol.ProtocolVersion < 16) {
							hwProtocol = null;
							System.Windows.MessageBox.Show(App.LoadString("InterfaceConfigurationUpdateSWMessage"), App.LoadString("InterfaceConfigurationUpdateSWTitle"));
						}

						if (hwProtocol != null) {
							hwProtocol.SetPLCInterface(plcIfNr);
							// The flags are read back from the Blackboard, which at this point
							// holds the plcIfNr just assigned.
							hwProtocol.SetPLCEnabled(Blackboard.Instance.plcInterfaceNr.flagActive,
								Blackboard.Instance.plcInterfaceNr.flagAutoConnect);
						}
					}
				}

				// The trigger settings are applied whether or not a robot was found or accepted
				// the PLC settings.
				this.programTriggersControl.Apply();

				// The null-conditional call skips the overlay refresh when no robot is active; it
				// runs after the new numbers are stored.
				robothandle?.UpdateIOPortNameOverlays();
			}

		}
	}
}
