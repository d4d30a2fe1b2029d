/*
 * Adds an Enabled flag; the setter passes the value to setValue on the existing attribute instead
 * of replacing the field.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIEnabledControl : EUIControl
	{
		public EUIAttributeBool Enabled
		{
			get {return _enabled;}
			set {_enabled.setValue(value);}
		}
		protected EUIAttributeBool _enabled = new EUIAttributeBool();
	}
}
