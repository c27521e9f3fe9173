using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace KWCrossCheckWizard.ViewModel
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged, named after the calling property, when
    /// SetProperty changes a value.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
