/*
 * Holds the descriptive fields of one discovered device, formats them as a one-line summary, and
 * reports whether the fields required for a valid device are present.
 */
using System;


namespace Janus.Discovery
{
    public class SDDPDevice
    {
        public String Ip { get; set; }
        public String HostName { get; set; }
        public UInt32 MaxAge { get; set; }
        public String ProductType { get; set; }
        public String PrimaryProxy { get; set; }
        public String Proxies { get; set; }
        public String Manufacturer { get; set; }
        public String Model { get; set; }
        public String Driver { get; set; }
        public String ConfigURL { get; set; }


        // These are SDDP Devices validity
        // Page 15: Validating SDDP device announcements
        public override string ToString()
        {
            // Null fields format as empty text, so a partly filled device still prints without
            // throwing.
            return String.Format("{0}: {1} {2} {3} {4}", Ip, HostName, Manufacturer, Model, ProductType);
        }

        public Boolean IsValid
        {
            get 
            {
                // Requires only Ip, HostName, ProductType and Driver; only null is tested, so
                // empty strings still count as present.
                return (Ip != null) && (HostName != null) && (ProductType != null) && (Driver != null);
            }
        }
    }
}
