/*
 * Internal read-only view of binder state: class definitions per type, lists of actions per
 * command name, property values by name, and lists of attribute objects by name.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    internal interface _IEUIBinder
    {
        Dictionary<System.Type, ClassDefinition> Classes { get; }
        Dictionary<string, List<IEUIAction>> Commands { get; }
        Dictionary<string, PropertyValue> Properties { get; }
        Dictionary<string, List<object>> Attributes { get; }
    }
}
