/*
 * Models selector buttons: a labelled base, a variant with a string value and a generic variant
 * with a typed value. Each setter copies into the existing attribute instance, so earlier bindings
 * stay attached.
 */
using System;
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUISelectorButton : EUIEnabledControl
    {
        protected EUIAttributeString _label = new EUIAttributeString();
        public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }
    }

    public class EUISelectorButtonString : EUISelectorButton
    {
        protected EUIAttributeString _value = new EUIAttributeString();
        public EUIAttributeString Value { get { return _value; } set { _value.setValue(value); } }
    }

    /// <summary>
    /// These constraints match those of EUIAttribute&lt;T&gt;, which Value requires for its type
    /// argument.
    /// </summary>
    public class EUISelectorButton<T> : EUISelectorButton where T : struct,IConvertible,IComparable,IComparable<T>,IEquatable<T>,IFormattable
    {
        protected EUIAttribute<T> _value = new EUIAttribute<T>();
        public EUIAttribute<T> Value { get { return _value; } set { _value.setValue(value); } }
    }
}
