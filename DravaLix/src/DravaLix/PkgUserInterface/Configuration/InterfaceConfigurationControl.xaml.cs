/*
 * Binds a configuration page to the shared Blackboard and CloudSingleton settings for the PLC
 * interface, the cloud (MQTT) connection and the camera tab. Each time the control becomes
 * visible, Init reloads every field from those stores, so edits that were not applied are
 * discarded. Apply writes the fields back, sends the PLC mapping to the active robot when its
 * protocol allows, and restarts or switches MQTT as needed. The two initialized flags link the
 * halves: Apply only writes a section whose Init ran to completion. Camera frames from the cloud
 * arrive through events and are decoded on the UI thread.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Reflection;
using DravaLix.PkgCloud;
using DataTypes;
using Hardware;
using Kinematic;
using log4net;
using Scene;
using Sensor;
using log4net.Config;



namespace DravaLix.PkgUserInterface.Configuration
{
  /// <summary>
  /// Control for interface configuration, e.g. for PLC
  /// </summary>
  public partial class InterfaceConfigurationControl : UserControl
  {
    /** Variable: log
   * Reference to the log system for use in all methods
   */
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Set only after InitPLC has filled every PLC box; while it is false, Apply leaves the
    /// Blackboard PLC settings untouched, so boxes that were never filled cannot overwrite them.
    /// </summary>
    private bool plcInitialized; //!< Flag if plc control has been initialized
    /// <summary>
    /// Plays the same role for the cloud section; it stays false outside expert mode, which keeps
    /// Apply from touching CloudSingleton.
    /// </summary>
    private bool cloudInitialized; //!< Flag if cloud control has been initialized

    private delegate void UpdateInvoker();

    public InterfaceConfigurationControl()
    {
      InitializeComponent();

      // Reloading on every show keeps the page in step with changes made elsewhere while it was
      // hidden.
      IsVisibleChanged += IsVisibleChangedHandler;
      CloudSingleton.Instance.ImageEnvironmentReceived += OnImageEnvironmentAvailable;
      CloudSingleton.Instance.ImageWorkareaReceived += OnImageWorkareaAvailable;
    }

    /**
     * Method: IsVisibleChangedHandler
     * Answers to visible changed events
     * 
     * @param sender The event sender
     * @param e event arguments
     */
    public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
    {
      // NewValue carries the new IsVisible value; only becoming visible triggers a reload, and
      // hiding does nothing.
      if ((bool)e.NewValue)
      {
        Init();
      }
    }

    /**
     * Method: Init
     * Answers to the buttons initialization event
     * 
     * @param sender The event sender
     * @param e The events arguments
     */
    public void Init(object sender, RoutedEventArgs e)
    {
      Init();
    }

    /**
     * Method: Init
     * Initializes connection configuration parameters
     */
    public void Init()
    {
      ((CameraConfigurationControl)TabCameras.Content).Init();
      InitPLC();
      InitCloud();
    }

    /**
     * Method: InitPLC
     * Initializes connection PLC parameters
     */
    private void InitPLC()
    {
      // Cleared first so that a failure partway through keeps Apply from writing a half-filled
      // form.
      plcInitialized = false;
      cbPlcIfActive.IsChecked = Blackboard.Instance.plcInterfaceNr.flagActive;
      cbPlcIfAutoConnect.IsChecked = Blackboard.Instance.plcInterfaceNr.flagAutoConnect;
      // Input numbers are stored 0-based and shown 1-based: a stored InEnable of 0 appears as "1",
      // matching the minus one in ParsePlcNumber.
      tbPlcIfInEnableNumber.Text = (Blackboard.Instance.plcInterfaceNr.InEnable + 1).ToString();
      tbPlcIfInRequestReferenceNumber.Text = (Blackboard.Instance.plcInterfaceNr.InRequestReference + 1).ToString();
      tbPlcIfInPlayNumber.Text = (Blackboard.Instance.plcInterfaceNr.InPlay + 1).ToString();
      tbPlcIfOutNoFaultNumber.Text = (Blackboard.Instance.plcInterfaceNr.OutNoError + 1).ToString();
      tbPlcIfOutProgramRunningNumber.Text = (Blackboard.Instance.plcInterfaceNr.OutProgrammRunning + 1).ToString();
      tbPlcIfOutRobotIsReferencedNumber.Text = (Blackboard.Instance.plcInterfaceNr.OutRobotIsReferenced + 1).ToString();
      plcInitialized = true;
    }

    private void InvokeUpdateExpertStuff()
    {
      InitCloud();
    }
    private void UpdateExpertStuff()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateExpertStuff), new object[] { });
      }
      else
      {
        InvokeUpdateExpertStuff();
      }

    }

    /**
     * Method: InitCloud
     * Initializes Cloud connection parameters
     */
    private void InitCloud()
    {
      cloudInitialized = false;
      // Outside expert mode the whole cloud tab is hidden and the cloud fields are not loaded.
      if (Blackboard.Instance.ExpertMode)
      {
        cbCloudActive.IsChecked = CloudSingleton.Instance.MqttEnabled;
        tbCloudClientId.Text = CloudSingleton.Instance.Client.ClientId;
        tbCloudUser.Text = CloudSingleton.Instance.Client.UserId;
        // The stored password is not read back: the box starts empty and a typed one replaces it.
        tbCloudPassword.Text = "";
        tbCloudRobotName.Text = CloudSingleton.Instance.Client.RobotName;
        tbCloudRobotOwner.Text = CloudSingleton.Instance.Client.RobotOwner;
        cbCloudCameraEnvironmentEnabled.IsChecked = CloudSingleton.Instance.CameraEnvironmentEnabled;
        // Camera IDs use the same 1-based display as the PLC numbers: a stored 0 is shown as "1",
        // and Apply subtracts one again.
        tbCloudCameraEnvironmentNum.Text = (CloudSingleton.Instance.CameraEnvironmentId + 1).ToString();
        cbCloudCameraWorkareaEnabled.IsChecked = CloudSingleton.Instance.CameraWorkareaEnabled;
        tbCloudCameraWorkareaNum.Text = (CloudSingleton.Instance.CameraWorkareaId + 1).ToString();
        // Old frames are cleared so the previews stay blank until new images arrive through the
        // events.
        ImageCamera1.Source = null;
        ImageCamera2.Source = null;
        cloudInitialized = true;
      }
      else
      {
        TabCloud.Visibility = Visibility.Collapsed;
      }
    }

    public void OnImageEnvironmentAvailable(MemoryStream stream)
    {
      // Invoke runs synchronously on the UI thread, so the event source waits until the image is
      // set, and an exception from the decoder is rethrown to it.
      ImageCamera1.Dispatcher.Invoke(() =>
      {
        // GetBuffer exposes the stream's backing array, which can be longer than the data. The
        // view starts at offset 2 and takes Length minus 2 bytes, so a 1002-byte stream hands 1000
        // bytes to the decoder. A stream shorter than two bytes makes the count negative, and the
        // constructor throws.
        using (var memstream = new MemoryStream(stream.GetBuffer(), 2, (int)stream.Length-2)) // (2 byte, wegen JPEG Header)
        {
          var bitmapImage = new BitmapImage();
          bitmapImage.BeginInit();
          bitmapImage.StreamSource = memstream;
          // OnLoad decodes the whole image during EndInit, so the using block can dispose the
          // stream right afterwards while the bitmap stays usable.
          bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
          bitmapImage.EndInit();
            
          ImageCamera1.Source = bitmapImage;
        }
      });
    }

    public void OnImageWorkareaAvailable(MemoryStream stream)
    {
      // Uses the same decoding as the environment handler, but the result goes to the second
      // preview image.
      ImageCamera1.Dispatcher.Invoke(() =>
      {
        using (var memstream = new MemoryStream(stream.GetBuffer(), 2, (int)stream.Length - 2)) // (2 byte, wegen JPEG Header)
        {
          var bitmapImage = new BitmapImage();
          bitmapImage.BeginInit();
          bitmapImage.StreamSource = memstream;
          bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
          bitmapImage.EndInit();

          ImageCamera2.Source = bitmapImage;
        }
      });
    }

    public void Apply()
    {
      RobotMaster trobot = null;
      HardwareProtocolCRIClient thcri = null;
      // The PLC mapping is sent to the robot only if the active robot number is valid, the robot
      // uses the CRI client protocol, and that protocol is version 16 or newer. Example: with
      // version 15 the update message is shown and thcri stays null, so the values are still
      // stored in the Blackboard but not sent.
      int nRobot = Blackboard.Instance.ActiveRobot;
      if (KinematicsManager.Instance.IsValidRobotNr(nRobot))
      {
        trobot = KinematicsManager.Instance.Robot(nRobot);
        if (trobot.HardwareInterface is HardwareProtocolCRIClient)
        {
          thcri = (HardwareProtocolCRIClient)trobot.HardwareInterface;
          if (thcri.ProtocolVersion < 16)
          {
            thcri = null;
            MessageBox.Show(App.LoadString("InterfaceConfigurationUpdateSWMessage"), App.LoadString("InterfaceConfigurationUpdateSWTitle"));
          }
        }
      }

      // Collects the result of every PLC number parse; it does not cover the cloud camera IDs,
      // which log their own errors.
      bool b=true;
      ((CameraConfigurationControl)TabCameras.Content).Apply();

      if (plcInitialized)
      {
        Blackboard.Instance.plcInterfaceNr.flagActive = cbPlcIfActive.IsChecked == true;
        Blackboard.Instance.plcInterfaceNr.flagAutoConnect = cbPlcIfAutoConnect.IsChecked == true;
        // Each number is shown 1-based and stored 0-based. A field is only updated when its own
        // parse succeeded. Example: text "4" is stored as 3.
        b &= ParsePlcNumber(tbPlcIfInEnableNumber.Text, ref Blackboard.Instance.plcInterfaceNr.InEnable);
        b &= ParsePlcNumber(tbPlcIfInRequestReferenceNumber.Text, ref Blackboard.Instance.plcInterfaceNr.InRequestReference);
        b &= ParsePlcNumber(tbPlcIfInPlayNumber.Text, ref Blackboard.Instance.plcInterfaceNr.InPlay);
        b &= ParsePlcNumber(tbPlcIfOutNoFaultNumber.Text, ref Blackboard.Instance.plcInterfaceNr.OutNoError);
        b &= ParsePlcNumber(tbPlcIfOutProgramRunningNumber.Text, ref Blackboard.Instance.plcInterfaceNr.OutProgrammRunning);
        b &= ParsePlcNumber(tbPlcIfOutRobotIsReferencedNumber.Text, ref Blackboard.Instance.plcInterfaceNr.OutRobotIsReferenced);

        // thcri is non-null here only in the supported case checked above; the stored 0-based
        // numbers are sent, not the text.
        if (thcri is HardwareProtocolCRIClient)
        {
          ((HardwareProtocolCRIClient)trobot.HardwareInterface).SetPLCInterface(Blackboard.Instance.plcInterfaceNr.InEnable, Blackboard.Instance.plcInterfaceNr.InRequestReference, Blackboard.Instance.plcInterfaceNr.InPlay, Blackboard.Instance.plcInterfaceNr.OutNoError, Blackboard.Instance.plcInterfaceNr.OutProgrammRunning, Blackboard.Instance.plcInterfaceNr.OutRobotIsReferenced);
          ((HardwareProtocolCRIClient)trobot.HardwareInterface).SetPLCEnabled(Blackboard.Instance.plcInterfaceNr.flagActive, Blackboard.Instance.plcInterfaceNr.flagAutoConnect);
        }
      }
      if (cloudInitialized)
      {
        // Despite its name, this holds the state the user wants now, read from the checkbox.
        bool oldEnabled = cbCloudActive.IsChecked == true;
        // Disable mqtt first to avoid conf error
        if (!oldEnabled)
        {
          CloudSingleton.Instance.MqttEnabled = oldEnabled;
        }
        // Both sides now hold the state the user wants when the box is unchecked, so only an
        // enable or a change of client ID, user or password (one was typed) marks the connection as changed.
        bool changed = (CloudSingleton.Instance.MqttEnabled != oldEnabled) ||
            (CloudSingleton.Instance.Client.ClientId != tbCloudClientId.Text) ||
            (CloudSingleton.Instance.Client.UserId != tbCloudUser.Text) ||
            (tbCloudPassword.Text.Length > 0);
        CloudSingleton.Instance.Client.ClientId = tbCloudClientId.Text;
        // The same user without a typed password keeps the stored credentials.
        if ((CloudSingleton.Instance.Client.UserId != tbCloudUser.Text) || (tbCloudPassword.Text.Length > 0))
          CloudSingleton.Instance.Client.SetCredentials(tbCloudUser.Text, tbCloudPassword.Text);
        // Robot name and owner publish themselves when set, and again on every connect.
        CloudSingleton.Instance.Client.RobotName = tbCloudRobotName.Text;
        CloudSingleton.Instance.Client.RobotOwner = tbCloudRobotOwner.Text;
        bool camEnvEnabled = cbCloudCameraEnvironmentEnabled.IsChecked == true;
        // Text that is not a number logs an error and keeps the previous ID, while the enabled
        // flag below is still applied. Example: "3" stores 2.
        if (Int32.TryParse(tbCloudCameraEnvironmentNum.Text, out int camEnvId))
        {
          CloudSingleton.Instance.CameraEnvironmentId = camEnvId - 1;
        }
        else
        {
          log.Error("Configuration: Could not parse camera environment ID");
        }
        CloudSingleton.Instance.CameraEnvironmentEnabled = camEnvEnabled;
        bool camWorkareaEnabled = cbCloudCameraWorkareaEnabled.IsChecked == true;
        if (Int32.TryParse(tbCloudCameraWorkareaNum.Text, out int camWorkareaId))
        {
          CloudSingleton.Instance.CameraWorkareaId = camWorkareaId - 1;
        }
        else
        {
          log.Error("Configuration: Could not parse camera workarea ID");
        }
        CloudSingleton.Instance.CameraWorkareaEnabled = camWorkareaEnabled;
        
        // Tracing the cases: if the box is checked while MQTT was off, changed is true but
        // MqttEnabled is still false, so the else branch switches MQTT on. If the box is checked,
        // MQTT is already on and the client ID, user or password changed, MQTT restarts. If the
        // box is checked and nothing changed, MQTT is simply set on again. If the box is
        // unchecked, neither branch runs, because MqttEnabled was set false above.
        if (changed && CloudSingleton.Instance.MqttEnabled)
        {
          CloudSingleton.Instance.RestartMqtt();
        }
        else if (oldEnabled)
        {
          CloudSingleton.Instance.MqttEnabled = oldEnabled;
        }
      }
      // Failures are only logged; the backstage still closes and the status message reports an
      // update either way.
      if (!b) log.Error("Configuration: Interface: Could not parse number value(s)");
      DravaLixControl.BackstageOpen(false);
      MainWindow.SetInformationStatus(App.LoadString("InterfaceConfigurationControl_DirectIFUpdated"));
    }

    private static bool ParsePlcNumber(string text, ref int field)
    {
      // On a failed parse the referenced field keeps its old value and false is returned, so one
      // bad box does not stop the others in Apply.
      if (!Int32.TryParse(text, out int value))
        return false;
      field = value - 1;
      return true;
    }

    public void Apply(object sender, RoutedEventArgs e)
    {
      Apply();
    }
    
    public void SaveFile(object sender, RoutedEventArgs e)
    {
      // Apply runs first so the saved project holds what the form shows, except fields whose
      // numbers failed to parse.
      Apply();
      ProjectManager.Instance.SaveProject();
    }

    private void ResetCamera1()
    {
      ImageCamera1.Dispatcher.BeginInvoke(new Action(() => ImageCamera1.Source = null));
    }

    private void ResetCamera2()
    {
      ImageCamera2.Dispatcher.BeginInvoke(new Action(() => ImageCamera2.Source = null));
    }
  }
}
