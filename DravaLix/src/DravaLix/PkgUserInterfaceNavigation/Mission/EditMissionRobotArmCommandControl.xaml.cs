/*
 * Edits the program file stored in a RobotArmCommand node's name field. The path can be typed or
 * picked with a file dialog that opens in the Programs folder under the data directory. The node
 * changes only on Save, so Cancel has nothing to undo.
 */
using System.Windows.Forms;
using System.IO;
using System.Windows.Controls;
using DataTypes;
using Navigation;

namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// Interaction logic for EditMissionRobotArmCommandControl.xaml
    /// </summary>
    public partial class EditMissionRobotArmCommandControl : System.Windows.Controls.UserControl, IEditMissionNode
    {
        private readonly SeqNode Node;

        public EditMissionRobotArmCommandControl(SeqNode node)
        {
            InitializeComponent();

            Node = node;
            TextBoxFile.Text = node.name;
        }

        public void Save()
        {
            string filename = TextBoxFile.Text;
            Node.name = filename;
        }

        public void Cancel()
        {
        }

        private void ButtonChooseFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = App.LoadString("ProgramFilesFilter"),
                InitialDirectory = Path.Combine(Blackboard.Instance.DataDirectory, "Programs")
            };
            // Only an OK result updates the text box, and FileName is the full path of the chosen
            // file.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                TextBoxFile.Text = openFileDialog.FileName;
            }
        }
    }
}
