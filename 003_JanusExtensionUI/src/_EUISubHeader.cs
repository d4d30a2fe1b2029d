using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUISubHeader object
	/// </summary>
	public class _EUISubHeader : _EUIControl
	{
		internal EUISubHeader uiObj { get { return _uiObj as EUISubHeader; } }

		protected const string LABEL_ATTR = "label";
		[XmlAttribute(LABEL_ATTR)]
		public string label;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUISubHeader object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUISubHeader()
		{
			_uiObj = new EUISubHeader();
		}

		/// <summary>
		/// The label binds after the base control so base attributes are registered first.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
		}
	}
}
