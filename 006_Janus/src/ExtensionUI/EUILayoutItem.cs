/*
 * Base for laid-out elements; adds a Visible flag that is updated in place through setValue.
 */
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUILayoutItem : EUIElement
	{
		public EUIAttributeBool Visible
		{
			get {return _visible;}
			set {_visible.setValue(value);}
		}
		protected EUIAttributeBool _visible = new EUIAttributeBool();
	}
}
