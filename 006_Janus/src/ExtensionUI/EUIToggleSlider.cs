/*
 * A control pairing an on/off toggle with a slider of value type T, plus primary and secondary
 * labels; each setter passes its value to the existing attribute through setValue.
 */
using System;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// The constraint admits value types such as int or double that are comparable, convertible and
	/// formattable.
	/// </summary>
	public class EUIToggleSlider<T> : EUIEnabledControl where T: struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		public EUIAttributeString Label { get { return _label; } set { _label.setValue(value); } }
		public EUIAttributeString SecondaryLabel { get { return _secondarylabel; } set { _secondarylabel.setValue(value); } }
		public EUIAttributeBool ToggleValue { get { return _togglevalue; } set { _togglevalue.setValue(value); } }
		public EUIAttribute<T> SliderValue { get { return _slidervalue; } set { _slidervalue.setValue(value); } }

		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeString _secondarylabel = new EUIAttributeString();
		protected EUIAttributeBool _togglevalue = new EUIAttributeBool();
		protected EUIAttribute<T> _slidervalue = new EUIAttribute<T>();

	}
}
