/*
 * Connects the logfile page's grid filter and sort events to its LogfileEntry view model.
 */
using System.Windows.Controls;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class LogfileView : Page
    {
        public LogfileView()
        {
            InitializeComponent();
            DataGridPage.Connect<LogfileEntry>(this, LogfileEntriesDataGrid);
        }
    }
}
