/*
 * Describes a checkbox read from XML as raw label, secondary label and value attribute text. bind
 * passes each text with its attribute name to the matching attribute on the EUICheckbox created in
 * the constructor.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    public class _EUICheckbox : _EUIEnabledControl
    {
        #region attributes

        /// <summary>
        /// Each constant serves as both the XML attribute name and the name passed to bind, which
        /// keeps the two in step.
        /// </summary>
        protected const string LABEL_ATTR = "label";
        [XmlAttribute (AttributeName = LABEL_ATTR)] public string label;

        protected const string SECONDARYLABEL_ATTR = "secondarylabel";
        [XmlAttribute(AttributeName = SECONDARYLABEL_ATTR)] public string secondarylabel;

        protected const string VALUE_ATTR = "value";
        [XmlAttribute(AttributeName = VALUE_ATTR)] public string value;
        #endregion

        public _EUICheckbox()
        {
            _uiObj = new EUICheckbox();
        }

        internal EUICheckbox uiObj { get { return _uiObj as EUICheckbox; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);

            // The value text goes to a boolean attribute, so the owner's bindAttribute decides how
            // the text becomes a bool.
            uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
        }
    }   
}
