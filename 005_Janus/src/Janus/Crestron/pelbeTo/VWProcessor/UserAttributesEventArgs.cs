/*
 * Event data for a user attribute change: an attribute id plus string, bool and 16-bit unsigned
 * values, all settable.
 */
using System;
using Crestron.RAD.Common.Events;

namespace Janus.Crestron.pelbeTo.VWProcessor
{
    public class UserAttributesEventArgs : EventArgs
    {
        public string attributeId { get; set; }

        public string stringAttributeValue { get; set; }
        public bool boolAttributeValue { get; set; }
        public UInt16 intAttributeValue { get; set; }

        public UserAttributesEventArgs()
        {
        }

    }
}
