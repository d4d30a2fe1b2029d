/*
 * Exposes a checkbox's two labels and its boolean value as attribute objects, each created once
 * with the checkbox.
 */
namespace Janus.ExtensionUI
{
	public class EUICheckbox : EUIEnabledControl
	{
		/// <summary>
		/// The setter keeps this attribute object and copies the value into it, and into its bound
		/// property when there is one.
		/// </summary>
		public EUIAttributeString Label {	get { return _label; } set { _label.setValue(value); } }
		public EUIAttributeString SecondaryLabel {	get { return _secondarylabel; } set { _secondarylabel.setValue(value); } }
		public EUIAttributeBool Value { get { return _value; } set { _value.setValue(value); } }

		#region Internals

		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeString _secondarylabel = new EUIAttributeString();
		protected EUIAttributeBool _value = new EUIAttributeBool();

		#endregion
	}
}
