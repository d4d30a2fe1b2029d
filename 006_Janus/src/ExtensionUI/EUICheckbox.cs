/*
 * Models a checkbox with a label, a secondary label and a boolean value. Each setter copies into
 * the existing attribute through setValue, so a binding made earlier stays attached.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUICheckbox : EUIEnabledControl
    {
        protected EUIAttributeString _label = new EUIAttributeString();
        public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }

        protected EUIAttributeString _secondarylabel = new EUIAttributeString();
        public EUIAttributeString SecondaryLabel { get { return _secondarylabel; } set { _secondarylabel.setValue(value); } }

        protected EUIAttributeBool _value = new EUIAttributeBool();
        public EUIAttributeBool Value { get { return _value; } set { _value.setValue(value); } }
    }

}
