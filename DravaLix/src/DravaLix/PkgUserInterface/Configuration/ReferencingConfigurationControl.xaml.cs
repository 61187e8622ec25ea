/*
 * Loads the active robot's referencing program and its run-after-reference-all flag into the view
 * model in Init, and writes them back in Apply. Apply also sends both values to the remote
 * hardware interface when that interface reports a connection. Apply has an effect only after an
 * Init that found an active robot. A file dialog picks the program, and a hyperlink handler starts
 * a process for its address.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Kinematic;
using DataTypes;
using System.IO;
using Microsoft.Win32;
using DravaLix.PkgTextEdit.Validation;
using System.Windows.Navigation;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for ReferencingConfigurationControl.xaml
    /// </summary>
    public partial class ReferencingConfigurationControl : UserControl
    {
        /// <summary>
        /// Set only when Init found an active robot; Apply writes nothing while it is false.
        /// </summary>
        private bool m_initialized;

        public ReferencingConfigurationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the UI
        /// </summary>
        public void Init()
        {
            // Cleared first, so an Init without an active robot also blocks a later Apply.
            m_initialized = false;

            RobotMaster activeRobot = KinematicsManager.Instance.GetActiveRobot();
            if (activeRobot != null)
            {
                ReferencingConfigurationControl_ViewModel viewModel = DataContext as ReferencingConfigurationControl_ViewModel;
                viewModel.ReferencingProgramFile = activeRobot.ReferencingProgram;
                viewModel.ReferencingProgramAfterRefAll = activeRobot.IsReferencingProgramRunAfterRefAllConfig;
                m_initialized = true;
            }
        }

        /// <summary>
        /// Apply the settings from the UI to the robot configuration
        /// </summary>
        public void Apply()
        {
            if (m_initialized)
            {
                RobotMaster activeRobot = KinematicsManager.Instance.GetActiveRobot();
                if (activeRobot != null)
                {
                    ReferencingConfigurationControl_ViewModel viewModel = DataContext as ReferencingConfigurationControl_ViewModel;
                    activeRobot.ReferencingProgram = viewModel.ReferencingProgramFile;
                    activeRobot.IsReferencingProgramRunAfterRefAllConfig = viewModel.ReferencingProgramAfterRefAll;

                    // With no remote interface the null-conditional gives null, not true, so only
                    // a connected remote is updated; the robot's own settings are written either
                    // way.
                    if (activeRobot.HardwareInterfaceRemote?.GetConnectionStatus() == true)
                    {
                        activeRobot.HardwareInterfaceRemote.SetReferencingProgram(viewModel.ReferencingProgramFile, viewModel.ReferencingProgramAfterRefAll);
                    }
                }
            }
        }

        /// <summary>
        /// Select the referencing program
        /// </summary>
        private void bSelectRefProgram_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            string programsDirectory = Blackboard.Instance.DataDirectory;
            programsDirectory = Path.Combine(programsDirectory, "Programs");
            fileDialog.InitialDirectory = programsDirectory;
            // Restores the process's current directory after the dialog closes.
            fileDialog.RestoreDirectory = true;

            bool? res = fileDialog.ShowDialog();

            // ShowDialog gives false or null when the user cancels; only true changes the program.
            if (res != null)
            {
                // Example: with data directory C:\D, picking C:\D\Programs\sub\ref.prg stores
                // sub\ref.prg; a file outside that folder keeps its full path.
                if ((bool)res == true)
                {
                    (this.DataContext as ReferencingConfigurationControl_ViewModel).ReferencingProgramFile = fileDialog.FileName.Replace(Blackboard.Instance.DataDirectory + "\\Programs\\", "");
                }
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation as handled after the process is started.
            e.Handled = true;
        }
    }
}
