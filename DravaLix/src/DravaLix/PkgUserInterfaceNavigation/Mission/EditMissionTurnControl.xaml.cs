/*
 * Edits the angle and speed of a turn node, showing the angle in degrees and letting the radio
 * buttons switch between left and right. A right turn is stored as a negative rotation but shown
 * as positive, so 90 degrees right is saved as about -1.571 rad. The node changes only on Save, so
 * Cancel does nothing.
 */
using System;
using System.Windows.Controls;
using Navigation;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// Interaction logic for EditMissionTurnControl.xaml
    /// </summary>
    public partial class EditMissionTurnControl : UserControl, IEditMissionNode
    {
        private readonly SeqNode Node;

        public EditMissionTurnControl(SeqNode node)
        {
            InitializeComponent();

            Node = node;
            if (node.type == SeqType.TurnRight)
            {
                ButtonRight.IsChecked = true;
                EntryAngle.Value = -Node.rot * 180 / Math.PI;
            }
            else
            {
                ButtonLeft.IsChecked = true;
                EntryAngle.Value = Node.rot * 180 / Math.PI;
            }
            EntrySpeed.Value = Node.speed;
        }

        public void Save()
        {
            // IsChecked is nullable, and a null state counts as a left turn.
            if (ButtonLeft.IsChecked ?? true)
            {
                Node.type = SeqType.TurnLeft;
                // The nullable Value gives null when the box is empty, and the stored angle is
                // then kept.
                Node.rot = (float)((EntryAngle.Value ?? Node.rot * 180 / Math.PI) * Math.PI / 180);
            }
            else
            {
                Node.type = SeqType.TurnRight;
                // The entry is negated for a right turn; if the box is empty, the stored angle is
                // negated twice and so comes back unchanged.
                Node.rot = (float)(-(EntryAngle.Value ?? -Node.rot * 180 / Math.PI) * Math.PI / 180);
            }
            Node.speed = (float)(EntrySpeed.Value ?? Node.speed);
        }

        public void Cancel()
        {
        }
    }
}
