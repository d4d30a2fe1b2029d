/*
 * XML forms of selector buttons: a base class binding a label, a string-valued variant and a
 * variant generic over value type T. Each subclass constructor creates its runtime button, and
 * bind chains from the base so the label is bound before the value.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUISelectorButton : _EUIEnabledControl
	{
		protected const string LABEL_ATTR = "label";

		[XmlAttribute(LABEL_ATTR)]
        public string label;

		/// <summary>
		/// The base class creates no runtime object; subclasses set _uiObj, and this cast yields
		/// null if it is not an EUISelectorButton.
		/// </summary>
		internal EUISelectorButton uiObj { get { return _uiObj as EUISelectorButton; } }

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
		}

	}

	public class _EUISelectorButtonString : _EUISelectorButton
	{
		protected const string VALUE_ATTR = "value";

		[XmlAttribute(VALUE_ATTR)]
        public string value;

		public _EUISelectorButtonString()
		{
			_uiObj = new EUISelectorButtonString();		
		}

		/// <summary>
		/// new hides the base uiObj so this class sees its own runtime type; both properties read
		/// the same _uiObj.
		/// </summary>
		internal new EUISelectorButtonString uiObj { get { return _uiObj as EUISelectorButtonString; } }

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
		}
	}
	public class _EUISelectorButton<T> : _EUISelectorButton where T: struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		protected const string VALUE_ATTR = "value";

		[XmlAttribute(VALUE_ATTR)]
        public string value;

		public _EUISelectorButton()
		{
			_uiObj = new EUISelectorButton<T>();		
		}

		/// <summary>
		/// Same hiding as the string variant, giving the generic runtime type while base bind still
		/// reaches the label.
		/// </summary>
		internal new EUISelectorButton<T> uiObj { get { return _uiObj as EUISelectorButton<T>; } }

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
		}
	}
}
