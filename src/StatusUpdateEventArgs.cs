/*
 * Immutable snapshot of one parsed controller status, passed with StatusUpdated; values are set
 * once in the constructor and exposed through get-only properties.
 */
using System;
namespace ReworkPro
{
    public class StatusUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Values a reply omitted still appear here, holding the controller's last known state when
        /// the event was raised.
        /// </summary>
        public decimal CurrentTemperature { get; }
        public int SetPoint { get; }
        public int Power { get; }
        public bool IsEnabled { get; }
        public bool IsAutoTuneActive { get; }
        public decimal Kp { get; }
        public decimal Ki { get; }
        public decimal Kd { get; }

        public StatusUpdateEventArgs(
            decimal currentTemperature,
            int setPoint,
            int power,
            bool isEnabled,
            bool isAutoTuneActive,
            decimal kp,
            decimal ki,
            decimal kd)
        {
            CurrentTemperature = currentTemperature;
            SetPoint = setPoint;
            Power = power;
            IsEnabled = isEnabled;
            IsAutoTuneActive = isAutoTuneActive;
            Kp = kp;
            Ki = ki;
            Kd = kd;
        }
    }
}
