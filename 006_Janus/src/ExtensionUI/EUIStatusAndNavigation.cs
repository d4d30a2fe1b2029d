/*
 * Models a status-and-navigation control with a label, a status text, a status icon and navigation
 * parameters, all held as bindable attributes whose setters copy into the existing instance.
 */
using System;
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUIStatusAndNavigation : EUIEnabledControl
    {
        protected EUIAttributeString _label = new EUIAttributeString();
        public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }

        protected EUIAttributeString _status = new EUIAttributeString();
        public EUIAttributeString Status { get { return _status; } set { _status.setValue(value); } }

        protected EUIAttributeString _statusicon = new EUIAttributeString();
        public EUIAttributeString StatusIcon { get { return _statusicon; } set { _statusicon.setValue(value); } }

        /// <summary>
        /// Navigation is a plain string rather than an attribute, so bind never touches it, and
        /// only code in the same assembly can set it.
        /// </summary>
        public String Navigation { get; internal set; }

        protected EUIAttributeString _navigationparameters = new EUIAttributeString();
        public EUIAttributeString NavigationParameters { get { return _navigationparameters; } set { _navigationparameters.setValue(value); } }
    }
}
