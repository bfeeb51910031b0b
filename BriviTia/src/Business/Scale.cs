/*
 * Holds the live state of one scale for data binding: the latest gross weight, a tare subtracted
 * from it for display, a validity flag and a connection status. Weight and Status raise
 * PropertyChanged when assigned, while the other properties change silently. Setting Weight also
 * decides validity against the tare, marks the scale online and re-arms CanAddItem once the
 * displayed weight has moved away from LastRegisteredWeight. DoTare and ClearTare adjust the tare
 * from the current reading.
 */
using System;

using System.ComponentModel;

namespace BriviTia.Business
{
    public class Scale : INotifyPropertyChanged
    {
        /// <summary>
        /// The smallest movement of the displayed weight, in the same units as Weight, that re-arms
        /// CanAddItem.
        /// </summary>
        const double ScalePrecision = 0.005;
        public Scale()
        {
            Status = ScaleStatus.Offline;
            canAddItem = true;
            WeightIsValid = true;
        }

        private double tare;
        private bool canAddItem;

        public double Tare
        {
            get { return tare; }
            set
            {
                tare = value;
            }
        }

        public bool CanAddItem
        {
            get { return canAddItem; }
            set { canAddItem = value; }
        }
        public double LastRegisteredWeight { get; set; }
        public DateTime LastResponseReceiveTime { get; set; }
        private double weight;

        public double Weight
        {
            get { return weight; }
            set
            {
                // The CanAddItem check runs before the new value is stored, so it sees the previous
                // reading.
                if (!CanAddItem && Math.Abs(LastRegisteredWeight - DisplayWeight) >= ScalePrecision)
                {
                    CanAddItem = true;
                }
                // A reading below the tare would give a negative DisplayWeight, so it is flagged
                // invalid; a reading equal to the tare is valid.
                if (value < tare)
                {
                    WeightIsValid = false;
                }
                else
                {
                    WeightIsValid = true;
                }

                weight = value;

                // Assigns the field, not the Status property, so no Status change is raised here
                // even if the scale was offline.
                status = ScaleStatus.Online;
                NotifyPropertyChanged("Weight");
            }
        }
        private ScaleStatus status;

        public ScaleStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged("Status");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }


        public bool WeightIsValid { get; set; }


        /// <summary>
        /// Net weight: a reading of 1.250 with tare 0.200 displays 1.050. No separate change
        /// notification is raised for it.
        /// </summary>
        public double DisplayWeight
        {
            get
            {
                return weight - tare;
            }
        }

        /// <summary>
        /// A nonzero manual value is used only while the reading is zero. Under load, the tare
        /// becomes the current reading if that exceeds the old tare: weight 0.8, tare 0.3, manual
        /// 0.5 gives tare 0.8. A reading at or below the tare returns false and changes nothing,
        /// and a zero reading with no manual value returns true unchanged.
        /// </summary>
        public bool DoTare(double manualTarevalue = 0)
        {
            double newTarevalue = (manualTarevalue != 0) ? manualTarevalue : weight;
            if (newTarevalue != 0)
            {
                if (weight == 0)
                {
                    tare = newTarevalue;
                }
                else if (weight > tare)
                {
                    tare = weight;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// With a positive tare, sets it to zero and reassigns the gross reading through the Weight
        /// setter so a change is raised; if the net weight was zero or negative, the reading is set
        /// to 0. Always returns true.
        /// </summary>
        public bool ClearTare()
        {
            if (Tare > 0)
            {
                double difAmount = 0;
                if (DisplayWeight > 0)
                {
                    difAmount = weight;
                }
                else
                {
                    difAmount = 0;
                }

                // Tare is cleared first so the Weight setter checks the new value against a zero
                // tare.
                Tare = 0;
                Weight = difAmount;
            }
            return true;
        }

        public bool IsOnline { get; set; }

        /// <summary>
        /// The names match the strings passed to NotifyPropertyChanged.
        /// </summary>
        public enum NotificationProperties
        {
            Weight,
            Status
        }
        public enum ScaleStatus
        {
            Online,
            Offline,
            Error,
            ConnectionFailed,
            Reseting,
            SettingZero,
            CalibrationAwaitingReferenceWeight,
            CalibrationSucceeded,
            CalibrationFailed
        }
    }
}
