/*
 * Edits a Wait node's waitTime through one duration field, copied in by the constructor and
 * written back by Save; Cancel has nothing to undo.
 */
using System.Windows.Controls;
using Navigation;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// Interaction logic for EditMissionWaitControl.xaml
    /// </summary>
    public partial class EditMissionWaitControl : UserControl, IEditMissionNode
    {
        private readonly SeqNode Node;

        public EditMissionWaitControl(SeqNode node)
        {
            InitializeComponent();

            Node = node;
            EntryDuration.Value = node.waitTime;
        }

        public void Save()
        {
            Node.waitTime = (float)EntryDuration.Value;
        }

        public void Cancel()
        {
        }
    }
}
