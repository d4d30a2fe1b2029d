/*
 * XML form of a list button: label, data source, item label, action and navigation target with
 * their parameters are read as strings. initialise copies the navigation value straight onto the
 * runtime EUIListButton, while bind passes the rest to the binder.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIListButton : _EUIEnabledControl
	{
		protected const string LABEL_ATTR = "label";
		protected const string SOURCE_ATTR = "source";
		protected const string ITEMLABEL_ATTR = "itemlabel";
		protected const string ACTIONPARAMETERS_ATTR = "actionparameters";
		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";

		[XmlAttribute(LABEL_ATTR)]
        public string label;

		[XmlAttribute(SOURCE_ATTR)]
        public string source;

		[XmlAttribute(ITEMLABEL_ATTR)]
        public string itemlabel;

		/// <summary>
		/// action and navigation lack name constants: action binds through the action overload and
		/// navigation is a plain value set in initialise.
		/// </summary>
		[XmlAttribute()]
        public string action;

		[XmlAttribute(ACTIONPARAMETERS_ATTR)]
        public string actionparameters;

		[XmlAttribute()]
        public string navigation;

		[XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
        public string navigationparameters;

		public _EUIListButton()
		{
			_uiObj = new EUIListButton();		
		}

        internal EUIListButton uiObj { get { return _uiObj as EUIListButton; } }

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// Navigation is copied once as fixed text, so unlike the bound attributes it is not
			// linked to the binder; it is null when the attribute is absent.
			uiObj.Navigation = navigation;
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);

			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.Source.bind(uiObj, binder, SOURCE_ATTR, source);
            uiObj.ItemLabel.bind(uiObj, binder, ITEMLABEL_ATTR, itemlabel);
			// Only the action goes through the overload without an attribute name; its parameters
			// are bound separately under their own name.
			uiObj.Action.bind(uiObj, binder, action);
			uiObj.ActionParameters.bind(uiObj, binder, ACTIONPARAMETERS_ATTR, actionparameters);
			uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
		}
	}
}
