/*
 * Gives view-model services a PropertyChanged event; OnPropertyChanged defaults to the calling
 * member's name through CallerMemberName, so a property setter can call it without an argument.
 */
using System.ComponentModel;

namespace ScreeRecSetup.ViewModel
{
    public abstract class BaseService : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]
        string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
