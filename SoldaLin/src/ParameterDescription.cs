/*
 * Describes one parameter as read by XmlSerializer: FaultIndicator comes from an XML attribute,
 * and the other public members come from child elements, including the nested BitField list and
 * WatchdogParameter object. Description keeps the text as given and turns each "__n__" token into
 * a line break when read.
 */
namespace SoldaLin
{
    using System;
    using System.Xml.Serialization;

    public class ParameterDescription
    {
        private string description;

        [XmlAttribute("FaultIndicator")]
        public bool FaultIndicator
        {
            get;
            set;
        }

        /// <summary>
        /// A public field rather than a property, which XmlSerializer handles the same way.
        /// </summary>
        public BitField BitField;

        public WatchdogParameter WatchdogValues
        {
            get;
            set;
        }

        public int AccessLevel
        {
            get;
            set;
        }

        public int Address
        {
            get;
            set;
        }

        public bool Read
        {
            get;
            set;
        }

        public bool Write
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Scale
        {
            get;
            set;
        }

        public string Units
        {
            get;
            set;
        }

        public string Description
        {
            get
            {
                // Null is returned as null; for example, "Speed__n__rpm" reads back as "Speed" and
                // "rpm" on separate lines.
                if (this.description != null)
                {
                    return this.description.Replace("__n__", Environment.NewLine);
                }

                return null;
            }

            set
            {
                this.description = value;
            }
        }
    }
}
