/*
 * Describes a subheader read from XML and binds its label text to the EUISubHeader created in the
 * constructor, after the base binding.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUISubHeader: _EUIControl
    {
        #region attributes
        protected const string LABEL_ATTR = "label";
        [XmlAttribute (AttributeName = LABEL_ATTR)] public string label;
        #endregion

        public _EUISubHeader()
        {
            _uiObj = new EUISubHeader();
        }

        internal EUISubHeader uiObj { get { return _uiObj as EUISubHeader; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
        }
    }
}
