/*
 * Models an alert element that registers itself in the shared id lookup when it is initialised.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUIAlert : EUIElement
    {
        public String Id { get; internal set; }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);

            // Overwrites any earlier entry with the same Id, and a null Id makes the indexer
            // throw.
            itemsById[this.Id] = this;
        }
    }
}
