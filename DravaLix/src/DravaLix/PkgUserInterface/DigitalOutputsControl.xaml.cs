namespace DravaLix.PkgUserInterface
{
  using DataTypes;
  using Kinematic;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Windows;
  using System.Windows.Controls;
  /// <summary>
  /// Interaction logic for DigitalOutputsControl.xaml
  /// </summary>
  public partial class DigitalOutputsControl : UserControl
  {
    /// <summary>
    /// Lower bound of the inclusive channel range shown; channel numbers are zero-based, so channel
    /// 0 is labelled DOut1.
    /// </summary>
    private int m_FirstChannel;
    /// <summary>
    /// Gets or sets the first channel.
    /// </summary>
    /// <value>
    /// The first channel.
    /// </value>
    public int FirstChannel
    {
      set
      {
        // Changing either bound rebuilds the checkboxes, then reloads their states from the active
        // robot.
        if (m_FirstChannel != value)
        {
          m_FirstChannel = value;
          UpdateNames();
          UpdateSignals();
        }
      }
      get { return m_FirstChannel; }
    }
    /// <summary>
    /// Holds the checkboxes, needed in global event handlers.
    /// </summary>
    private List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    /// <summary>
    /// Holds the texts, needed in global channel name events.
    /// </summary>
    private List<TextBlock> MyCaptions = new List<TextBlock>();
    /// <summary>
    /// Recursion indication.
    /// </summary>
    private bool m_bRecursed;
    /// <summary>
    /// Default header, used until Caption is set; the load handler applies it.
    /// </summary>
    private string m_Caption = "External outputs";
    /// <summary>
    /// Gets or sets the caption.
    /// </summary>
    /// <value>The caption.</value>
    public string Caption
    {
      get { return m_Caption; }
      set
      {
        if (m_Caption != value)
        {
          m_Caption = value;
          GroupBox.Header = value;
        }
      }
    }
    /// <summary>
    /// Upper bound, inclusive: the defaults list up to ten outputs, channels 0 to 9.
    /// </summary>
    private int m_LastChannel = 9;
    /// <summary>
    /// Gets or sets the last channel.
    /// </summary>
    /// <value>The last channel.</value>
    public int LastChannel
    {
      get { return m_LastChannel; }
      set
      {
        if (m_LastChannel != value)
        {
          m_LastChannel = value;
          UpdateNames();
          UpdateSignals();
        }
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DigitalOutputsControl"/> class.
    /// </summary>
    public DigitalOutputsControl()
    {
      InitializeComponent();
      // These are handlers on singletons and are never removed, so the control stays referenced by
      // them.
      KinematicsManager.Instance.OutputChannelStatesChanged += OnOutputChannelStatesChanged;
      KinematicsManager.Instance.OutputChannelNamesChanged += OnOutputChannelNamesChanged;
      KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
      // The run state decides whether the checkboxes are enabled, which is only set when they are
      // rebuilt, hence the full rebuild.
      KinematicsManager.Instance.RunStateChanged += OnRunStateChanged;
      Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
      this.Loaded += OnLoaded;
    }
    private void OnRunStateChanged(int robotNr)
    {
      UpdateNames();
      UpdateSignals();
    }
    private void OnOutputChannelNamesChanged(int robotNr)
    {
      UpdateNames();
      UpdateSignals();
    }
    private void OnActiveRobotChanged()
    {
      UpdateNames();
      UpdateSignals();
    }

    private void OnRobotListChanged()
    {
      UpdateNames();
      UpdateSignals();
    }
    private void OnOutputChannelStatesChanged(int robotNr)
    {
      if (robotNr == Blackboard.Instance.ActiveRobot)
        UpdateSignals();
    }
    /// <summary>
    /// The flag stops the re-entry that UpdateSignals causes: it may set IsChecked, which would
    /// raise these handlers again and send a second SetDOut.
    /// </summary>
    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      if (!m_bRecursed)
      {
        m_bRecursed = true;
        int sigNr = (int)(sender as CheckBox).Tag;
        // With no valid active robot the click changes nothing on a robot, and the refresh that
        // follows leaves the checkbox as it is.
        if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
          KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetDOut(sigNr, false);
        // Reads the output state back, so the checkbox shows what the robot reports rather than
        // only what was clicked.
        UpdateSignals();
        m_bRecursed = false;
      }
    }
    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      if (!m_bRecursed)
      {
        m_bRecursed = true;
        int sigNr = (int)(sender as CheckBox).Tag;
        if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
          KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetDOut(sigNr, true);
        UpdateSignals();
        m_bRecursed = false;
      }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      GroupBox.Header = m_Caption;
      UpdateNames();
      UpdateSignals();
    }

    private void OnSignalNamesChanged()
    {
      UpdateNames();
      UpdateSignals();
    }
    private void OnSignalStatesChanged()
    {
      UpdateSignals();
    }
    /// <summary>
    /// Delegate to allow updates from the right thread.
    /// </summary>
    private delegate void UpdateInvoker();
    private void InvokeUpdateNames()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        MyCheckBoxes[i].Checked -= OnSignalChecked;
        MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;
      }
      MyPanel.Children.Clear();
      MyPanel.RowDefinitions.Clear();
      MyCheckBoxes.Clear();
      MyCaptions.Clear();
      // put each available signal into a checkbox with a label
      if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
      {
        // With no valid active robot the panel is hidden, and its lists stay empty.
        this.Visibility = Visibility.Collapsed;
        return;
      }
      for (int i = m_FirstChannel; i <= m_LastChannel; i++)
      {
        // Channels whose name is null are skipped, so gaps in the range take no row.
        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOutputPortName(i) != null)
        {
          CheckBox myCheckBox = new CheckBox();
          TextBlock myCaption = new TextBlock();
          string label;
          label = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOutputPortName(i);
          // Example: channel 2 named "Clamp" shows as "Clamp (DOut3)".
          label += " (DOut" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
          myCaption.Text = label;
          myCheckBox.Content = myCaption;
          myCheckBox.Margin = new Thickness(0);
          // This is the channel number this belongs to
          myCheckBox.Tag = i;
          myCheckBox.Checked += OnSignalChecked;
          myCheckBox.Unchecked += OnSignalUnchecked;
          myCheckBox.Margin = new Thickness(4, 8, 4, 8);
          // Outputs are locked while the robot is running; this is rechecked only when the names
          // are rebuilt, on a run state change.
          myCheckBox.IsEnabled = !KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsRunning();
          MyCaptions.Add(myCaption);
          MyCheckBoxes.Add(myCheckBox);
        }
      }
      if (MyCheckBoxes.Count == 0)
      {
        this.Visibility = Visibility.Collapsed;
        return;
      }
      else
      {
        this.Visibility = Visibility.Visible;
        if (MyCheckBoxes.Count > 3)
        {
          // use two columns for long lists
          int halfRows = (MyCheckBoxes.Count + 1) / 2;
          for (int i = 0; i < halfRows; i++)
          {
            // create new row definition
            RowDefinition myRowDef = new RowDefinition();
            myRowDef.Height = GridLength.Auto;
            // add it to panel
            MyPanel.RowDefinitions.Add(myRowDef);
          }
          // add visual separator line if required
          if (MyCheckBoxes.Count > 1)
          {
            MyPanel.Children.Add(Separator);
            Grid.SetColumn(Separator, 1);
            Grid.SetRow(Separator, 0);
            Grid.SetRowSpan(Separator, halfRows);
          }
          // use the left/right column layout
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            // Even indexes go to grid column 0, odd to column 2; column 1 holds the separator.
            int curRow = i / 2;
            int curCol = i % 2;
            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], curRow);
            Grid.SetColumn(MyCheckBoxes[i], curCol * 2);
          }
        }
        else
        {
          // use only one column really short lists
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            // create new row definition
            RowDefinition myRowDef = new RowDefinition();
            myRowDef.Height = GridLength.Auto;
            // add it to panel
            MyPanel.RowDefinitions.Add(myRowDef);
          }
          // all checkboxes in one column
          for (int i = 0; i < MyCheckBoxes.Count; i++)
          {
            int curRow = i;
            int curCol = 0;
            MyPanel.Children.Add(MyCheckBoxes[i]);
            Grid.SetRow(MyCheckBoxes[i], curRow);
            Grid.SetColumn(MyCheckBoxes[i], curCol * 2);
          }
        }
      }
    }
    /// <summary>
    /// Updates the displayed signal values.
    /// </summary>
    private void InvokeUpdateSignals()
    {
      // Without a valid robot, the current checkboxes keep their last states.
      if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
        return;
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        // get the signal number the existing checkbox holds
        int sigNr = (int)MyCheckBoxes[i].Tag;
        // display the signal value
        bool newValue = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetOutputPortState(sigNr);
        // Writing only on a difference avoids raising Checked or Unchecked when the state is
        // already the same.
        if (MyCheckBoxes[i].IsChecked != newValue) // set only when changed, because IsChecked will snap only then into place
          MyCheckBoxes[i].IsChecked = newValue;
      }
    }
    /// <summary>
    /// Marshals the UpdataData call to the right thread if required.
    /// </summary>
    private void UpdateSignals()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        // Calls from other threads are queued, so within a click handler the refresh may run after
        // the recursion flag is reset.
        this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateSignals));
      }
      else
      {
        InvokeUpdateSignals();
      }
    }
    /// <summary>
    /// Marshals the UpdateData call to the right thread if required.
    /// </summary>
    private void UpdateNames()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateNames));
      }
      else
      {
        InvokeUpdateNames();
      }
    }
  }
}
