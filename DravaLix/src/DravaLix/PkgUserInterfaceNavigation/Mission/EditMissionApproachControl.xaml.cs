/*
 * Edits an approach or back-out node of a mission sequence. The dialog shows a back-out distance
 * as positive, while the node stores it as a negative trans.x. Save converts it back and writes
 * type, distance and speed, and Cancel does nothing because the node is only changed in Save.
 */
using DataTypes;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
	/// <summary>
	///     Interaction logic for EditMissionApproachControl.xaml
	/// </summary>
	public partial class EditMissionApproachControl : UserControl, IEditMissionNode
	{
		private readonly Navigation.SeqNode Node;

		public EditMissionApproachControl(Navigation.SeqNode node)
		{
			InitializeComponent();
			Node = node;
			if (node.type == Navigation.SeqType.BackOut)
			{
				ButtonBackOut.IsChecked = true;
				EntryDistance.Value = -Node.trans.x;
			}
			else
			{
				ButtonApproach.IsChecked = true;
				EntryDistance.Value = Node.trans.x;
			}
			EntrySpeed.Value = Node.speed;
		}

		public void Save()
		{
			// An unset approach button counts as approach.
			if (ButtonApproach.IsChecked ?? true)
			{
				Node.type = Navigation.SeqType.Approach;
				// An empty distance field keeps the stored value, because Value is a nullable
				// double.
				Node.trans.x = (float)(EntryDistance.Value ?? Node.trans.x);
			}
			else
			{
				Node.type = Navigation.SeqType.BackOut;
				// Entering 50 stores -50; an empty field keeps the stored value.
				Node.trans.x = (float)-(EntryDistance.Value ?? -Node.trans.x);
			}
			Node.speed = (float)(EntrySpeed.Value ?? Node.speed);
		}

		public void Cancel()
		{
		}
	}
}
