using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for AboutControl.xaml
	/// </summary>
	public partial class AboutControl : UserControl
	{
		//---------------------------------------------------------------------
		public AboutControl()
		{
			InitializeComponent();

			// Header and footer texts are resource strings formatted with the short product name.
			Footer.Text		= App.LoadString( "AboutFooterText", App.SWNameShort );
			Header.Text		= App.LoadString( "AboutHeaderText", App.SWNameShort );
			// Version followed by the build date in the current culture's short date format.
			Version.Text	= App.SWVersion + ", " + App.SWDate.ToShortDateString();
			Contact.Text	= App.SWContactInfo;
			Copyright.Text	= App.SWCopyright;
			Company.Text	= App.SWVendor;
			Product.Text	= App.SWName;
  	}
 	}
}
