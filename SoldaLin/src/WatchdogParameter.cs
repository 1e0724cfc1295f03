/*
 * Holds a watchdog's on and off values plus an Enabled flag that raises PropertyChanged only when
 * its value actually changes. Enabled is marked XmlIgnore, so only OnValue and OffValue are read
 * from or written to XML.
 */
namespace SoldaLin
{
    using System.ComponentModel;
    using System.Xml.Serialization;

    public class WatchdogParameter : INotifyPropertyChanged
    {
        private bool enabled;

        [XmlIgnore]
        public bool Enabled
        {
            get
            {
                return this.enabled;
            }

            set
            {
                // Assigning the current value returns early, so no change event fires for a no-op
                // assignment.
                if (value == this.enabled)
                {
                    return;
                }
                this.enabled = value;
                this.NotifyPropertyChanged("Enabled");
            }
        }

        public short OnValue
        {
            get;
            set;
        }

        public short OffValue
        {
            get;
            set;
        }

        private void NotifyPropertyChanged(string info)
        {
            // Raising the event with no subscribers would throw a NullReferenceException, hence
            // the check.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
