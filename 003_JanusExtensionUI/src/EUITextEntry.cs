/*
 * Runtime model of a text entry: label, value and error text are attribute objects, plus obscured
 * and numeric-only input flags that outside code reads but only the assembly assigns.
 */
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Debug;

namespace Janus.ExtensionUI {
	public class EUITextEntry : EUIEnabledControl
	{
		
		protected EUIAttributeString _label = new EUIAttributeString();
		public EUIAttributeString Label {
			get {
				return _label;
			} set {
				_label.setValue(value);
			}
		}
		
		/// <summary>
		/// As with the other attributes, assignment goes through setValue on the same instance.
		/// </summary>
		protected EUIAttributeString _value = new EUIAttributeString();
		public EUIAttributeString Value {
			get {
				return _value;
			} set {
				_value.setValue(value);
			}
		}
		
		protected EUIAttributeString _errortext = new EUIAttributeString();
		public EUIAttributeString ErrorText {
			get {
				return _errortext;
			} set {
				_errortext.setValue(value);
			}
		}
		
		public bool ObscureInput {
			get;
			internal set;
		}
		
		public bool NumericInputOnly {
			get;
			internal set;
		}
	}
}
