/*
 * Deserialises a radial gauge's label, value, three text lines and fill colour from XML attributes
 * and binds each to the matching attribute of an EUIRadialGauge<T>. The constructor creates the
 * gauge, so uiObj is ready before the serializer fills the fields. T is a value type with the
 * comparison, conversion and formatting interfaces listed, so one helper class serves each numeric
 * gauge type.
 */
using System.Xml.Serialization;


namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUIRadialGauge object
	/// </summary>
	public class _EUIRadialGauge<T> : _EUIEnabledControl
	  where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
	{
		protected const string LABEL_ATTR = "label";
		[XmlAttribute(LABEL_ATTR)]
		public string label;

        /// <summary>
        /// Every value arrives as a raw string, and the constant is also the name passed to bind.
        /// </summary>
        protected const string RADIALVALUE_ATTR = "radialvalue";
        [XmlAttribute(RADIALVALUE_ATTR)]
        public string radialvalue;

        protected const string LINE1LABEL_ATTR = "line1label";
        [XmlAttribute(LINE1LABEL_ATTR)]
        public string line1label;

        protected const string LINE2LABEL_ATTR = "line2label";
        [XmlAttribute(LINE2LABEL_ATTR)]
        public string line2label;

        protected const string LINE3LABEL_ATTR = "line3label";
        [XmlAttribute(LINE3LABEL_ATTR)]
        public string line3label;

        protected const string GAUGEFILLCOLOR_ATTR = "gaugefillcolor";
        
        [XmlAttribute(GAUGEFILLCOLOR_ATTR)]
        public string gaugefillcolor;

        /// <summary>
        /// Gives null if _uiObj is not an EUIRadialGauge&lt;T&gt;; the constructor sets it to one.
        /// </summary>
        internal EUIRadialGauge<T> uiObj { get { return _uiObj as EUIRadialGauge<T>; } }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIRadialGauge object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIRadialGauge()
		{
			_uiObj = new EUIRadialGauge<T>();
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            // An attribute missing from the XML leaves its field null, and bind receives that null
            // with the attribute name.
            uiObj.RadialValue.bind(uiObj, binder, RADIALVALUE_ATTR, radialvalue);
            uiObj.Line1Label.bind(uiObj, binder, LINE1LABEL_ATTR, line1label);
            uiObj.Line2Label.bind(uiObj, binder, LINE2LABEL_ATTR, line2label);
            uiObj.Line3Label.bind(uiObj, binder, LINE3LABEL_ATTR, line3label);
            uiObj.GaugeFillColor.bind(uiObj, binder, GAUGEFILLCOLOR_ATTR, gaugefillcolor);
		
		}
	}
}
