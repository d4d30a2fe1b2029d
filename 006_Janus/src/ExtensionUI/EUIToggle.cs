/*
 * Models a toggle with a label, a secondary label, a boolean value and navigation parameters, all
 * bindable attributes whose setters copy into the existing instance.
 */
using System;
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUIToggle : EUIEnabledControl
    {
        protected EUIAttributeString _label = new EUIAttributeString();
        public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }

        protected EUIAttributeString _secondarylabel = new EUIAttributeString();
        public EUIAttributeString SecondaryLabel { get { return _secondarylabel; } set { _secondarylabel.setValue(value); } }

        protected EUIAttributeBool _value = new EUIAttributeBool();
        public EUIAttributeBool Value { get { return _value; } set { _value.setValue(value); } }

        /// <summary>
        /// Navigation is a plain string with an internal setter and is never bound.
        /// </summary>
        public String Navigation { get; internal set; }

        protected EUIAttributeString _navigationparameters = new EUIAttributeString();
        public EUIAttributeString NavigationParameters { get { return _navigationparameters; } set { _navigationparameters.setValue(value); } }
    }
}
