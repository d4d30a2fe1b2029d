/*
 * XML builder for a status-and-button control: XmlSerializer fills its string fields from
 * attributes, initialise copies the navigation string onto the runtime EUIStatusAndButton, and
 * bind connects each runtime attribute and the button action to the binder with the raw XML text.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUIStatusAndButton : _EUIEnabledControl
	{
		/// <summary>
		/// Each constant is both the XML attribute name and the key passed to bind, so renaming one
		/// changes both together.
		/// </summary>
		protected const string LABEL_ATTR = "label";
		protected const string STATUS_ATTR = "status";
		protected const string BUTTONLABEL_ATTR = "buttonlabel";
		protected const string ACTIONPARAMETERS_ATTR = "actionparameters";
		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";
		protected const string STATUSICON_ATTR = "statusicon";

		[XmlAttribute(LABEL_ATTR)]
		public string label;
		[XmlAttribute(STATUS_ATTR)]
		public string status;
		[XmlAttribute(BUTTONLABEL_ATTR)]
		public string buttonlabel;
		/// <summary>
		/// buttonaction and navigation take their field names as XML names; buttonaction is bound
		/// without a key, and navigation is not bound at all, only copied in initialise.
		/// </summary>
		[XmlAttribute]
		public string buttonaction;
		[XmlAttribute(ACTIONPARAMETERS_ATTR)]
		public string actionparameters;
		[XmlAttribute]
		public string navigation;
		[XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
		public string navigationparameters;
		[XmlAttribute(STATUSICON_ATTR)]
		public string statusicon;

		public _EUIStatusAndButton()
		{
			this._uiObj = new EUIStatusAndButton();
		}
		internal EUIStatusAndButton uiObj
		{
			get { return this._uiObj as EUIStatusAndButton; }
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
			this.uiObj.ButtonLabel.bind(this.uiObj, binder, BUTTONLABEL_ATTR, this.buttonlabel);
			this.uiObj.ButtonAction.bind(this.uiObj, binder, this.buttonaction);
			this.uiObj.ActionParameters.bind(this.uiObj, binder, ACTIONPARAMETERS_ATTR, this.actionparameters);
			this.uiObj.NavigationParameters.bind(this.uiObj, binder, NAVIGATIONPARAMETERS_ATTR, this.navigationparameters);
			this.uiObj.StatusIcon.bind(this.uiObj, binder, STATUSICON_ATTR, this.statusicon);
		}
	}
}
