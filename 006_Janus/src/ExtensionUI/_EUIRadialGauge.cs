/*
 * Describes a radial gauge read from XML with a numeric type T. bind sends the label, radial
 * value, three line labels and fill colour text to the matching attributes of the
 * EUIRadialGauge<T> created in the constructor, each after the base binding.
 */
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// The constraints restrict T to value types such as int or double, matching the generic
    /// attribute types.
    /// </summary>
    public class _EUIRadialGauge<T> : _EUIEnabledControl where T : struct, IConvertible, IComparable, IComparable<T>, IEquatable<T>, IFormattable
    {
        #region attributes
        protected const string LABEL_ATTR = "label";
        [XmlAttribute(AttributeName = LABEL_ATTR)] public string label;

        protected const string RADIALVALUE_ATTR = "radialvalue";
        [XmlAttribute(AttributeName = RADIALVALUE_ATTR)] public string radialvalue;

        protected const string LINE1LABEL_ATTR = "line1label";
        [XmlAttribute(AttributeName = LINE1LABEL_ATTR)] public string line1label;

        protected const string LINE2LABEL_ATTR = "line2label";
        [XmlAttribute(AttributeName = LINE2LABEL_ATTR)] public string line2label;

        protected const string LINE3LABEL_ATTR = "line3label";
        [XmlAttribute(AttributeName = LINE3LABEL_ATTR)] public string line3label;

        protected const string GAUGEFILLCOLOR_ATTR = "gaugefillcolor";
        [XmlAttribute(AttributeName = GAUGEFILLCOLOR_ATTR)] public string gaugefillcolor;
        #endregion

        public _EUIRadialGauge()
        {
            _uiObj = new EUIRadialGauge<T>();
        }

        /// <summary>
        /// Is null if _uiObj holds anything other than an EUIRadialGauge&lt;T&gt; of the same T.
        /// </summary>
        internal EUIRadialGauge<T> uiObj { get { return _uiObj as EUIRadialGauge<T>; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            // The raw radial value text goes to the typed gauge attribute, so its conversion from
            // text depends on the owner's bindAttribute.
            uiObj.RadialValue.bind(uiObj, binder, RADIALVALUE_ATTR, radialvalue);

            uiObj.Line1Label.bind(uiObj, binder, LINE1LABEL_ATTR, line1label);
            uiObj.Line2Label.bind(uiObj, binder, LINE2LABEL_ATTR, line2label);
            uiObj.Line3Label.bind(uiObj, binder, LINE3LABEL_ATTR, line3label);

            // The colour is passed as raw attribute text, like every other attribute here.
            uiObj.GaugeFillColor.bind(uiObj, binder, GAUGEFILLCOLOR_ATTR, gaugefillcolor);
        }
    }   
}
