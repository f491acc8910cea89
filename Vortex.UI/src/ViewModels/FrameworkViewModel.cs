using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Vortex.UI.ViewModels
{
    /// <summary>
    /// Base of the data view models; MainWindowViewModel finds them by Name.
    /// </summary>
    public abstract class FrameworkViewModel : INotifyPropertyChanged
    {
        public string Name { get; }

        protected FrameworkViewModel(string name)
        {
            Name = name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
