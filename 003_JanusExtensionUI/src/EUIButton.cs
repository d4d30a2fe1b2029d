/*
 * Runtime model of a button: label, icon and the two parameter lists are attribute objects. The
 * action object and the navigation target are read from outside the assembly but assigned only
 * inside it.
 */
using System;
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Debug;

namespace Janus.ExtensionUI {
	public class EUIButton : EUIEnabledControl
	{
		
		protected EUIAttributeString _label = new EUIAttributeString();
		public EUIAttributeString Label {
			get {
				return _label;
			} set {
				// Assigning passes the given object to setValue on the existing field instead of
				// replacing it, so the field keeps the same instance for its whole life.
				_label.setValue(value);
			}
		}
		
		protected EUIAttributeString _icon = new EUIAttributeString();
		public EUIAttributeString Icon {
			get {
				return _icon;
			} set {
				_icon.setValue(value);
			}
		}
		
		protected EUIAction<EUIButton> _action = new EUIAction<EUIButton>();
		public EUIAction<EUIButton> Action {
			get {
				return _action;
			}
		}
		
		protected EUIAttributeStringArray _actionparameters = new EUIAttributeStringArray();
		public EUIAttributeStringArray ActionParameters {
			get {
				return _actionparameters;
			} set {
				_actionparameters.setValue(value);
			}
		}
		
		public string Navigation {
			get;
			internal set;
		}
		
		protected EUIAttributeStringArray _navigationparameters = new EUIAttributeStringArray();
		public EUIAttributeStringArray NavigationParameters {
			get {
				return _navigationparameters;
			} set {
				_navigationparameters.setValue(value);
			}
		}
	}
}
