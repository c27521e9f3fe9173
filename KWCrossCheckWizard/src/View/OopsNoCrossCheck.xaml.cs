/*
 * Page whose two hyperlink handlers pass the link target to the operating system shell and mark
 * the navigation handled, so the page frame does not follow the link itself.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace KWCrossCheckWizard.View
{
	/// <summary>
	/// Interaction logic for OopsNoCrossCheck.xaml
	/// </summary>
	public partial class OopsNoCrossCheck : Page
	{
		public OopsNoCrossCheck()
		{
			this.InitializeComponent();
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(e.Uri.ToString());
			e.Handled = true;
		}
        private void Hyperlink_RequestNavigate_Email(object sender, RequestNavigateEventArgs e)
        {
            // Uses the escaped absolute form of the address rather than the ToString form.
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
