/*
 * Shows a window that names a mission node's type and embeds the editor for it. MovePos,
 * MovePosOri and Precision share the move editor, Approach and BackOut share the approach editor,
 * TurnLeft and TurnRight share the turn editor, and Wait and RobotArmCommand each get their own.
 * Every editor implements IEditMissionNode, so the buttons only call Save or Cancel through that
 * interface and then close the window. For any other type, a not-implemented message takes the
 * editor's place and Save is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using DravaLix.PkgUserInterface;
using Navigation;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// Interaction logic for EditMissionNodeDialog.xaml
    /// </summary>
    public partial class EditMissionNodeDialog : Window
    {
        private readonly SeqNode Node;
        private readonly IEditMissionNode NodeControl;

        public EditMissionNodeDialog(SeqNode node, MapGraphics pMapGraphics)
        {
            InitializeComponent();
            // Owned by the main window, so the dialog stays in front of it and closes or minimizes
            // along with it.
            Owner = Application.Current.MainWindow;

            Node = node;
            TextType.Text = node.type.ToString();

            UIElement rowElement = null;

            // There is no default case, so for other types NodeControl and rowElement stay null
            // and the else branch below runs.
            switch (Node.type)
            {
                case SeqType.MovePos:
                    {
                        var control = new Mission.EditMissionMovePosControl(node, pMapGraphics);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.MovePosOri:
                    {
                        var control = new Mission.EditMissionMovePosControl(node, pMapGraphics);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.Approach:
                    {
                        var control = new Mission.EditMissionApproachControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.BackOut:
                    {
                        var control = new Mission.EditMissionApproachControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.TurnLeft:
                    {
                        var control = new Mission.EditMissionTurnControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.TurnRight:
                    {
                        var control = new Mission.EditMissionTurnControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.Precision:
                    {
                        var control = new Mission.EditMissionMovePosControl(node, pMapGraphics);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.Wait:
                    {
                        var control = new Mission.EditMissionWaitControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
                case SeqType.RobotArmCommand:
                    {
                        var control = new Mission.EditMissionRobotArmCommandControl(node);
                        NodeControl = control;
                        rowElement = control;
                        break;
                    }
            }

            if (rowElement != null)
            {
                // Index 1 puts the editor right after the first child already in ContentPanel.
                ContentPanel.Children.Insert(1, rowElement);
            }
            else
            {
                var etElement = new TextBlock
                {
                    Text = App.LoadString("EditMissionCommTypeNotImpl")
                };
                ContentPanel.Children.Insert(1, etElement);
                // Disabled because NodeControl is null here, and the Save handler calls it without
                // a null check.
                ButtonSave.IsEnabled = false;
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            NodeControl.Save();
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call is needed because Cancel stays enabled even when no editor
            // was created.
            NodeControl?.Cancel();
            Close();
        }
    }
}
