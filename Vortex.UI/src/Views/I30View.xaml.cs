/*
 * Connects the I30 page's grid filtering and sorting to its I30Entry view model.
 */
using System.Windows.Controls;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class I30View : Page
    {
        public I30View()
        {
            InitializeComponent();
            DataGridPage.Connect<I30Entry>(this, I30EntriesDataGrid);
        }
    }
}
