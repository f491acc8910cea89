/*
 * Connects the USN journal page's grid filtering and sorting to its USNEntry view model.
 */
using System.Windows.Controls;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class USNView : Page
    {
        public USNView()
        {
            InitializeComponent();
            DataGridPage.Connect<USNEntry>(this, UsnEntriesDataGrid);
        }
    }
}
