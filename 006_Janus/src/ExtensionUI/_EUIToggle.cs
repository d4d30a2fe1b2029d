/*
 * XML form of a toggle: label, secondary label, value and navigation parameters are bound with
 * their attribute names, while the navigation target is copied onto the runtime EUIToggle during
 * initialise.
 */
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Exceptions;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIToggle : _EUIEnabledControl
	{
		protected const string LABEL_ATTR = "label";
		protected const string SECONDARYLABEL_ATTR = "secondarylabel";
		protected const string VALUE_ATTR = "value";
		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";

		[XmlAttribute(LABEL_ATTR)]
        public string label;

		[XmlAttribute(SECONDARYLABEL_ATTR)]
        public string secondarylabel;

		[XmlAttribute(VALUE_ATTR)]
        public string value;

		/// <summary>
		/// No name constant is needed, as navigation is never passed to the binder.
		/// </summary>
		[XmlAttribute()]
        public string navigation;

		[XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
        public string navigationparameters;

		public _EUIToggle()
		{
			_uiObj = new EUIToggle();		
		}

		internal EUIToggle uiObj { get { return _uiObj as EUIToggle; } }

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// Navigation is set as plain text after base initialisation and is null when the
			// attribute is absent.
			uiObj.Navigation = navigation;
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);

			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);
            uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
			uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
		}
	}
}
