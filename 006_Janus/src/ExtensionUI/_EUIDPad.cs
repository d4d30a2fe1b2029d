/*
 * XML-serialised definition of a direction pad with up, down, left, right and centre entries, each
 * given in XML as a command string. It creates an EUIDPad at construction. bind first runs the
 * base step, then passes each string to the matching member on the pad, with the pad as owner.
 */
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
	public class _EUIDPad : _EUIEnabledControl
	{
        /// <remarks />
        [XmlAttribute()]
        public string buttonpadup;

        /// <remarks />
        [XmlAttribute()]
        public string buttonpaddown;

        /// <remarks />
        [XmlAttribute()]
        public string buttonpadleft;

        /// <remarks />
        [XmlAttribute()]
        public string buttonpadright;

        /// <remarks />
        [XmlAttribute()]
        public string buttonpadcenter;

		// Runtime-side cache
		public _EUIDPad()
		{
			_uiObj = new EUIDPad();
		}

		internal EUIDPad uiObj
		{
			get { return _uiObj as EUIDPad; }
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			// Same owner, binder and command form as the action binding in _EUIButton; an absent
			// XML attribute passes null as the command.
			uiObj.ButtonPadUp.bind(uiObj, binder, buttonpadup);
			uiObj.ButtonPadDown.bind(uiObj, binder, buttonpaddown);
			uiObj.ButtonPadLeft.bind(uiObj, binder, buttonpadleft);
			uiObj.ButtonPadRight.bind(uiObj, binder, buttonpadright);
			uiObj.ButtonPadCenter.bind(uiObj, binder, buttonpadcenter);
		}
	}
}
