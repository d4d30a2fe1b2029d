/*
 * Describes a text display read from XML with a title and three line labels. bind passes each raw
 * text and its attribute name to the matching attribute of the EUITextDisplay created in the
 * constructor.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    public class _EUITextDisplay : _EUIEnabledControl
    {
        #region attributes

        protected const string TITLE_ATTR = "title";
        [XmlAttribute(AttributeName = TITLE_ATTR)] public string title;

        protected const string LINE1LABEL_ATTR = "line1label";
        [XmlAttribute(AttributeName = LINE1LABEL_ATTR)] public string line1label;

        protected const string LINE2LABEL_ATTR = "line2label";
        [XmlAttribute(AttributeName = LINE2LABEL_ATTR)] public string line2label;

        protected const string LINE3LABEL_ATTR = "line3label";
        [XmlAttribute(AttributeName = LINE3LABEL_ATTR)] public string line3label;
        #endregion


        public _EUITextDisplay()
        {
            _uiObj = new EUITextDisplay();
        }

        /// <summary>
        /// Is null if _uiObj was replaced by something other than an EUITextDisplay.
        /// </summary>
        internal EUITextDisplay uiObj { get { return _uiObj as EUITextDisplay; } }

        internal override void bind(_IEUIBinder binder)
        {
            // Base binding runs first, then the title, then the three lines in order.
            base.bind(binder);

            uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);

            uiObj.Line1Label.bind(uiObj, binder, LINE1LABEL_ATTR, line1label);

            uiObj.Line2Label.bind(uiObj, binder, LINE2LABEL_ATTR, line2label);

            uiObj.Line3Label.bind(uiObj, binder, LINE3LABEL_ATTR, line3label);
        }
    }
}
