/*
 * Validates a camera name against the camera registry, requiring either that the named camera
 * exists or that the name is still free, depending on CheckCameraExists. Lookups go to the remote
 * or the local camera list. The choice comes from flags and, optionally, from the active robot's
 * remote connection state. The overload that receives the binding also accepts the camera held by
 * a ValidationRule_CameraNameUnique_ViewModel data item, so an edited camera can keep its own
 * name.
 */
using DravaLix.PkgHardware.Camera;
using Kinematic;
using log4net;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace DravaLix.PkgTextEdit.Validation
{
    public class ValidationRule_CameraNameUnique_ViewModel
    {
        /// <summary>
        /// The camera whose own name does not count as a clash. It is compared by reference with
        /// the lookup result.
        /// </summary>
        public CameraInterface IgnoredCamera;
    }

    public class ValidationRule_CameraNameUnique : ValidationRule
    {
        public bool CheckCameraExists { get; set; }
        public bool RemoteCameras { get; set; }
        public bool RemoteCamerasAutomatic { get; set; }

        private CameraInterface GetCamera(string name)
        {
            bool remote = RemoteCameras;
            // In automatic mode the active robot's remote connection status overrides
            // RemoteCameras. With no active robot, the flag's value stands.
            if (RemoteCamerasAutomatic)
            {
                RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
                if (robot != null)
                {
                    remote = robot.HardwareInterfaceRemote.GetConnectionStatus();
                }
            }

            if (remote)
            {
                return CameraManager.Instance.GetRemote(name);
            }
            else
            {
                return CameraManager.Instance.GetLocal(name);
            }
        }
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A null value passes without any lookup.
            if (value != null)
            {
                string s = value.ToString();
                bool exists = GetCamera(s) != null;
                if (CheckCameraExists && !exists)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_CameraDoesNotExist"));
                }
                if (!CheckCameraExists && exists)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_CameraNameNotUnique"));
                }
            }
            return new ValidationResult(true, "");
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            if (value != null)
            {
                string newValue = value.ToString();
                var camera = GetCamera(newValue);
                var allowed = false;
                // Only a data item of the view model type can exempt a name. Any other data item
                // leaves allowed false.
                if (((BindingExpression)owner).DataItem is ValidationRule_CameraNameUnique_ViewModel)
                {
                    ValidationRule_CameraNameUnique_ViewModel c = (ValidationRule_CameraNameUnique_ViewModel)((BindingExpression)owner).DataItem;
                    // Because the comparison is by reference, a null IgnoredCamera also matches a
                    // failed lookup, and both checks are then skipped.
                    allowed = camera == c.IgnoredCamera;
                }

                if (!allowed)
                {
                    bool exists = camera != null;
                    if (CheckCameraExists && !exists)
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_CameraDoesNotExist"));
                    }
                    if (!CheckCameraExists && exists)
                    {
                        return new ValidationResult(false, App.LoadString("ValidationRule_CameraNameNotUnique"));
                    }
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
