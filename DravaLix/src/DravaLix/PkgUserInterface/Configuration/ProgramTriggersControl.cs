using System.Windows.Controls;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Part of the PLC configuration page for the program triggers of the PLC interface. This
    /// version stores no program triggers (PLCInterfaceNumbers holds none), so Init shows nothing to
    /// edit and Apply sends nothing.
    /// </summary>
    public class ProgramTriggersControl : UserControl
    {
        /// <summary>
        /// Fills the controls from the stored program triggers.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Writes the edited program triggers back.
        /// </summary>
        public void Apply()
        {
        }
    }
}
