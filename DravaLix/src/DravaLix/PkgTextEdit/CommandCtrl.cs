using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Xml;
using System.IO;

using Programs;
using DataTypes;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl : UserControl
	{
        public delegate Kinematic.RobotMaster RequestRobotMasterHandler();
        public delegate IRobotHardware RequestRobotHardwareHandler();

        private RequestRobotHardwareHandler RequestHardware;
        private RequestRobotMasterHandler RequestRobotMaster;

        /// <summary>
        /// is invoked when the caption of the command needs to be changed.
        /// </summary>
        public event ChangedHandler CaptionChanged;
        /// <summary>
        /// is invoked if the begin of a edit episode has been detected
        /// </summary>
        public event ChangedHandler BeginEdit;
        /// <summary>
        /// is invoked if the end of an edit episode is detected
        /// </summary>
        public event ChangedHandler EndEdit;

        /// <summary>
        /// Hardware and robot are fetched through these handlers on every access instead of being
        /// stored.
        /// </summary>
        protected CommandCtrl(RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler)
        {
            RequestHardware = requestRobotHardwareHandler;
            RequestRobotMaster = requestRobotMasterHandler;
        }

        protected IRobotHardware RobotHardware { get { return RequestHardware(); } }
        protected Kinematic.RobotMaster Robot { get { return RequestRobotMaster(); } }

        private bool MyIsUpdatingFlag;
        /// <summary>
        /// a flag indicating if the controls are currently being updated from the command
        /// </summary>
        protected bool IsUpdating
        {
            get
            {
                return MyIsUpdatingFlag;
            }

            // Setting the flag also raises CaptionChanged, which only fires once the flag is false
            // again, so the caption refreshes after each update pass.
            set
            {
                MyIsUpdatingFlag = value;
                SignalCaptionChanged();
            }
        }

        public virtual string Caption { get { return ""; } }

        /// <summary>
        /// Begin and end edit are suppressed while IsUpdating so that loading values from the
        /// command, for example during undo or redo, is not recorded as a new edit.
        /// </summary>
        protected void SignalBeginEdit() { if (!IsUpdating && !(BeginEdit == null)) BeginEdit(); }
        protected void SignalEndEdit() { if (!IsUpdating && !(EndEdit == null)) EndEdit(); }

        protected void SignalCaptionChanged() { if (!IsUpdating && !(CaptionChanged == null)) CaptionChanged(); }

        /// <summary>
        /// returns the commands that is controled by the ctrl class (if any)
        /// </summary>
        public virtual Command GenericCommand { get { return null; } }

        /// <summary>
        /// updates the logic of the underlying command
        /// </summary>
        protected virtual void UpdateLogic()
        {
        }

        ////////////////////////////////////////////
        ///
        /// the follwoing methods are used to allow the ctrl class 
        /// to react on command changes coming from the outside
        /// such as undo and redo
        /// 
        ////////////////////////////////////////////

        /// <summary>
        /// is called if the undo button was pressed and the previous modifaction shall be undone
        /// </summary>
        /// <param name="xml">the xml code that contains the settings to be used in the command settings to be changed to</param>
        public virtual void UndoEdit(string xml)
        {
            // Controls without a command ignore undo; the XML is read into the command and then
            // copied back to the controls.
            if (GenericCommand != null)
            {
                    using (StringReader sr = new StringReader(xml))
                    {
                        XmlTextReader reader = new XmlTextReader(sr);
                        // Skips the declaration and whitespace so ReadXML starts on the root
                        // element.
                        reader.MoveToContent();
                        GenericCommand.ReadXML(reader, true);
                        UpdateLogic();
                    }
            }
        }

        /// <summary>
        /// is called if the redo button was pressed to reapply the latest undone modification
        /// </summary>
        /// <param name="xml">the xml code that contains the settings to be used in the command settings to be changed to</param>
        public virtual void RedoEdit(string xml)
        {
            // Same as undo: the given XML state is applied to the command, then the controls are
            // refreshed from it.
            if (GenericCommand != null)
            {
                    using (StringReader sr = new StringReader(xml))
                    {
                        XmlTextReader reader = new XmlTextReader(sr);
                        reader.MoveToContent();
                        GenericCommand.ReadXML(reader, true);
                        UpdateLogic();
                    }
            }
        }

        /// <summary>
        /// informs about if the touch up command is supported by this command
        /// </summary>
        public virtual bool CanTouchUp { get { return false; } }
        /// <summary>
        /// teaches the current position the robot is in into this command
        /// </summary>
        public virtual void TouchUpCommand() { }
    }
}
