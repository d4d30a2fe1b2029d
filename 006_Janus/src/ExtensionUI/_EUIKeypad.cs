/*
 * XML form of a keypad control: the serializer fills a press action and the enabled and label
 * attributes of two function buttons as raw strings, and bind hands each to the matching member of
 * the runtime EUIKeypad created in the constructor.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIKeypad : _EUIEnabledControl
	{
		protected const string FUNCTIONBUTTON1ENABLED_ATTR = "functionbutton1enabled";
		protected const string FUNCTIONBUTTON2ENABLED_ATTR = "functionbutton2enabled";
		protected const string FUNCTIONBUTTON1LABEL_ATTR = "functionbutton1label";
		protected const string FUNCTIONBUTTON2LABEL_ATTR = "functionbutton2label";

		/// <summary>
		/// The press action has no attribute-name constant because it binds through the action
		/// overload, which takes no name.
		/// </summary>
		[XmlAttribute()]
        public string buttonpressaction;

		[XmlAttribute(FUNCTIONBUTTON1ENABLED_ATTR)]
        public string functionbutton1enabled;

		[XmlAttribute(FUNCTIONBUTTON2ENABLED_ATTR)]
        public string functionbutton2enabled;

		[XmlAttribute(FUNCTIONBUTTON1LABEL_ATTR)]
        public string functionbutton1label;

		[XmlAttribute(FUNCTIONBUTTON2LABEL_ATTR)]
        public string functionbutton2label;

		public _EUIKeypad()
		{
			_uiObj = new EUIKeypad();		
		}

		internal EUIKeypad uiObj { get { return _uiObj as EUIKeypad; } }

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
            // Base binding runs first, then the action, then the four attributes, each tagged with
            // its XML attribute name.
            uiObj.ButtonPressAction.bind(uiObj, binder, buttonpressaction);
            uiObj.FunctionButton1Enabled.bind(uiObj, binder, FUNCTIONBUTTON1ENABLED_ATTR, functionbutton1enabled);
			uiObj.FunctionButton2Enabled.bind(uiObj, binder, FUNCTIONBUTTON2ENABLED_ATTR, functionbutton2enabled);
			uiObj.FunctionButton1Label.bind(uiObj, binder, FUNCTIONBUTTON1LABEL_ATTR, functionbutton1label);
			uiObj.FunctionButton2Label.bind(uiObj, binder, FUNCTIONBUTTON2LABEL_ATTR, functionbutton2label);
		}
	}
}
