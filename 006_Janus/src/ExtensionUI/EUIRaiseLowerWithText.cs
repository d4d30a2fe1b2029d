/*
 * Runtime model of a raise/lower control with text: a label, a typed value and a format string,
 * each an attribute object updated through setValue.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// The constraint admits only value types with comparison, conversion and formatting, such as
	/// int or double.
	/// </summary>
	public class EUIRaiseLowerWithText<T> : EUIEnabledControl
		where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
	{
		public EUIAttributeString Label
		{
			get
			{
				return this._label;
			}
			set
			{
				this._label.setValue(value);
			}
		}
		public EUIAttribute<T> Value
		{
			get
			{
				return this._value;
			}
			set
			{
				this._value.setValue(value);
			}
		}
		public EUIAttributeString ValueFormat
		{
			get
			{
				return this._valueformat;
			}
			set
			{
				this._valueformat.setValue(value);
			}
		}

		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttribute<T> _value = new EUIAttribute<T>();
		protected EUIAttributeString _valueformat = new EUIAttributeString();
	}
}
