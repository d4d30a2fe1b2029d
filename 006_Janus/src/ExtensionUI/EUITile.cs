/*
 * Models a tile with icons, alternative icon text, a status text and an action, plus plain flags
 * for showing it on the home and room pages and a navigation target. The attribute setters copy
 * into the existing instances, so their bindings stay in place.
 */
using System;
using Crestron.RAD.DeviceTypes.ExtensionDevices;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Exceptions;

namespace Janus.ExtensionUI
{
    public class EUITile : EUIElement
    {
        protected EUIAttributeString _icon = new EUIAttributeString();
        public EUIAttributeString Icon { get { return _icon; } set { _icon.setValue(value); } }

        protected EUIAttributeString _secondaryicon = new EUIAttributeString();
        public EUIAttributeString SecondaryIcon { get { return _secondaryicon; } set { _secondaryicon.setValue(value); } }

        protected EUIAttributeString _alticontext = new EUIAttributeString();
        public EUIAttributeString AltIconText { get { return _alticontext; } set { _alticontext.setValue(value); } }

        protected EUIAttributeString _status = new EUIAttributeString();
        public EUIAttributeString Status { get { return _status; } set { _status.setValue(value); } }

        /// <summary>
        /// Action has no setter, so every caller shares the one instance created here.
        /// </summary>
        protected EUIAction<EUITile> _action = new EUIAction<EUITile>();
        public EUIAction<EUITile> Action { get { return _action; } }

        /// <summary>
        /// These plain values have internal setters and are not attributes, so no binding applies
        /// to them.
        /// </summary>
        public Boolean ShowInHomePage { get; internal set; }
        public Boolean ShowInRoomPage { get; internal set; }
        public String Navigation { get; internal set; }
    }
}
