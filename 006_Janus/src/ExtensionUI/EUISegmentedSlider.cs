/*
 * Runtime model of a segmented slider over value type T, with a string label and a T value; the
 * setters update the existing attribute objects through setValue.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUISegmentedSlider<T> : EUIEnabledControl
		where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		// Runtime bits
		public EUIAttributeString Label
		{
			get {return _label;}
			set {_label.setValue(value);}
		}
		public EUIAttribute<T> Value
		{
			get {return _value;}
			set {_value.setValue(value);}
		}
		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttribute<T> _value = new EUIAttribute<T>();
	}
}
