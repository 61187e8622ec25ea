namespace DravaLix.PkgUserInterface
{
  using DataTypes;
  using Kinematic;
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;

  /// <summary>
  /// Interaction logic for DigitalInputsControl.xaml
  /// </summary>
  public partial class DigitalInputsControl : UserControl
  {
    /// <summary>
    /// Lower bound of the inclusive channel range shown; channel numbers are zero-based, so channel
    /// 0 is labelled DIn1.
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
      get { return m_FirstChannel; }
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
    }
    /// <summary>
    /// Holds the checkboxes, needed in global event handlers.
    /// </summary>
    private List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    /// <summary>
    /// Holds the texts, needed in global channel name events.
    /// </summary>
    private List<TextBlock> MyCaptions = new List<TextBlock>();
    private string m_Caption = "External outputs:";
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
    /// Upper bound, inclusive: with the default first channel 0 and last channel 9, up to ten
    /// inputs are listed, fewer if some have no name.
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
    /// Initializes a new instance of the <see cref="DigitalInputsControl"/> class.
    /// </summary>
    public DigitalInputsControl()
    {
      InitializeComponent();

      // These are handlers on singletons and are never removed here, so the singletons keep this
      // control alive after it leaves the visual tree.
      KinematicsManager.Instance.InputChannelStatesChanged += OnInputChannelStatesChanged;
      KinematicsManager.Instance.InputChannelNamesChanged += OnInputChannelNamesChanged;
      KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
      KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
      Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
      this.Loaded += OnLoaded;
    }
    /// <summary>
    /// Reconnecting changes whether the checkboxes are enabled, which is only set when they are
    /// rebuilt, so names are rebuilt and not just states.
    /// </summary>
    private void OnConnectionChanged(int robotNr)
    {
      UpdateNames();
      UpdateSignals();
    }
    private void OnInputChannelNamesChanged(int robotNr)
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
    private void OnInputChannelStatesChanged(int robotNr)
    {
      // State changes of other robots are ignored; only the active robot's inputs are shown.
      if (robotNr == Blackboard.Instance.ActiveRobot)
        UpdateSignals();
    }
    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      // Tag holds the zero-based channel number set when the checkbox was built.
      int sigNr = (int)(sender as CheckBox).Tag;
      // The first argument is the active robot number doubled, not the robot number itself, so
      // robot 3 is passed as 6.
      Blackboard.Instance.SetDIn(Blackboard.Instance.ActiveRobot * 2, sigNr, false);
    }
    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      int sigNr = (int)(sender as CheckBox).Tag;
      Blackboard.Instance.SetDIn(Blackboard.Instance.ActiveRobot * 2, sigNr, true);
    }

    /// <summary>
    /// Header and contents are set on load as well, because changes made before loading may not
    /// have been shown.
    /// </summary>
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
    /// <summary>
    /// Rebuilds every checkbox from scratch; must run on the UI thread, which UpdateNames ensures.
    /// </summary>
    private void InvokeUpdateNames()
    {
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        // Handlers are detached before the old boxes are dropped, so these boxes can no longer
        // write signals.
        MyCheckBoxes[i].Checked -= OnSignalChecked;
        MyCheckBoxes[i].Unchecked -= OnSignalUnchecked;
      }
      // Clearing the children also removes the separator from the XAML; it is added back below
      // only for the two-column layout.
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
      // Checkboxes are disabled while the robot is connected, so the user can only switch inputs
      // on an unconnected robot.
      bool isConnected = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected;
      for (int i = m_FirstChannel; i <= m_LastChannel; i++)
      {
        // Channels whose name is null are skipped, so gaps in the range take no row.
        if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetInputPortName(i) != null)
        {
          CheckBox myCheckBox = new CheckBox();
          TextBlock myCaption = new TextBlock();
          string label;
          label = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetInputPortName(i);
          // Example: channel 0 named "Start" shows as "Start (DIn1)". The invariant culture keeps
          // the digits fixed.
          label += " (DIn" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
          myCaption.Text = label;
          myCheckBox.Content = myCaption;
          myCheckBox.Margin = new Thickness(0);
          // This is the channel number this belongs to
          myCheckBox.Tag = i;
          myCheckBox.Checked += OnSignalChecked;
          myCheckBox.Unchecked += OnSignalUnchecked;
          // This margin replaces the zero margin set above.
          myCheckBox.Margin = new Thickness(4, 8, 4, 8);
          myCheckBox.IsEnabled = !isConnected;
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
            // Fills row by row: even indexes go to grid column 0, odd to column 2, around the
            // separator in column 1.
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
            // Up to three boxes stack in column 0 with no separator.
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
        MyCheckBoxes[i].IsChecked = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetInputPortState(sigNr);
      }
    }

    /// <summary>
    /// Marshals the UpdateData call to the right thread if required.
    /// </summary>
    private void UpdateSignals()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        // Calls from other threads are queued and run later, so the display is updated after this
        // method returns.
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
