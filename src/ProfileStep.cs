/*
 * Holds one profile step as editable text and two flags. A setter raises PropertyChanged only when
 * it gets a value different from the stored one, so a bound grid refreshes just the cell that
 * changed. Nothing is parsed or rejected while values are set, so a step can hold any text until
 * IsValid parses it on each call.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace IR6500Com.Entities
{
    /// <summary>
    /// One step of a Process tab profile. The properties are text because the profile grid edits
    /// them as typed; their declaration order is the order of the grid's generated columns.
    /// </summary>
    public class ProfileStep : INotifyPropertyChanged
    {
        private string _step = "";
        private string _ramp = "";
        private string _temperature = "";
        private string _dwell = "";
        /// <summary>
        /// Starts as an empty string like the other fields, but the property accepts null. IsValid
        /// reads it only when WaitForBed is set, and there null or empty text fails because
        /// int.TryParse gives false for both.
        /// </summary>
        private string? _bedTemperature = "";
        private bool _waitForBed = false;
        private bool _beep = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Step
        {
            get => _step;
            set
            {
                // Strings compare by ordinal value, so setting "5" over "5" raises nothing, while
                // "5.0" over "5" raises a change although the numbers match; every setter below
                // follows this pattern.
                if (_step != value)
                {
                    _step = value;
                    OnPropertyChanged(nameof(Step));
                }
            }
        }

        public string Ramp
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

        public string Temperature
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

        public string Dwell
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

        public string? BedTemperature
        {
            get => _bedTemperature;
            set
            {
                if (_bedTemperature != value)
                {
                    _bedTemperature = value;
                    OnPropertyChanged(nameof(BedTemperature));
                }
            }
        }

        public bool WaitForBed
        {
            get => _waitForBed;
            set
            {
                if (_waitForBed != value)
                {
                    _waitForBed = value;
                    OnPropertyChanged(nameof(WaitForBed));
                }
            }
        }

        public bool Beep
        {
            get => _beep;
            set
            {
                if (_beep != value)
                {
                    _beep = value;
                    OnPropertyChanged(nameof(Beep));
                }
            }
        }

        /// <summary>
        /// The ranges of MainWindow.IsProfileStepValid: dwell 1..900 seconds, ramp 0.01..5 degrees
        /// per second with an invariant decimal point, temperature 1..280, and a bed temperature
        /// of 1..280 when WaitForBed is set. Text that is not a number makes the step invalid.
        /// </summary>
        public bool IsValid()
        {
            // Step only has to be non-empty; it is never parsed, so any text passes here.
            if (string.IsNullOrEmpty(Step) || string.IsNullOrEmpty(Ramp) ||
                string.IsNullOrEmpty(Temperature) || string.IsNullOrEmpty(Dwell))
                return false;

            // int.TryParse uses the current culture and allows surrounding spaces but no decimal
            // part: "900" passes, while "901", "0" and "30.5" fail.
            if (!int.TryParse(Dwell, out int dwell) || dwell < 1 || dwell > 900)
                return false;

            // A comma counts as a thousands separator in the invariant culture, so "1,5" reads as
            // 15 and fails the upper bound, while "1.5" passes and "0.005" falls below 0.01.
            if (!decimal.TryParse(Ramp, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal ramp) || ramp < 0.01M || ramp > 5)
                return false;

            // Whole degrees only: "280" passes, "280.0" and "281" fail.
            if (!int.TryParse(Temperature, out int temperature) || temperature < 1 || temperature > 280)
                return false;

            // The && short-circuits, so without WaitForBed BedTemperature is never looked at and
            // may hold anything, null included.
            if (WaitForBed && (!int.TryParse(BedTemperature, out int bedTemperature) || bedTemperature < 1 || bedTemperature > 280))
                return false;

            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
