/*
 * Runtime model of a button: label, icon, action parameters and navigation parameters held as
 * string attributes, an action typed to the button, and a plain navigation string.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class EUIButton : EUIEnabledControl
	{
		public EUIAttributeString Label
		{
			get
			{
				return this._label;
			}
			set
			{
				// The setter hands the value to setValue on the existing attribute instead of
				// replacing the field, so a reference taken earlier through the getter keeps
				// tracking it.
				this._label.setValue(value);
			}
		}
		public EUIAttributeString Icon
		{
			get
			{
				return this._icon;
			}
			set
			{
				this._icon.setValue(value);
			}
		}
		public EUIAction<EUIButton> Action
		{
			get
			{
				return this._action;
			}
		}
		public EUIAttributeString ActionParameters
		{
			get
			{
				return this._actionparameters;
			}
			set
			{
				this._actionparameters.setValue(value);
			}
		}
		public string Navigation { get; internal set; }
		public EUIAttributeString NavigationParameters
		{
			get
			{
				return this._navigationparameters;
			}
			set
			{
				this._navigationparameters.setValue(value);
			}
		}

		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeString _icon = new EUIAttributeString();
		protected EUIAction<EUIButton> _action = new EUIAction<EUIButton>();
		protected EUIAttributeString _actionparameters = new EUIAttributeString();
		protected EUIAttributeString _navigationparameters = new EUIAttributeString();
	}
}
