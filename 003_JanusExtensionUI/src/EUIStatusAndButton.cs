/*
 * Runtime model of a row showing a label, status text and icon beside a button. Attribute setters
 * go through setValue, so each field keeps its instance. The button action and navigation target
 * can be assigned only inside the assembly.
 */
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Debug;

namespace Janus.ExtensionUI {
	public class EUIStatusAndButton : EUIEnabledControl
	{
		protected EUIAttributeString _label = new EUIAttributeString();
		public EUIAttributeString Label {
			get {
				return _label;
			} set {
				_label.setValue(value);
			}
		}
		
		protected EUIAttributeString _status = new EUIAttributeString();
		public EUIAttributeString Status {
			get {
				return _status;
			} set {
				_status.setValue(value);
			}
		}
		
		protected EUIAttributeString _buttonlabel = new EUIAttributeString();
		public EUIAttributeString ButtonLabel {
			get {
				return _buttonlabel;
			} set {
				_buttonlabel.setValue(value);
			}
		}
		
		/// <summary>
		/// With no setter, outside code can only work with the action instance created here.
		/// </summary>
		protected EUIAction<EUIStatusAndButton> _buttonaction = new EUIAction<EUIStatusAndButton>();
		public EUIAction<EUIStatusAndButton> ButtonAction {
			get {
				return _buttonaction;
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
		
		/// <summary>
		/// A plain string rather than an attribute object, so it has no setValue path and is
		/// assigned only inside the assembly.
		/// </summary>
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
		
		protected EUIAttributeString _statusicon = new EUIAttributeString();
		public EUIAttributeString StatusIcon {
			get {
				return _statusicon;
			} set {
				_statusicon.setValue(value);
			}
		}
	}
}
