using System;
using System.IO;
using System.Xml;

namespace DataTypes
{
    /// <summary>
    /// Error and status hub: kinematic and virtual-box errors with their status texts, the status
    /// LED, error windows, requests for a picture of the scene, and the start-up settings file
    /// BELBEFENFrontend.xml in Blackboard.RootDirectory.
    /// </summary>
    public class ComCentral
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly ComCentral m_Instance = new ComCentral();

        public static ComCentral Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Older spelling of Instance.
        /// </summary>
        public static ComCentral instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Error numbers for SetKinematicError; the numbers are those of Kinematic.KinematicState.
        /// </summary>
        public enum ErrorID
        {
            EMERGENCY_STOP_OUT_OF_REACH = (int)Kinematic.KinematicState.ErrOutOfReach
        }

        /// <summary>
        /// Kinds of error given to SetKinematicError without a number.
        /// </summary>
        public class CParam
        {
            public enum eParam
            {
                /// <summary>
                /// a kinematic error of no particular kind
                /// </summary>
                KIN_ERROR
            }
        }

        /// <summary>
        /// Holds the state of the last kinematic error (Normal when none); the Modbus server reads it.
        /// </summary>
        public class KinematicErrorHandler
        {
            public Kinematic.KinematicState KinematicErrorState { get; internal set; } = Kinematic.KinematicState.Normal;
        }

        public delegate void SceneBitmapRequestHandler(System.Drawing.Bitmap bmp);

        public event ChangedHandler KinematicStatusChanged;
        public event ChangedHandler VirtualBoxStatusChanged;
        /// <summary>
        /// The scene control draws the scene into the bitmap given.
        /// </summary>
        public event SceneBitmapRequestHandler SceneBitmapRequested;

        public readonly KinematicErrorHandler KinErrorHandler = new KinematicErrorHandler();

        private readonly object m_Lock = new object();
        private string m_KinematicStatus;
        private bool m_KinematicHasError;
        private string m_VirtualBoxStatus;
        private bool m_VirtualBoxHasError;
        private bool m_RailDIONotActiveShown, m_TemperatureShown, m_VoltageShown;

        private ComCentral()
        {
            m_KinematicStatus = OkText;
            m_VirtualBoxStatus = OkText;
        }

        private static string OkText
        {
            get
            {
                try
                {
                    return Kinematic.Error.KinematicErrorHelper.NormalUIString;
                }
                catch (Exception)
                {
                    return "OK";
                }
            }
        }

        public string KinematicStatus { get { return m_KinematicStatus; } }
        public bool KinematicHasError { get { return m_KinematicHasError; } }
        public string VirtualBoxStatus { get { return m_VirtualBoxStatus; } }
        public bool VirtualBoxHasError { get { return m_VirtualBoxHasError; } }

        /// <summary>
        /// State of the status LED.
        /// </summary>
        public LEDState StatusLED { get; set; } = LEDState.GreenBlinking;

        /// <summary>
        /// Reports a kinematic error: message becomes the status text and error (a
        /// Kinematic.KinematicState number) the error state. Numbers 30 to 35 are virtual-box limits
        /// and go to the virtual-box status; numbers that are no Kinematic.KinematicState count as ErrGeneral.
        /// </summary>
        public void SetKinematicError(string message, int error)
        {
            Kinematic.KinematicState state = Enum.IsDefined(typeof(Kinematic.KinematicState), error) ? (Kinematic.KinematicState)error : Kinematic.KinematicState.ErrGeneral;
            bool virtualBox = state >= Kinematic.KinematicState.ErrVirtualBoxXPos && state <= Kinematic.KinematicState.ErrVirtualBoxZNeg;
            bool changed;
            lock (m_Lock)
            {
                if (virtualBox)
                {
                    changed = !m_VirtualBoxHasError || m_VirtualBoxStatus != message;
                    m_VirtualBoxStatus = message;
                    m_VirtualBoxHasError = true;
                }
                else
                {
                    changed = !m_KinematicHasError || m_KinematicStatus != message;
                    m_KinematicStatus = message;
                    m_KinematicHasError = true;
                }
            }
            KinErrorHandler.KinematicErrorState = state;
            if (!changed)
                return;
            log.Warn("Kinematic error " + (int)state + ": " + message);
            if (virtualBox)
                VirtualBoxStatusChanged?.Invoke();
            else
                KinematicStatusChanged?.Invoke();
        }

        public void SetKinematicError(string message, CParam.eParam param)
        {
            SetKinematicError(message, (int)Kinematic.KinematicState.ErrGeneral);
        }

        /// <summary>
        /// Clears the kinematic and virtual-box errors and the shown hardware errors.
        /// </summary>
        public void ResetErrorMessages()
        {
            bool kinChanged, vbChanged;
            lock (m_Lock)
            {
                kinChanged = m_KinematicHasError;
                vbChanged = m_VirtualBoxHasError;
                m_KinematicStatus = OkText;
                m_KinematicHasError = false;
                m_VirtualBoxStatus = OkText;
                m_VirtualBoxHasError = false;
                m_RailDIONotActiveShown = false;
                m_TemperatureShown = false;
                m_VoltageShown = false;
            }
            KinErrorHandler.KinematicErrorState = Kinematic.KinematicState.Normal;
            if (kinChanged)
                KinematicStatusChanged?.Invoke();
            if (vbChanged)
                VirtualBoxStatusChanged?.Invoke();
        }

        /// <summary>
        /// Logs the error and shows it in a message box of the main window.
        /// </summary>
        public void ShowGenericErrorWindow(string title, string message)
        {
            log.Error(title + ": " + message);
            try
            {
                ShowErrorWindow(message, title);
            }
            catch (Exception ex)
            {
                // no main window (e.g. without WPF): the log holds the error
                log.Debug("Error window not shown: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the error in a message box of the main window; where the window can't be shown
        /// (e.g. without WPF) the error goes to the log instead.
        /// </summary>
        public static void ShowErrorMessage(string message, string title)
        {
            try
            {
                ShowErrorWindow(message, title);
            }
            catch (Exception ex)
            {
                log.Error(title + ": " + message);
                log.Debug("Error window not shown: " + ex.Message);
            }
        }

        /// <summary>
        /// The main window's error message. Kept apart so that its callers name no WPF type and run
        /// where WPF is missing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowErrorWindow(string message, string title)
        {
            DravaLix.MainWindow.ShowErrorMessage(message, title);
        }

        /// <summary>
        /// The digital I/O rail does not answer; shown once until ResetErrorMessages.
        /// </summary>
        public void SetErrorRailDIONotActive()
        {
            if (FirstTime(ref m_RailDIONotActiveShown))
                ShowGenericErrorWindow("Hardware Error", "The digital I/O rail module is not active.");
        }

        /// <summary>
        /// A module is too hot; shown once until ResetErrorMessages.
        /// </summary>
        public void SetErrorModuleTemperatureTooHigh(double temperature)
        {
            if (FirstTime(ref m_TemperatureShown))
                ShowGenericErrorWindow("Hardware Error", string.Format("Module temperature too high: {0:0.0} °C.", temperature));
        }

        /// <summary>
        /// The motor voltage is too low; shown once until ResetErrorMessages.
        /// </summary>
        public void SetErrorMotorVoltageTooLow()
        {
            if (FirstTime(ref m_VoltageShown))
                ShowGenericErrorWindow("Hardware Error", "Motor voltage too low.");
        }

        private bool FirstTime(ref bool shown)
        {
            lock (m_Lock)
            {
                if (shown)
                    return false;
                shown = true;
                return true;
            }
        }

        /// <summary>
        /// Asks the scene to draw itself into bmp; false when nothing draws the scene.
        /// </summary>
        public bool RequestSceneBitmap(System.Drawing.Bitmap bmp)
        {
            SceneBitmapRequestHandler handler = SceneBitmapRequested;
            if (handler == null)
                return false;
            handler(bmp);
            return true;
        }

        /// <summary>
        /// Writes the project opened at start-up (attribute Project of the StartUp element).
        /// </summary>
        public void UpdateProjectInStartupXMLFile(string projectFile)
        {
            UpdateStartupXMLFile("StartUp", "Project", projectFile);
        }

        /// <summary>
        /// Writes whether the start screen opens at start-up (attribute StartScreen of the StartUp
        /// element).
        /// </summary>
        public void UpdateStartScreenInStartupXMLFile(bool startScreen)
        {
            UpdateStartupXMLFile("StartUp", "StartScreen", startScreen ? "true" : "false");
        }

        /// <summary>
        /// Sets one attribute of the first element whose name starts with element (as
        /// DravaLixControl reads "StartUp") in BELBEFENFrontend.xml, keeping everything else. A
        /// missing file or element is created.
        /// </summary>
        internal void UpdateStartupXMLFile(string element, string attribute, string value)
        {
            string fileName = Path.Combine(Blackboard.Instance.RootDirectory, "BELBEFENFrontend.xml");
            lock (m_Lock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    if (File.Exists(fileName))
                    {
                        doc.Load(fileName);
                    }
                    if (doc.DocumentElement == null)
                    {
                        doc.RemoveAll();
                        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                        doc.AppendChild(doc.CreateElement("BELBEFENFrontend"));
                    }

                    XmlElement startUp = null;
                    foreach (XmlNode node in doc.DocumentElement.GetElementsByTagName("*"))
                    {
                        if (node.Name.StartsWith(element))
                        {
                            startUp = (XmlElement)node;
                            break;
                        }
                    }
                    if (startUp == null)
                    {
                        startUp = doc.CreateElement(element);
                        doc.DocumentElement.PrependChild(startUp);
                    }
                    startUp.SetAttribute(attribute, value);
                    doc.Save(fileName);
                    log.InfoFormat("{0}: {1} set to {2}", fileName, attribute, value);
                }
                catch (Exception ex)
                {
                    log.Error("Could not write " + fileName + ": " + ex.Message);
                }
            }
        }
    }
}
