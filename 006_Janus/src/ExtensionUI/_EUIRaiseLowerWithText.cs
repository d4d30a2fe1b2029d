/*
 * XML form of a raise/lower control with text, generic over value type T; label, value and value
 * format arrive as strings and bind hands each, with its attribute name, to the runtime
 * EUIRaiseLowerWithText<T>.
 */
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIRaiseLowerWithText<T> : _EUIEnabledControl where T: struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		protected const string LABEL_ATTR = "label";
		protected const string VALUE_ATTR = "value";
		protected const string VALUEFORMAT_ATTR = "valueformat";

		[XmlAttribute(LABEL_ATTR)]
        public string label;

		[XmlAttribute(VALUE_ATTR)]
        public string value;

		[XmlAttribute(VALUEFORMAT_ATTR)]
        public string valueformat;

		public _EUIRaiseLowerWithText()
		{
			// T is passed to the runtime object, whose Value attribute receives the raw value
			// string at bind time.
			_uiObj = new EUIRaiseLowerWithText<T>();		
		}

		internal EUIRaiseLowerWithText<T> uiObj { get { return _uiObj as EUIRaiseLowerWithText<T>; } }

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
			uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
			uiObj.ValueFormat.bind(uiObj, binder, VALUEFORMAT_ATTR, valueformat);
		}
	}
}
