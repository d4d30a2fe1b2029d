using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUIDPad object
	/// </summary>
	public class _EUIDPad : _EUIEnabledControl
	{
		[XmlAttribute]
		public string buttonpadup;
		[XmlAttribute]
		public string buttonpaddown;
		[XmlAttribute]
		public string buttonpadleft;
		[XmlAttribute]
		public string buttonpadright;
		[XmlAttribute]
		public string buttonpadcenter;

		internal EUIDPad uiObj { get { return _uiObj as EUIDPad; } }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIDPad object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIDPad()
		{
			_uiObj = new EUIDPad();
		}

		/// <summary>
		/// A null attribute is still passed to bind; how it is handled is up to EUIAction.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.ButtonPadUp.bind(uiObj, binder, buttonpadup);
			uiObj.ButtonPadDown.bind(uiObj, binder, buttonpaddown);
			uiObj.ButtonPadLeft.bind(uiObj, binder, buttonpadleft);
			uiObj.ButtonPadRight.bind(uiObj, binder, buttonpadright);
			uiObj.ButtonPadCenter.bind(uiObj, binder, buttonpadcenter);

		}
	}
}
