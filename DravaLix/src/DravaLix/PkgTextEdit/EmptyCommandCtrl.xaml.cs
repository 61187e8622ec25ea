/*
 * Command view with an empty caption that wraps one Programs.Command. It hands the robot hardware
 * and robot master handlers to CommandCtrl, then reports its caption once after building its XAML
 * content.
 */
namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Command view as shown in Program-Edit-Control
    /// </summary>
    public partial class EmptyCommandCtrl : CommandCtrl
    {
        #region Data Members

        private Programs.Command MyCommand;
        #endregion Data Members

        #region Properties

        public override Programs.Command GenericCommand
        {
            get { return MyCommand; }
        }
        public override string Caption
        {
            get
            {
                return "";
            }
        }
        #endregion Properties

        #region Constructors

        public EmptyCommandCtrl(Programs.Command command, RequestRobotHardwareHandler requestKinematicHandler, RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestKinematicHandler, requestRobotMasterHandler)
        {
            // The command is stored before InitializeComponent and SignalCaptionChanged run, so
            // GenericCommand already returns it if either of them reads it.
            MyCommand = command;
            InitializeComponent();
            SignalCaptionChanged();
        }

        #endregion Constructors
    }
}
