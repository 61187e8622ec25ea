namespace DravaLix.PkgUserInterface
{
  using DataTypes;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Windows;
  using System.Windows.Controls;
  /// <summary>
  /// Interaction logic for GlobalSignalsControl.xaml
  /// </summary>
  public partial class GlobalSignalsControl : UserControl
  {
    /// <summary>
    /// Holds the checkboxes, needed in global event handlers.
    /// </summary>
    private List<CheckBox> MyCheckBoxes = new List<CheckBox>();
    /// <summary>
    /// Holds the texts, needed in global channel name events.
    /// </summary>
    private List<TextBlock> MyCaptions = new List<TextBlock>();

    /// <summary>
    /// Initializes a new instance of the <see cref="GlobalSignalsControl"/> class.
    /// </summary>
    public GlobalSignalsControl()
    {
      InitializeComponent();

      // Global signals do not depend on the active robot or its state, so their checkboxes are
      // never disabled.
      GlobalSignalsSingleton.Instance.SignalStatesChanged += OnSignalStatesChanged;
      GlobalSignalsSingleton.Instance.SignalNamesChanged += OnSignalNamesChanged;
      this.Loaded += OnLoaded;
    }

    private void OnSignalUnchecked(object sender, RoutedEventArgs e)
    {
      // Tag holds the zero-based signal number set when the checkbox was built.
      int sigNr = (int)(sender as CheckBox).Tag;
      GlobalSignalsSingleton.Instance.SetSignalState(sigNr, false);
    }
    private void OnSignalChecked(object sender, RoutedEventArgs e)
    {
      int sigNr = (int)(sender as CheckBox).Tag;
      GlobalSignalsSingleton.Instance.SetSignalState(sigNr, true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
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
    /// Rebuilds every checkbox; must run on the UI thread, which UpdateNames ensures.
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
      // Clearing the children also removes the separator; it is added back only for more than
      // three boxes.
      MyPanel.Children.Clear();
      MyPanel.RowDefinitions.Clear();
      MyCheckBoxes.Clear();
      MyCaptions.Clear();
      // put each available signal into a checkbox with a label
      for (int i = 0; i < GlobalSignalsSingleton.ChannelCount; i++)
      {
        // Signals whose name is null get no checkbox and take no row.
        if (GlobalSignalsSingleton.Instance.GetSignalName(i) != null)
        {
          CheckBox myCheckBox = new CheckBox();
          TextBlock myCaption = new TextBlock();

          string label;
          label = GlobalSignalsSingleton.Instance.GetSignalName(i);
          // Example: signal 0 named "Ready" shows as "Ready (GSig1)".
          label += " (GSig" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
          myCaption.Text = label;
          myCheckBox.Content = myCaption;
          myCheckBox.Margin = new Thickness(0);
          // This is the channel number this belongs to
          myCheckBox.Tag = i;
          myCheckBox.Checked += OnSignalChecked;
          myCheckBox.Unchecked += OnSignalUnchecked;
          myCheckBox.Margin = new Thickness(4, 8, 4, 8);
          MyCaptions.Add(myCaption);
          MyCheckBoxes.Add(myCheckBox);
        }
      }
      // If no signal has a name, the whole control collapses.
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
            // Even indexes go to grid column 0, odd to column 2, around the separator.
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
      for (int i = 0; i < MyCheckBoxes.Count; i++)
      {
        // get the signal number the existing checkbox holds
        int sigNr = (int)MyCheckBoxes[i].Tag;
        // display the signal value
        MyCheckBoxes[i].IsChecked = GlobalSignalsSingleton.Instance.GetSignalState(sigNr);
      }
    }
    /// <summary>
    /// Marshals the UpdataData call to the right thread if required.
    /// </summary>
    private void UpdateSignals()
    {
      if (!this.Dispatcher.CheckAccess())
      {
        // Calls from other threads are queued and run later on the UI thread.
        this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateSignals));
      }
      else
      {
        InvokeUpdateSignals();
      }
    }
    /// <summary>
    /// Marshals the UpdataData call to the right thread if required.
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
