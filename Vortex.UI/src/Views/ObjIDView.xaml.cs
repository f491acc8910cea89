/*
 * Connects the object ID page's grid filter and sort events to its ObjectIdEntry view model.
 */
using System.Windows.Controls;
using VortexMFT.Models;

namespace Vortex.UI.Views
{
    public partial class ObjIDView : Page
    {
        public ObjIDView()
        {
            InitializeComponent();
            DataGridPage.Connect<ObjectIdEntry>(this, ObjIdEntriesDataGrid);
        }
    }
}
