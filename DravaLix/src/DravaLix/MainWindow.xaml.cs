using Fluent;
using System.Windows;
using DravaLix.PkgUserInterface;

namespace DravaLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        // flag that indicates if the main window is finished with its initial loading
        private bool m_bFinishedLoading;

        /// <summary>
        /// Flag indicating if main window has finished its initial loading
        /// </summary>
        public bool FinishedLoading
        {
            get { return m_bFinishedLoading; }
            set { m_bFinishedLoading = value; }
        }

        /// <summary>
        /// Private MainWindow constructor which is accessed 
        /// through the public static property 'Instance'
        /// </summary>
        private MainWindow()
        {
            // Set before InitializeComponent so that code run during component creation can
            // already reach Instance and the static helpers.
            m_Instance = this;

            InitializeComponent();

            // The header is copied once here; later changes arrive through WindowHeaderUpdated.
            Title = CPROGctrl.WindowHeader;
            CPROGctrl.WindowHeaderUpdated += CPROGctrl_WindowHeaderUpdated;

        }

        /// <summary>
        /// Update the user interface culture based on the new culture
        /// </summary>
        public void UpdateCulture()
        {
            CPROGctrl.UpdateCulture();
        }

        /// <summary>
        /// Initialize the UI according to the newly loaded project
        /// </summary>
        public void InitializePoject()
        {
            CPROGctrl.InitializeProject();
        }

        /// <summary>
        /// Window closes, shut down the whole application
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // some components are not terminating properly (e.g. threads together with hardware interfaces)
            // so we force termination for now.
            Application.Current.Shutdown();
        }

		private void CPROGctrl_WindowHeaderUpdated()
		{
			Title = CPROGctrl.WindowHeader;
		}

		/// <summary>
		/// pointer interoperability
		/// used to allow the use of a singleton (instance of main window) within a static function
		/// </summary>

		static MainWindow m_Instance;

        /// <summary>
        /// Singleton class needed for the user interface and polling handler function
        /// </summary>
        public static MainWindow Instance
        {
            get
            {
                // Lazy creation without a lock, so the first access must come from the UI thread;
                // a window built on another thread would belong to that thread's dispatcher.
                if (m_Instance == null)
                {
                    m_Instance = new MainWindow();
                }

                return m_Instance;
            }
        }

        /// <summary>
        /// invokes the window for a inconsistent program load event
        /// </summary>
        static bool InvokeAbortInconsistentProgramLoad(string robot_name, string program_name, string robot_type, string program_type, string robot_gripper, string program_gripper, string filename)
        {
            RobotConsistencyErrorWindow errorwindow;

            errorwindow = new RobotConsistencyErrorWindow();
            errorwindow.Owner = Instance;
            errorwindow.Name_Program = program_name;
            errorwindow.Name_Robot = robot_name;
            errorwindow.Type_Program = program_type;
            errorwindow.Type_Robot = robot_type;
            errorwindow.Gripper_Program = program_gripper;
            errorwindow.Gripper_Robot = robot_gripper;
            errorwindow.Filename = filename;

            // ShowDialog returns false when the dialog is closed without accepting, which is taken
            // as the request to abort the load.
            if (errorwindow.ShowDialog() == false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function can be used to invoke an out of UI tread for user display purposes
        /// </summary>
        /// <param name="robot_name"></param>
        /// <param name="program_name"></param>
        /// <param name="robot_type"></param>
        /// <param name="program_type"></param>
        /// <param name="robot_gripper"></param>
        /// <param name="program_gripper"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool AbortInconsistentProgramLoad(string robot_name, string program_name, string robot_type, string program_type, string robot_gripper, string program_gripper, string filename)
        {
            bool result = true;
            // Uses m_Instance directly, so Instance must have been created before any call,
            // otherwise this throws.
            if (!m_Instance.Dispatcher.CheckAccess())
            {
                // Use the dispatcher to to invoke this function.
                m_Instance.Dispatcher.Invoke(() => {
                    result = InvokeAbortInconsistentProgramLoad(robot_name, program_name, robot_type, program_type, robot_gripper, program_gripper, filename);
                });
            }
            else
                // The dispatcher is not required. Just return the result.
                result = InvokeAbortInconsistentProgramLoad(robot_name, program_name, robot_type, program_type, robot_gripper, program_gripper, filename);

            return result;
        }

        /// <summary>
        /// delegate as a helper function interface for the display error message invoker
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        private delegate void ErrorMessageInvoker(string message, string caption);

        /// <summary>
        /// Perform the message box that is basically used to display an error message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        static void InvokeShowErrorMessage(string message, string caption)
        {
            // Pose listening is switched off while the modal box is open and back on afterwards;
            // an exception from Show would leave it off.
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = false;
            MessageBox.Show(m_Instance, message, caption, MessageBoxButton.OK,MessageBoxImage.Error);
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = true;
        }

        /// <summary>
        /// Display an error message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        public static void ShowErrorMessage(string message, string caption = "Error")
        {
            if (!m_Instance.Dispatcher.CheckAccess())
            {
                // Use the dispatcher to to invoke this function.
                m_Instance.Dispatcher.BeginInvoke(new ErrorMessageInvoker(InvokeShowErrorMessage), message, caption);
            }
            else
                // The dispatcher is not required. Just call the method.
                InvokeShowErrorMessage(message, caption);
        }



        /// <summary>
        /// Perform the message box that is basically used to display an info message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        static void InvokeShowInfoMessage(string message, string caption)
        {
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = false;
            MessageBox.Show(m_Instance, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = true;
        }

        /// <summary>
        /// Display an info message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        public static void ShowInfoMessage(string message, string caption = "Info")
        {
            if (!m_Instance.Dispatcher.CheckAccess())
            {
                // Use the dispatcher to to invoke this function.
                m_Instance.Dispatcher.BeginInvoke(new ErrorMessageInvoker(InvokeShowInfoMessage), message, caption);
            }
            else
                // The dispatcher is not required. Just call the method.
                InvokeShowInfoMessage(message, caption);
        }

        /// <summary>
        /// Perform the message box that is basically used to display a yes/no question message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        public static MessageBoxResult InvokeShowYesNoMessage(string message, string caption)
        {
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = false;
            MessageBoxResult result = MessageBox.Show(m_Instance, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            m_Instance.CPROGctrl.m_SceneControl.ListenToPoseChanges = true;
            return result;
        }

        /// <summary>
        /// Display a yes/no message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="caption"></param>
        public static MessageBoxResult ShowYesNoMessage(string message, string caption)
        {
            // None is only returned if the dispatched call throws before assigning the result.
            MessageBoxResult result = MessageBoxResult.None;
            if (!m_Instance.Dispatcher.CheckAccess())
                // Use the dispatcher to to invoke this function.
                m_Instance.Dispatcher.Invoke(() => { result = InvokeShowYesNoMessage(message, caption); });
            else
                result = InvokeShowYesNoMessage(message, caption);

            // The dispatcher is not required. Just call the method.

            return result;
        }

        /// <summary>
        /// event handler delegate for invoked actions
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// a success status message is displayed at the bottom bar and the user is informed visually and acoustically
        /// </summary>
        /// <param name="msg"></param>
        public static void SetSuccessStatus(string msg)
        {
            // No dispatcher switch here; thread handling is left to the control's
            // SetSuccessStatus.
            m_Instance.CPROGctrl.SetSuccessStatus(msg);
        }

        /// <summary>
        /// an error status message is displayed at the bottom bar and the user is informed visually 
        /// </summary>
        /// <param name="msg"></param>
        public static void SetErrorStatus(string msg)
        {
            m_Instance.CPROGctrl.SetErrorStatus(msg);
        }

        /// <summary>
        /// a warning status message is displayed at the bottom bar and the user is informed visually 
        /// </summary>
        /// <param name="msg"></param>
        public static void SetWarningStatus(string msg)
        {
            m_Instance.CPROGctrl.SetWarningStatus(msg);
        }

        /// <summary>
        /// an information status message is displayed at the bottom bar and the user is informed visually 
        /// </summary>
        /// <param name="msg"></param>
        public static void SetInformationStatus(string msg)
        {
            m_Instance.CPROGctrl.SetInformationStatus(msg);
        }
    }
}
