// Stand-in for the maker's MVVM base class (MelsaRa.Shared.Lib.UI.MVVM.ObservableObject).
using System.ComponentModel;

namespace MelsaRa.Shared.Lib.UI.MVVM;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
