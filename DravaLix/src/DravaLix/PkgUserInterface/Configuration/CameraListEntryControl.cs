using System.Windows.Controls;
using DravaLix.PkgHardware.Camera;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Base of the entries in a camera list (CameraUSBListEntryControl,
    /// CameraSolBinPickListEntryControl): each entry edits one camera and offers a remove button.
    /// </summary>
    public abstract class CameraListEntryControl : UserControl
    {
        /// <summary>
        /// Raised by the entry's remove button; the list removes the entry and its camera.
        /// </summary>
        public ButtonEvent ButtonRemoveCameraClicked;

        /// <summary>
        /// Writes the values of the controls back to the camera.
        /// </summary>
        public abstract void Apply();

        /// <summary>
        /// The camera this entry edits.
        /// </summary>
        public abstract CameraInterface GetCamera();
    }
}
