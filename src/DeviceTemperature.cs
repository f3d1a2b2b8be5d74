/*
 * Bindable pair of a device name and an integer temperature, which ReworkMasterProfileStep uses to
 * hold one temperature per device name; each setter raises PropertyChanged only when the value
 * actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReworkPro
{
    public class DeviceTemperature : INotifyPropertyChanged
    {
        private string _deviceName = "";
        private int _temperature = 0;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string DeviceName
        {
            get => _deviceName;
            set
            {
                if (_deviceName != value)
                {
                    _deviceName = value;
                    OnPropertyChanged(nameof(DeviceName));
                }
            }
        }

        /// <summary>
        /// Whole numbers only, unlike the decimal readings kept in DeviceInfo.
        /// </summary>
        public int Temperature
        {
            get => _temperature;
            set
            {
                if (_temperature != value)
                {
                    _temperature = value;
                    OnPropertyChanged(nameof(Temperature));
                }
            }
        }

        /// <summary>
        /// Callers pass the property name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
