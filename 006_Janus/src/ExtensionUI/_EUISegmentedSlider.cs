/*
 * XML-serialised definition of a segmented slider over value type T. It creates the matching
 * EUISegmentedSlider<T> at construction. bind runs the base step first, then attaches the label
 * and value attributes under their constant names, passing the raw XML strings.
 */
using System;
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
	public class _EUISegmentedSlider<T> : _EUIEnabledControl
		where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		protected const string LABEL_ATTR = "label";
		/// <summary>
		/// The value stays a string in XML even though the runtime attribute is typed T.
		/// </summary>
		protected const string VALUE_ATTR = "value";
        /// <remarks />
        [XmlAttribute(LABEL_ATTR)]
        public string label;

        /// <remarks />
        [XmlAttribute(VALUE_ATTR)]
        public string value;

		// Runtime-side cache
		public _EUISegmentedSlider()
		{
			_uiObj = new EUISegmentedSlider<T>();
		}

		internal EUISegmentedSlider<T> uiObj
		{
			get { return _uiObj as EUISegmentedSlider<T>; }
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
			// Binds the T-typed runtime attribute using the XML text as given.
			uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
		}
	}
}
