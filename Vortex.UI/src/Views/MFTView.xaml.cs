/*
 * Connects the MFT page's grid filtering and sorting to its MFTEntry view model, and opens lookup
 * links from the details in the default browser.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class MFTView : Page
    {
        public MFTView()
        {
            InitializeComponent();
            DataGridPage.Connect<MFTEntry>(this, MftEntriesDataGrid);
        }

        /// <summary>
        /// Opens the details' lookup link in the default browser.
        /// </summary>
        private void Lookup_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell choose the program that opens the URI.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled keeps the hosting frame from navigating to the link
            // itself.
            e.Handled = true;
        }
    }
}
