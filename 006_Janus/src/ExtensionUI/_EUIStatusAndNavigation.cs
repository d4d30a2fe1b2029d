/*
 * XML builder for a status-and-navigation control: attributes fill the string fields, initialise
 * copies navigation as a plain string onto the runtime EUIStatusAndNavigation, and bind passes
 * label, status, status icon and navigation parameters to the binder under their attribute names.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIStatusAndNavigation : _EUIEnabledControl
	{
		/// <summary>
		/// These constants name the XML attributes and also serve as the binding keys, keeping the
		/// two identical.
		/// </summary>
		protected const string LABEL_ATTR = "label";
		protected const string STATUS_ATTR = "status";
		protected const string STATUSICON_ATTR = "statusicon";
		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";

		[XmlAttribute(LABEL_ATTR)]
		public string label;
		[XmlAttribute(STATUS_ATTR)]
		public string status;
		[XmlAttribute(STATUSICON_ATTR)]
		public string statusicon;
		/// <summary>
		/// Read from an attribute named navigation, then copied unbound in initialise.
		/// </summary>
		[XmlAttribute]
		public string navigation;
		[XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
		public string navigationparameters;

		public _EUIStatusAndNavigation()
		{
			this._uiObj = new EUIStatusAndNavigation();
		}
		internal EUIStatusAndNavigation uiObj
		{
			get { return this._uiObj as EUIStatusAndNavigation; }
		}

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			this.uiObj.Navigation = this.navigation;
		}
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			this.uiObj.Label.bind(this.uiObj, binder, LABEL_ATTR, this.label);
			this.uiObj.Status.bind(this.uiObj, binder, STATUS_ATTR, this.status);
			this.uiObj.StatusIcon.bind(this.uiObj, binder, STATUSICON_ATTR, this.statusicon);
			this.uiObj.NavigationParameters.bind(this.uiObj, binder, NAVIGATIONPARAMETERS_ATTR, this.navigationparameters);
		}
	}
}
