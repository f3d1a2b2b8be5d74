/*
 * One bindable step of a profile: ramp, dwell and holdback settings, two progress flags, and a
 * per-device temperature table keyed by device name. IsEditable is derived from the progress
 * flags, so both of their setters also announce it. GetTemperature and SetTemperature find entries
 * by exact, case-sensitive name match.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ReworkPro
{
    public class ReworkMasterProfileStep : INotifyPropertyChanged
    {
        private string _name = "";
        private decimal _ramp = 0;
        private int _dwell = 0;
        private int _holdback = 0;
        private bool _isCurrent = false;
        private bool _isCompleted = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// DeviceTemperatures is the store behind GetTemperature and SetTemperature; Devices is a
        /// separate list that this class never links to it.
        /// </summary>
        public List<DeviceTemperature> DeviceTemperatures { get; set; } = new();
        public List<Device> Devices { get; set; } = new();

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public decimal Ramp
        {
            get => _ramp;
            set
            {
                if (_ramp != value)
                {
                    _ramp = value;
                    OnPropertyChanged(nameof(Ramp));
                }
            }
        }

        public int Dwell
        {
            get => _dwell;
            set
            {
                if (_dwell != value)
                {
                    _dwell = value;
                    OnPropertyChanged(nameof(Dwell));
                }
            }
        }

        public int Holdback
        {
            get => _holdback;
            set
            {
                if (_holdback != value)
                {
                    _holdback = value;
                    OnPropertyChanged(nameof(Holdback));
                }
            }
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                if (_isCurrent != value)
                {
                    _isCurrent = value;
                    OnPropertyChanged(nameof(IsCurrent));
                    OnPropertyChanged(nameof(IsEditable));
                }
            }
        }

        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted != value)
                {
                    _isCompleted = value;
                    OnPropertyChanged(nameof(IsCompleted));
                    OnPropertyChanged(nameof(IsEditable));
                }
            }
        }

        /// <summary>
        /// A step is editable only while it is neither current nor completed; e.g. IsCurrent true
        /// gives false whatever IsCompleted holds.
        /// </summary>
        public bool IsEditable => !IsCurrent && !IsCompleted;

        /// <summary>
        /// Returns 0 when no entry has that name, so a missing device and an explicit 0 read the
        /// same; with duplicate names the first entry wins.
        /// </summary>
        public int GetTemperature(string deviceName)
        {
            var temp = DeviceTemperatures.FirstOrDefault(dt => dt.DeviceName == deviceName);
            return temp?.Temperature ?? 0;
        }

        /// <summary>
        /// Updates the first entry with a matching name, otherwise appends a new one; appending
        /// raises no collection change event because the store is a plain List.
        /// </summary>
        public void SetTemperature(string deviceName, int temperature)
        {
            var existingTemp = DeviceTemperatures.FirstOrDefault(dt => dt.DeviceName == deviceName);
            if (existingTemp != null)
            {
                existingTemp.Temperature = temperature;
            }
            else
            {
                DeviceTemperatures.Add(new DeviceTemperature
                {
                    DeviceName = deviceName,
                    Temperature = temperature
                });
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
