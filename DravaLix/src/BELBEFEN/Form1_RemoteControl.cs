/*
 * Runs the main form's remote-controller buttons and clears jog values when the form loses focus.
 * Each handler first checks that activeRobot indexes a loaded robot. The handlers that manage the
 * remote computer pass through hwInterfaceBakRemote cast to HardwareProtocolCRIClient and its
 * rServices: they ping first and show an error window when there is no answer. Program, project
 * and override changes go through hwInterface instead. The binary upload handler calls the stop
 * handler first, so a running TinyCtrl thread is killed before the file is sent. The logic program
 * handlers manage what ipo2 holds, and stop both interpolators when ipo is running.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using DataTypes;
using DataTypes.Geometry;
using DotNetSpider.MathKernel;
using DotNetSpider.MathKernel.DataSeries;
using DotNetSpider.MathKernel.VectorAlgebra3D;
using Event;
using Graphics;
using GraphicsInterface;
using Scene;
using Graphics.GeometryObjects;
using Graphics.GraphicObjects;
using Graphics.Light;
using Graphics.GeometryObjects.CADObjects;
using log4net;
using log4net.Config;
using MotionControl.Sensors;
using Cad;
using Algo;
using UserInterface;
using UserInterface.Dialogs;
using UserInterface.Dialogs.ImageDetection;
using UserInterface.Dialogs.ModulesEditor;
using UserInterface.Dialogs.Ovr;
using UserInterface.Dialogs.StateMachine;
using UserInterface.Dialogs.UserDefWindow;
using Kinematic;
using Scene.Actions;
using StateMachine;
using StateMachine.RemoteControlProgramLoader;
using MenusLib;
using MotionControl;
using MotionControl.Commands;
using Hardware;
using Hardware.TCPClient;
using Hardware.Protocols;
using Algo.ImageProcessing;
using Principle.Program;
using StateMachine.SGM_Sequence_Editor;
using Graphics.Misc;
using Scene.Commands;
using Scene.Graph;
using Scene.Graph.SceneObjects;
using UserInterface.Dialogs.ImportExport;
using UserInterface.Dialogs.NewtonCut;
using UserInterface.Dialogs.StateMachine.Templates;
using Event.Variables;
using Algo.ImageProcessing.Detection;
using Algo.ImageProcessing.Modules;
using Algo.ImageProcessing.NDTests;
using MotionControl.Commands.Concrete;
using Belbefen.CommandClasses;
using Hardware.Bridges;
using Algo.Trilateration;
using Scene.Graph.ObjectFilter;
using Belbefen.Hardware;
using Plugin;
using Hardware.CycloneV;
using ZenriVan;
using Multimedia;

namespace BELBEFEN
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// One static logger for the Form1 type, shared by every handler of this partial class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Form1));

        /// <summary>
        /// Zeroes the first 9 joint jog values and the first 6 Cartesian jog values, so no jog
        /// demand set while the form had focus stays in place after it loses focus.
        /// </summary>
        private void Form1_Deactivate(object sender, EventArgs e)
        {
            int i;
            // Assumes jogJoint holds at least 9 entries and jogCart at least 6; a shorter array
            // would throw IndexOutOfRangeException.
            for (i = 0; i < 9; i++)
            {
                jogJoint[i] = 0;
            }
            for (i = 0; i < 6; i++)
            {
                jogCart[i] = 0;
            }
        }

        private void buttonStartConfigRemoteDownloadBinary_Click(object sender, EventArgs e)
        {
            // Guards the indexing below: with no robots, Count is 0 and activeRobot 0 gives 0 <=
            // 0, so the handler logs and returns.
            if (kinMngr.robots.Count <= activeRobot)
            {
                log.ErrorFormat("Cannot start remote control, no robot loaded!");
                return;
            }
            // Refuses only when both conditions hold: the robot is not a remote controller and its
            // direct hardware interface reports a live connection.
            if ((!kinMngr.robots[activeRobot].IsRemoteController()) && (kinMngr.robots[activeRobot].hwInterface.GetConnectionStatus()))
            {
                log.ErrorFormat("Cannot start remote control, robot is connected directly!");
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            // The robot's hardware link is dropped before any remote service call, even when the
            // ping that follows fails.
            kinMngr.robots[activeRobot].DisconnectFromHardware();
            // The cast throws InvalidCastException if hwInterfaceBakRemote is not a
            // HardwareProtocolCRIClient.
            if (((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.Ping(false))
            {
                //stop remote control if any:
                buttonStartConfigRemoteStopTC_Click(this, new EventArgs());
                // Runs after the stop handler, which repeats the guards, the disconnect and the
                // ping, and may already have killed the TinyCtrl thread.
                OpenFileDialog oFileDialog = new OpenFileDialog();
                oFileDialog.Filter = "All Files (*.*)|*.*";
                string initialDir = Blackboard.instance.stringDataDirectory;
                // Appends the Download subfolder with a Windows separator, so the data directory
                // is expected without a trailing separator.
                initialDir += @"\Download";
                oFileDialog.InitialDirectory = initialDir;
                oFileDialog.RestoreDirectory = true;
                if (oFileDialog.ShowDialog() == DialogResult.OK)
                {
                    string localfile = oFileDialog.FileName;
                    // The remote target folder is given as a bare relative name, not as an
                    // absolute path.
                    string tcDir = "TinyCtrl";
                    ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.UploadFileToRemoteServer(localfile, tcDir, false);
                    // Blocks the UI thread for 100 ms after the upload call returns; a cancelled
                    // dialog skips both the upload and the pause.
                    Thread.Sleep(100);
                }
            }
            else
            {
                string msg = "Could not find remote computer!";
                ComCentral.instance.ShowGenericErrorWindow("Ping Fail", msg);
            }
            // Both the ping success and ping failure branches end here, so the wait cursor is
            // reset in either case.
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Unlike the start and stop handlers, this one does not disconnect the robot from its
        /// hardware before using the remote services.
        /// </summary>
        private void buttonStartConfigRemoteViewLogfile_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                log.ErrorFormat("Cannot download remote logfile, no robot loaded!");
                return;
            }
            if ((!kinMngr.robots[activeRobot].IsRemoteController()) && (kinMngr.robots[activeRobot].hwInterface.GetConnectionStatus()))
            {
                log.ErrorFormat("Cannot download remote logfile, robot is connected directly!");
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            if (((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.Ping(false))
            {
                string initialDir = Blackboard.instance.stringDataDirectory;
                // initialDir becomes a full local file name rather than a folder, and the same
                // name is used every time.
                initialDir += @"\Download\remoteLog_01.log";
                // The remote copy is named once with an absolute path for GetNewestFile and
                // DeleteFile, and once as the bare temp.txt for the download call.
                string rmtFile = "/home/root/TinyCtrl/temp.txt";
                string rmtFileFromSvc = "temp.txt";
                // The .bak copy is also deleted, so both temp files are removed from the remote
                // TinyCtrl folder.
                string rmtFileBak = "/home/root/TinyCtrl/temp.txt.bak";
                //Find the newest log file
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.GetNewestFile("/home/root/TinyCtrl/logMessages*", rmtFile);
                //Download the log file to Belbefen
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.DownloadFileFromeRemoteServer(rmtFileFromSvc, initialDir, false, true);
                //Delete copies on the remote server
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.DeleteFile(rmtFile);
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.DeleteFile(rmtFileBak);
                //Open the file in Belbefen editor
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.OpenFileInEditor(initialDir, false);
            }
            else
            {
                string msg = "Could not find remote computer!";
                ComCentral.instance.ShowGenericErrorWindow("Ping Fail", msg);
            }
            Cursor.Current = Cursors.Default;
        }

        private void buttonRemoteHelp_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                log.ErrorFormat("Cannot ping remote control, no robot loaded!");
                return;
            }
            if ((!kinMngr.robots[activeRobot].IsRemoteController()) && (kinMngr.robots[activeRobot].hwInterface.GetConnectionStatus()))
            {
                log.ErrorFormat("Cannot ping remote control, robot is connected directly!");
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            // Calls Ping(true), where the other handlers call Ping(false), and keeps the result
            // for the check below.
            bool res = ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.Ping(true);
            Thread.Sleep(100);
            // The thread ID string returned by ListThreads is discarded here; only the call itself
            // matters to this button.
            if (res)
            {
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.ListThreads("TinyCtrl", false);
                Thread.Sleep(100);
            }
            Cursor.Current = Cursors.Default;
        }

        private void buttonStartConfigRemoteStopTC_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                log.ErrorFormat("Cannot stop the remote control, no robot loaded!");
                return;
            }
            if ((!kinMngr.robots[activeRobot].IsRemoteController()) && (kinMngr.robots[activeRobot].hwInterface.GetConnectionStatus()))
            {
                log.ErrorFormat("Cannot stop the remote control, robot is connected directly!");
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            // Disconnects the robot first, as the start and upload handlers do.
            kinMngr.robots[activeRobot].DisconnectFromHardware();
            if (((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.Ping(false))
            {
                //Get thread ID and kill it:
                string threadID = "-1";
                // ListThreads returns the thread ID as a string; the string "-1" set just above is
                // the not-found marker tested below.
                threadID = ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.ListThreads("TinyCtrl", false);
                Thread.Sleep(100);
                // When no TinyCtrl thread is found, the handler logs and returns without calling
                // killThread.
                if (threadID.Equals("-1"))
                {
                    log.Info("Cannot stop the remote control - thread not found!");
                    return;
                }
                //Kill the tinyCtrl thread
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.killThread(threadID, false);
                Thread.Sleep(100);
            }
            else
            {
                string msg = "Could not find remote computer!";
                ComCentral.instance.ShowGenericErrorWindow("Ping Fail", msg);
            }
            Cursor.Current = Cursors.Default;
        }

        private void buttonStartConfigRemoteStartTC_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                log.ErrorFormat("Cannot start remote control, no robot loaded!");
                return;
            }
            if ((!kinMngr.robots[activeRobot].IsRemoteController()) && (kinMngr.robots[activeRobot].hwInterface.GetConnectionStatus()))
            {
                log.ErrorFormat("Cannot start remote control, robot is connected directly!");
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            // The hardware link is dropped before StartRemoteControl is called, matching the stop
            // handler.
            kinMngr.robots[activeRobot].DisconnectFromHardware();
            if (((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.Ping(false))
            {
                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterfaceBakRemote).rServices.StartRemoteControl();
            }
            else
            {
                string msg = "Could not find remote computer!";
                ComCentral.instance.ShowGenericErrorWindow("Ping Fail", msg);
            }
            Cursor.Current = Cursors.Default;
        }

        private void buttonRemoteDownload_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                return;
            }

            // Compares the exact runtime type name, so a class derived from
            // HardwareProtocolCRIClient would take the error branch.
            string hwName = kinMngr.robots[activeRobot].hwInterface.GetType().ToString();
            if (hwName == "Hardware.HardwareProtocolCRIClient")
            {
                string name = "";
                // With zero programs loaded, the loop below does not run, name stays empty, and an
                // empty name is passed to LoadCurrentProgramIntoRemoteController.
                int programCount = kinMngr.robots[activeRobot].ipo.programs.Count;
                // The user is asked only when more than one program is loaded; answering No sets
                // the count to 1, so only programs[0] is uploaded.
                if (programCount > 1)
                {
                    string message = "There are " + programCount.ToString() + " programs loaded in DravaLix." + Environment.NewLine + "Upload them all?";
                    DialogResult mbResult = MessageBox.Show(TopLevelWindow, message, "Upload Several Files", MessageBoxButtons.YesNo);
                    if (mbResult == DialogResult.No)
                    {
                        programCount = 1;
                    }
                }

                log.InfoFormat("Uploading {0} program(s) to the remote control.", programCount);
                // Walks the list from last to first: with 3 programs it uploads indices 2, 1 and
                // 0. name therefore ends as programs[0]'s relative path, and that program is
                // loaded.
                for (int i = 0; i < programCount; i++)
                {
                    name = kinMngr.robots[activeRobot].ipo.programs[programCount - i - 1].fileName;
                    // For "C:\Data\Programs\Sub\a.xml", pos is 8, so Substring(17) skips
                    // "Programs" and its separator and gives "Sub\a.xml". A pos of 4 or less,
                    // including -1 for not found, keeps the full name.
                    int pos = name.IndexOf("Programs");
                    if (pos > 4)
                    {
                        name = name.Substring(pos + 9);
                    }
                    // "Sub\a.xml" becomes "Sub/a.xml" and then "Programs/Sub/a.xml". That string
                    // is used as both the source path and the target path of DownloadFile.
                    name = name.Replace('\\', '/');
                    string targetStr = name;
                    targetStr = "Programs/" + targetStr;
                    ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).DownloadFile(targetStr, targetStr);
                    // Waits 50 ms between uploads.
                    System.Threading.Thread.Sleep(50);
                }

                ((HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterface).LoadCurrentProgramIntoRemoteController(name);
            }
            else
            {
                log.ErrorFormat("Remote Download: Cannot download program, protocol not active", hwName);
            }
        }

        private void buttonRemoteLoadProgram_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                return;
            }

            string hwName = kinMngr.robots[activeRobot].hwInterface.GetType().ToString();
            if (hwName == "Hardware.HardwareProtocolCRIClient")
            {
                // The window receives the interface before Update and Show, and it opens modeless.
                RemoteProgSelectionWindow selectionWindow = new RemoteProgSelectionWindow();
                selectionWindow.itf = (HardwareProtocolCRIClient)kinMngr.robots[activeRobot].hwInterface;
                selectionWindow.Update();
                selectionWindow.Show();
            }
            else
            {
                log.ErrorFormat("Remote Load: Cannot load program, protocol not active", hwName);
            }
        }

        private void buttonRemoteOvrMinus_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                return;
            }

            // Only IsRemoteController is checked before hwInterface is cast; the cast throws if
            // the interface is not a HardwareProtocolCRIClient.
            if (kinMngr.robots[activeRobot].IsRemoteController())
            {
                float ovr = ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).overrideValue;
                // Lowers the override by 10 with a floor of 10. For example, 100 gives 90, and 15
                // gives 5, which is then raised to 10.
                ovr -= 10;
                if (ovr < 10)
                {
                    ovr = 10;
                }
                ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).SetOverride(ovr);
            }
            else
            {
                log.ErrorFormat("Remote Override: Cannot set override, protocol not active");
            }
        }

        private void buttonRemoteOvrPlus_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                return;
            }

            if (kinMngr.robots[activeRobot].IsRemoteController())
            {
                float ovr = ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).overrideValue;
                // Raises the override by 10 with a ceiling of 100. For example, 95 gives 105,
                // which is then capped at 100.
                ovr += 10;
                if (ovr > 100)
                {
                    ovr = 100;
                }
                ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).SetOverride(ovr);
            }
            else
            {
                log.ErrorFormat("Remote Override: Cannot set override, protocol not active");
            }
        }

        private void buttonStartConfigRemoteSetProject_Click(object sender, EventArgs e)
        {
            if (kinMngr.robots.Count <= activeRobot)
            {
                return;
            }

            if (kinMngr.robots[activeRobot].IsRemoteController())
            {
                //Make sure that a subfolder for the robot exists on the remote computer:
                string robType = kinMngr.robots[activeRobot].RobotType;
                ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).rServices.MakeDirectory("Robots/" + robType);
                Thread.Sleep(100);
                //Get filename of project loaded: (robot configuration is /robots/rob0/rob0.xml)
                string pFile = projMngr.filename;
                // Keeps only the text after the last backslash. For example, a path ending in
                // "\cell.prj" gives "cell.prj" and the source "Projects/cell.prj", so the project
                // is expected under the Projects folder.
                pFile = pFile.Split('\\').Last();
                string srcFile = "Projects/" + pFile;
                // Project on remote computer always: Projects/EmbeddedCtrl.prj
                string dstFile = "Projects/EmbeddedCtrl.prj";
                ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).DownloadFile(srcFile, dstFile);

                // Robot configuration:
                srcFile = "Robots/" + robType + "/" + robType + ".xml";
                ((HardwareProtocolCRIClient)(kinMngr.robots[activeRobot].hwInterface)).DownloadFile(srcFile, srcFile);
            }
            else
            {
                log.ErrorFormat("Remote Download: Cannot download project, protocol not active");
            }
        }

        private void buttonStartSetLogicProgram_Click(object sender, EventArgs e)
        {
            if (activeRobot >= kinMngr.robots.Count)
            {
                return;
            }

            // ipo2 is stopped only when ipo is running; if ipo is idle, neither interpolator is
            // stopped.
            if (kinMngr.robots[activeRobot].ipo.IsRunning())
            {
                kinMngr.robots[activeRobot].ipo.StopInterpolation();
                kinMngr.robots[activeRobot].ipo2.StopInterpolation();
            }

            // The error is reset before the dialog opens, so cancelling the dialog still leaves it
            // cleared.
            kinMngr.robots[activeRobot].ResetError();

            OpenFileDialog oFileDialog = new OpenFileDialog();
            oFileDialog.Filter = "DravaLix Program Files (*.xml)|*.xml|All Files (*.*)|*.*";
            string initialDir = Blackboard.instance.stringDataDirectory;
            initialDir += @"\Programs";
            oFileDialog.InitialDirectory = initialDir;
            oFileDialog.RestoreDirectory = true;

            if (oFileDialog.ShowDialog() == DialogResult.OK)
            {
                string filename = oFileDialog.FileName;
                // Existing logic programs are removed only after a file is chosen. A cancelled
                // dialog leaves ipo2's programs as they were.
                kinMngr.robots[activeRobot].ipo2.RemoveAllPrograms();
                log.DebugFormat("Load logic program for robot nr {0}", activeRobot);
                kinMngr.robots[activeRobot].LoadLogicProgram(filename);
            }
        }

        private void buttonStartRemoveLogicProgram_Click(object sender, EventArgs e)
        {
            if (activeRobot >= kinMngr.robots.Count)
            {
                return;
            }
            // Uses the same stop and reset sequence as the set handler before clearing every
            // program from ipo2.
            if (kinMngr.robots[activeRobot].ipo.IsRunning())
            {
                kinMngr.robots[activeRobot].ipo.StopInterpolation();
                kinMngr.robots[activeRobot].ipo2.StopInterpolation();
            }

            kinMngr.robots[activeRobot].ResetError();
            log.DebugFormat("Remove logic program for robot nr {0}", activeRobot);
            kinMngr.robots[activeRobot].ipo2.RemoveAllPrograms();
        }

        private void buttonSGMAblauf_Click(object sender, EventArgs e)
        {
            if (activeRobot >= kinMngr.robots.Count)
            {
                return;
            }
            // Minimizes the text edit window before the sequence window opens.
            minimizeTextEditWindow();
            SGM_Sequence wnd = new SGM_Sequence();
            // The sequence window is bound to the active robot's fsm before it is shown modeless.
            wnd.Init(kinMngr.robots[activeRobot].fsm);
            wnd.Show();
        }

        private void buttonSceneConfigureRobot_Click(object sender, EventArgs e)
        {
            // Opens without checking whether a robot is loaded, unlike the other handlers.
            ConfigureRobotDlg cfgRobot = new ConfigureRobotDlg();
            cfgRobot.Show();
        }

        private void buttonSceneConfigureObjects_Click(object sender, EventArgs e)
        {

        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Owned components are released only on an explicit dispose, not from a finalizer
            // call; the base form is disposed in both cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
