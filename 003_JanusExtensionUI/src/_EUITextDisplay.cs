using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUITextDisplay object
	/// </summary>
	public class _EUITextDisplay : _EUIEnabledControl
	{
		protected const string TITLE_ATTR = "title";
		[XmlAttribute(TITLE_ATTR)]
		public string title;

		protected const string LINE1LABEL_ATTR = "line1label";
		[XmlAttribute(LINE1LABEL_ATTR)]
		public string line1label;

		protected const string LINE2LABEL_ATTR = "line2label";
		[XmlAttribute(LINE2LABEL_ATTR)]
		public string line2label;

		protected const string LINE3LABEL_ATTR = "line3label";
		[XmlAttribute(LINE3LABEL_ATTR)]
		public string line3label;

		internal EUITextDisplay uiObj { get { return _uiObj as EUITextDisplay; } }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUITextDisplay object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUITextDisplay()
		{
			_uiObj = new EUITextDisplay();
		}

		/// <summary>
		/// Each label binds under its XML attribute name, so the constant names must match the
		/// XmlAttribute names.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);
			uiObj.Line1Label.bind(uiObj, binder, LINE1LABEL_ATTR, line1label);
			uiObj.Line2Label.bind(uiObj, binder, LINE2LABEL_ATTR, line2label);
			uiObj.Line3Label.bind(uiObj, binder, LINE3LABEL_ATTR, line3label);
		}
	}
}
