/*
 * A control with one bindable label; the setter updates the existing attribute instead of
 * replacing it.
 */
namespace Janus.ExtensionUI
{
	public class EUISubHeader : EUIControl
	{

		public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }

		protected EUIAttributeString _label = new EUIAttributeString();

	}
}
