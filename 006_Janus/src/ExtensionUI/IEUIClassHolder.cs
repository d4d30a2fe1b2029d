/*
 * Internal contract for an object that holds a settable map from .NET types to their class
 * definitions.
 */
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    internal interface IEUIClassHolder
    {
        Dictionary<System.Type, ClassDefinition> knownClasses { get; set; }
    }
}
