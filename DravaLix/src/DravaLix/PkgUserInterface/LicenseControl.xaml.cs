/*
 * Fills the license panel once, when the control is built, from the license singleton. It shows
 * the licensee as company and contact, a localized type name and fixed option, version and date
 * texts, and replaces the licensee with a red no-valid-license notice when the company is "n/a".
 */
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
   public partial class LicenseControl : UserControl
   {
      #region Constructor
      public LicenseControl()
      {
         InitializeComponent();

         licenseData data = LicenseSingleton.Instance.getLicenseData();
         LicensedTo.Text = data.company + " - " + data.contact;
         // Type 1 is demo and 2 is standard; any other value shows the none text.
         switch (data.licenseType)
         {
            case 1:
               LicenseType.Text = App.LoadString("LicenseTypeDemo");
               break;
            case 2:
               LicenseType.Text = App.LoadString("LicenseTypeStandard");
               break;
            default:
               LicenseType.Text = App.LoadString("LicenseTypeNone");
               break;
         }
         Options.Text = "Standard";
         SoftwareVersion.Text = "All Versions";
         Date.Text = "Unlimited";

         if (data.company == "n/a")
         {
            LicensedTo.Text = App.LoadString("LicenseNoValidFound");
            LicensedTo.Foreground = System.Windows.Media.Brushes.Red;
         }
      }
      #endregion
   }
}
