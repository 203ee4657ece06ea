using System.ComponentModel;

namespace GarneVel.ViewModel
{
    /// <summary>Base of the view models: raises PropertyChanged for the property named.</summary>
    public class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseOnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
