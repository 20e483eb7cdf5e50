/*
 * Base class that raises PropertyChanged with a given property name, letting bound WPF controls
 * refresh when setters call OnPropertyChanged.
 */
using System.ComponentModel;

namespace Gasman_MPS_5_Year_Tool.WPF.Models
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
