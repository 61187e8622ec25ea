/*
 * Edits the target position, the speed and, for MovePosOri and Precision nodes, the heading of a
 * mission SeqNode, showing the heading in degrees while the node stores radians. Save writes the
 * entries back and keeps the stored value for any empty entry. Cancel restores the values captured
 * in the constructor; this matters because both copy buttons write into the node at once instead
 * of waiting for Save.
 */
using System;
using System.Windows.Controls;
using DataTypes;
using Navigation;

using DravaLix.PkgUserInterface;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// Interaction logic for EditMissionMovePosControl.xaml
    /// </summary>
    public partial class EditMissionMovePosControl : UserControl, IEditMissionNode
    {
        private readonly SeqNode Node;
        public bool ShowOrientation;
        private Pose startPose = new Pose();
        private float startSpeed = 50;
        private readonly MapGraphics pMapGraphics;

        public EditMissionMovePosControl(SeqNode node, MapGraphics pMapGraphics)
        {
            InitializeComponent();
            this.pMapGraphics = pMapGraphics;

            Node = node;
            // For a MovePos node the orientation entry is hidden, and Save and Cancel leave rot
            // untouched.
            ShowOrientation = node.type == SeqType.MovePosOri || node.type == SeqType.Precision;
            LabelOri.Visibility = ShowOrientation ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            LabelOriUnit.Visibility = ShowOrientation ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            EntryOri.Visibility = ShowOrientation ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            // Precision nodes hide both copy buttons, so their pose can only be typed in.
            if (node.type == SeqType.Precision)
            {
                ButtonCopyFromPlatform.Visibility = System.Windows.Visibility.Hidden;
                ButtonCopyFromMarker.Visibility = System.Windows.Visibility.Hidden;
            }

            EntryPosX.Value = Node.trans.x;
            EntryPosY.Value = Node.trans.y;
            EntryOri.Value = Node.rot * 180 / Math.PI;
            EntrySpeed.Value = Node.speed;
            // Snapshot taken before any edit, so Cancel can undo changes that the copy buttons
            // made directly on the node.
            startPose.x = Node.trans.x;
            startPose.y = Node.trans.y;
            startPose.HeadingRad = Node.rot;
            startSpeed = Node.speed;
        }

        public void Save()
        {
            // Value is nullable, so an empty entry gives null and keeps the stored value; the
            // heading is converted back from degrees, so 90 becomes about 1.571 rad.
            Node.trans.x = (float)(EntryPosX.Value ?? Node.trans.x);
            Node.trans.y = (float)(EntryPosY.Value ?? Node.trans.y);
            Node.speed = (float)(EntrySpeed.Value ?? Node.speed);
            if (ShowOrientation)
                Node.rot = (float)((EntryOri.Value ?? Node.rot * 180 / Math.PI) * Math.PI / 180);
        }

        public void Cancel()
        {
            Node.trans.x = (float)startPose.x;
            Node.trans.y = (float)startPose.y;
            Node.speed = startSpeed;
            if (ShowOrientation)
                Node.rot = (float)startPose.HeadingRad;
        }

        private void ButtonCopyFromPlatform_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies the current odometry pose into the node immediately; the speed entry is
            // refreshed, but the speed itself is left unchanged.
            Node.trans.x = (float)pMapGraphics.pNavMaster.m_PosOdoCurrent.x;
            Node.trans.y = (float)pMapGraphics.pNavMaster.m_PosOdoCurrent.y;
            Node.rot = (float)pMapGraphics.pNavMaster.m_PosOdoCurrent.HeadingRad;
            EntryPosX.Value = Node.trans.x;
            EntryPosY.Value = Node.trans.y;
            EntryOri.Value = Node.rot * 180.0f / Math.PI;
            EntrySpeed.Value = Node.speed;
        }

        private void ButtonCopyFromMarker_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The marker is copied only while the user pose is shown on the map; otherwise the
            // click does nothing.
            if (pMapGraphics.flagShowUserPose)
            {
                Node.trans.x = (float)pMapGraphics.userMarking.x;
                Node.trans.y = (float)pMapGraphics.userMarking.y;
                Node.rot = (float)pMapGraphics.userMarking.HeadingRad;
                EntryPosX.Value = Node.trans.x;
                EntryPosY.Value = Node.trans.y;
                EntryOri.Value = Node.rot * 180.0f / Math.PI;
                EntrySpeed.Value = Node.speed;
            }           
        }
    }
}
