/*
 * XML form of an action selector alert: the serializer fills the title, input parameters and
 * button list, initialise copies them into the runtime EUIActionSelector created in the
 * constructor, and bind links the title and every button to the binder.
 */
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIActionSelector : _EUIAlert
	{
		protected const string TITLE_ATTR = "title";

		[XmlAttribute(TITLE_ATTR)]
        public string title;

		[XmlAttribute()]
        public string inputparameters;

		[XmlElement("button", typeof(_EUIButton))]
        public _EUIButton[] buttons;

		public _EUIActionSelector()
		{
			_uiObj = new EUIActionSelector();		
		}

		internal EUIActionSelector uiObj { get { return _uiObj as EUIActionSelector; } }

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			uiObj.InputParameters = inputparameters;

            if (buttons != null)
			{
				var btns = new EUIButton[buttons.Length];
				// Each wrapper button is initialised before its runtime object, and the runtime
				// Buttons array keeps the XML order.
				for (int i = 0; i < buttons.Length; i++)
				{
					btns[i] = buttons[i].uiObj;
					buttons[i].initialise(owner, itemsById);
					btns[i].initialise(owner, itemsById);
				}

				uiObj.Buttons = btns;
			}
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);

			// The raw title text is handed to the binder together with its XML attribute name.
			uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);

			if (buttons != null)
				foreach (var b in buttons) 
					b.bind(binder);
		}
	}
}
