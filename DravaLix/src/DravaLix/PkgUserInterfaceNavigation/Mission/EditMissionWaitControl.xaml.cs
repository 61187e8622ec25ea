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

        /// <summary>
        /// Duration is shown with one decimal and capped at 10000 by the XAML; units follow
        /// waitTime.
        /// </summary>
        public EditMissionWaitControl(SeqNode node)
        {
            InitializeComponent();

            Node = node;
            EntryDuration.Value = node.waitTime;
        }

        public void Save()
        {
            // An empty box keeps the stored duration, since Value is a nullable double.
            Node.waitTime = (float)(EntryDuration.Value ?? Node.waitTime);
        }

        public void Cancel()
        {
        }
    }
}
