/*
 * Shows a modal yes/no dialog listing named value pairs side by side, colouring matching pairs
 * with the ribbon accent brush and differing pairs red. Show builds the window on the main
 * window's dispatcher, fills it through Init, blocks in ShowDialog and returns the answer the
 * button handlers stored in the result field. Closing the window without pressing a button leaves
 * the answer UNDECIDED.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface {
    /// <summary>
    /// Interaction logic for RobotConsistencyErrorWindowDynamic.xaml
    /// </summary>
    public partial class RobotConsistencyErrorWindowDynamic : Fluent.RibbonWindow {

        public class Entry {
            public string name { get; }
            public string valueLeft { get; }
            public string valueRight { get; }

            public
            Entry(string _name, string _valueLeft, string _valueRight) {
                name = _name; valueLeft = _valueLeft; valueRight = _valueRight;
            }
        }

        public enum Result: int {
            UNDECIDED = 0, YES = 1, NO = 2
        }
        private Result result = Result.UNDECIDED;

        public
        RobotConsistencyErrorWindowDynamic() {
            InitializeComponent();
        }

        public static Result
        Show(string title, string message, string question, string tableLeft, string tableRight, List<Entry> entries) {
            // Captured by the lambda so the answer read on the dispatcher thread can be returned
            // to the caller.
            Result result = Result.UNDECIDED;
            // Dispatcher.Invoke runs the delegate synchronously on the main window's thread, so
            // the caller waits until the dialog is closed.
            MainWindow.Instance.Dispatcher.Invoke(new Action(() => {
                RobotConsistencyErrorWindowDynamic errorWindow = new RobotConsistencyErrorWindowDynamic();
                errorWindow.Owner = MainWindow.Instance;
                errorWindow.Init(title, message, question, tableLeft, tableRight, entries);
                errorWindow.ShowDialog();
                result = errorWindow.result;
            }));
            return result;
        }

        public void
        Init(string title, string message, string question, string tableLeft, string tableRight, List<Entry> entries) {
            Title = title;
            TextMessage.Text = message;
            TextQuestion.Text = question;

            TextTableLeft.Text = tableLeft;
            TextTableRight.Text = tableRight;

            // Entries start at grid row 2, leaving rows 0 and 1 for other content; with three
            // entries they fill rows 2, 3 and 4.
            int row = 2;
            foreach (var entry in entries) {
                ConsistencyTable.RowDefinitions.Add(new RowDefinition());

                TextBlock textName = new TextBlock();
                TextBlock textValueLeft = new TextBlock();
                TextBlock textValueRight = new TextBlock();

                textName.Text = entry.name;
                textValueLeft.Text = entry.valueLeft;
                textValueRight.Text = entry.valueRight;

                // The comparison is ordinal and case-sensitive, and it is called on valueLeft, so
                // a null left value throws here.
                if (entry.valueLeft.Equals(entry.valueRight)) {
                    textValueLeft.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    textValueRight.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                } else {
                    textValueLeft.Foreground = Brushes.Red;
                    textValueRight.Foreground = Brushes.Red;
                }

                ConsistencyTable.Children.Add(textName);
                ConsistencyTable.Children.Add(textValueLeft);
                ConsistencyTable.Children.Add(textValueRight);

                // Only columns 0, 2 and 4 receive text for each row.
                Grid.SetColumn(textName, 0); Grid.SetRow(textName, row);
                Grid.SetColumn(textValueLeft, 2); Grid.SetRow(textValueLeft, row);
                Grid.SetColumn(textValueRight, 4); Grid.SetRow(textValueRight, row);
                row++;
            }
        }

        private void
        YesButton_Click(object sender, RoutedEventArgs e) {
            result = Result.YES;
            // Setting DialogResult closes the window and makes ShowDialog return.
            DialogResult = true;
        }

        private void
        NoButton_Click(object sender, RoutedEventArgs e) {
            result = Result.NO;
            // Show reads result rather than DialogResult, which lets it tell NO apart from a
            // window closed without an answer.
            DialogResult = false;
        }
    }
}
