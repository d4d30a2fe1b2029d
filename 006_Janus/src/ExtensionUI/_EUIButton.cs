/*
 * XML-serialised definition of a button that creates its EUIButton at construction. initialise
 * copies the navigation string straight onto the runtime object. bind attaches the label, icon,
 * action parameters and navigation parameters to the binder under the name constants, passing each
 * its XML value. It also binds the action with the XML action string as its command name.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
	public class _EUIButton : _EUIEnabledControl
	{
		/// <summary>
		/// These names serve both as XML attribute names and as the keys passed to bind, so
		/// renaming one changes both.
		/// </summary>
		protected const string LABEL_ATTR = "label";
		protected const string ICON_ATTR = "icon";
		protected const string ACTIONPARAMETERS_ATTR = "actionparameters";
		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";
        /// <remarks />
        [XmlAttribute(LABEL_ATTR)]
        public string label;

        /// <remarks />
        [XmlAttribute(ICON_ATTR)]
        public string icon;

        /// <remarks />
        [XmlAttribute()]
        public string action;

        /// <remarks />
        [XmlAttribute(ACTIONPARAMETERS_ATTR)]
        public string actionparameters;

        /// <remarks />
        [XmlAttribute()]
        public string navigation;

        /// <remarks />
        [XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
        public string navigationparameters;

		// Runtime-side cache
		public _EUIButton()
		{
			_uiObj = new EUIButton();
		}

		internal EUIButton uiObj
		{
			get { return _uiObj as EUIButton; }
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// Navigation is copied once as a plain string; it is not bound as an attribute.
			uiObj.Navigation = navigation;
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
			uiObj.Icon.bind(uiObj, binder, ICON_ATTR, icon);
			// This makes the button the action's owner, so dispatched commands carry it as Source.
			uiObj.Action.bind(uiObj, binder, action);
			uiObj.ActionParameters.bind(uiObj, binder, ACTIONPARAMETERS_ATTR,actionparameters);
			uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
		}
	}
}
