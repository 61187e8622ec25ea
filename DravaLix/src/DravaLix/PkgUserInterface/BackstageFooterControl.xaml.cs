/*
 * Exposes the footer's m_TitleText block as a Text property, so reading or writing Text goes
 * straight to that element.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface {
	/// <summary>
	/// Interaction logic for BackstageFooterControl.xaml
	/// </summary>
	public partial class BackstageFooterControl: UserControl {
		public
		BackstageFooterControl() {
			InitializeComponent();
		}

		public string
		Text { get { return m_TitleText.Text; } set { m_TitleText.Text = value; } }
	}
}
