/*
 * Edits the list of local cameras. Each time the control becomes visible it fills the type box and
 * rebuilds one entry control per CameraIFMO2D found in CameraManager's local list. The user can
 * add entries, which get generated unique names, or remove them, and none of this reaches
 * CameraManager until Apply. Apply writes every entry back and adds it, then removes managed
 * cameras that no longer have an entry. It then either pushes the configuration to the active
 * robot's CRI client or restarts the local cameras. The initialized flag makes UpdateList and
 * Apply do nothing until Init has run.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;


using DravaLix.PkgHardware.Camera;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CameraConfigurationControl.xaml
    /// </summary>
    public partial class CameraConfigurationControl : UserControl
    {
        /// <summary>
        /// Set only by Init; while false, UpdateList and Apply return without touching the panel or
        /// CameraManager.
        /// </summary>
        bool initialized = false;

        public CameraConfigurationControl() : base()
        {
            InitializeComponent();
            this.IsVisibleChanged += IsVisibleChangedHandler;
        }

        /// <summary>
        /// Calls Init on every change to visible (NewValue true), so reopening the control discards
        /// unapplied entries and rebuilds the panel from CameraManager.
        /// </summary>
        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // VisibleChanged triggers more often onload, but this is the only one giving the intended behavior
            if (((bool)e.NewValue) == true)
            {
                Init();
            }
        }

        public void Init()
        {
            List<String> names = new List<string>();
            names.Add(CameraIFMO2D.CameraTypeName);
            // Orders the type names alphabetically; with the single name added above this has no
            // effect.
            names.Sort();
            CbAddCameraType.ItemsSource = names;
            // Preselects the first type so that BAddCamera_Click has a type without the user
            // choosing one.
            CbAddCameraType.SelectedIndex = 0;

            initialized = true;
            UpdateList();
        }

        private void UpdateList()
        {
            if (initialized)
            {
                // Clearing first keeps repeated Init calls from stacking duplicate entries.
                CameraList.Children.Clear();
                foreach (CameraInterface camera in CameraManager.Instance.LocalEnumerator)
                {
                    if (camera != null)
                    {
                        // Only CameraIFMO2D cameras get an entry here; null entries and cameras of
                        // other types are skipped.
                        if (camera is CameraIFMO2D)
                        {
                            CameraIFMO2DListEntryControl listEntryControl = new CameraIFMO2DListEntryControl((CameraIFMO2D)camera);
                            CameraList.Children.Add(listEntryControl);
                            // The entry's remove button only takes it out of the panel;
                            // CameraManager is updated at Apply.
                            listEntryControl.ButtonRemoveCameraClicked += OnButtonRemoveCameraClicked;
                        }
                    }
                }
            }
        }

        public void Apply()
        {
            if (initialized)
            {
                // Obtain robot, if it exists
                Hardware.HardwareProtocolCRIClient hp = null;
                int rn = DataTypes.Blackboard.Instance.ActiveRobot;
                if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(rn))
                {
                    Kinematic.RobotMaster r = Kinematic.KinematicsManager.Instance.Robot(rn);
                    if (r.HardwareInterface is Hardware.HardwareProtocolCRIClient)
                    {
                        hp = (Hardware.HardwareProtocolCRIClient)r.HardwareInterface;
                        // Clearing hp makes the end of Apply take the local StartAll path instead
                        // of sending the configuration to the robot.
                        if (hp.ProtocolVersion < 16) // Need to update robot software, no camera support
                        {
                            hp = null;
                            MessageBox.Show(App.LoadString("InterfaceConfigurationUpdateSWMessage"), App.LoadString("InterfaceConfigurationUpdateSWTitle"));
                        }
                    }
                }

                // Cameras
                List<CameraInterface> toBeRemoved = new List<CameraInterface>(CameraManager.Instance.LocalEnumerator);

                // Casts every child, which holds because only CameraIFMO2DListEntryControl objects
                // are added to the panel. Each listed camera is struck from toBeRemoved, gets its
                // edits through o.Apply, then is added to the manager, so whatever stays in
                // toBeRemoved was removed by the user.
                foreach (CameraIFMO2DListEntryControl o in CameraList.Children)
                {
                    toBeRemoved.Remove(o.Camera);
                    o.Apply();
                    CameraManager.Instance.AddLocal(o.Camera);
                }

                foreach (CameraInterface camera in toBeRemoved)
                {
                    CameraManager.Instance.RemoveLocal(camera);
                }

                // Update robot CIM
                if (hp != null)
                {
                    // The robot's camera list is cleared, resent in full, then requested back, so
                    // the robot ends with exactly the manager's current set.
                    hp.SendClearCameras();
                    hp.SendCameraConfigurationAll();
                    hp.RequestCameras();
                }
                else
                {
                    // Cameras have changed -> restart local
                    CameraManager.Instance.StartAll();
                }
            }
        }

        /// <summary>
        /// Checks names against the entries in the panel, not CameraManager, using case-sensitive
        /// string equality.
        /// </summary>
        private bool CheckNameExists(String name)
        {
            foreach (object o in CameraList.Children)
            {
                if (((CameraIFMO2DListEntryControl)o).Camera.Name == name)
                    return true;
            }
            return false;
        }

        private void BAddCamera_Click(object sender, RoutedEventArgs e)
        {
            if (CbAddCameraType.SelectedItem == null)
                return;

            // Generate name, make sure it is unique
            String baseName = App.LoadString("CameraConfiguration_NewCameraNameBase");
            String name;
            int num = 0;
            // The first try has no suffix: with base name B it tests B, then B1, B2 and so on
            // until no entry has that name.
            do
            {
                name = baseName + (num > 0 ? num.ToString() : "");
                num++;
            } while (CheckNameExists(name));

            // Create control
            if (CbAddCameraType.SelectedItem.ToString() == CameraIFMO2D.CameraTypeName)
            {
                CameraIFMO2DListEntryControl control = new CameraIFMO2DListEntryControl(
                        new CameraIFMO2D(name));
                control.ButtonRemoveCameraClicked += OnButtonRemoveCameraClicked;
                CameraList.Children.Add(control);
            }
        }

        public void OnButtonRemoveCameraClicked(UserControl sender)
        {
            // Removes the entry from the panel only; the camera leaves CameraManager when Apply
            // runs.
            CameraList.Children.Remove(sender);
        }
    }
}
