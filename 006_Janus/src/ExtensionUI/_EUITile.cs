/*
 * XML builder for the tile: icon, secondary icon, alternative icon text, status and action are
 * bound through the binder, while home-page and room-page visibility and navigation are fixed once
 * in initialise from the XML text.
 */
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUITile : _EUIElement
	{
		protected const string ICON_ATTR = "icon";
		protected const string SECONDARYICON_ATTR = "secondaryicon";
		protected const string ALTICONTEXT_ATTR = "alticontext";
		protected const string STATUS_ATTR = "status";

		[XmlAttribute(ICON_ATTR)]
		public string icon;
		[XmlAttribute(SECONDARYICON_ATTR)]
		public string secondaryicon;
		[XmlAttribute(ALTICONTEXT_ATTR)]
		public string alticontext;
		[XmlAttribute(STATUS_ATTR)]
		public string status;
		[XmlAttribute]
		public string action;
		/// <summary>
		/// Raw text of the visibility flags; the bool properties below interpret it.
		/// </summary>
		[XmlAttribute("showinhomepage")]
		public string _showInHomePageText;
		[XmlAttribute("showinroompage")]
		public string _showInRoomPageText;
		[XmlAttribute]
		public string navigation;

		/// <summary>
		/// True only for the exact text "#true": "true", "#TRUE" or an absent attribute (null) all
		/// give false.
		/// </summary>
		[XmlIgnore]
		public bool showinhomepage
		{
			get { return _showInHomePageText == "#true"; }
		}
		[XmlIgnore]
		public bool showinroompage
		{
			get { return _showInRoomPageText == "#true"; }
		}

		public _EUITile()
		{
			this._uiObj = new EUITile();
		}
		internal EUITile uiObj
		{
			get { return this._uiObj as EUITile; }
		}

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			this.uiObj.ShowInHomePage = this.showinhomepage;
			this.uiObj.ShowInRoomPage = this.showinroompage;
			this.uiObj.Navigation = this.navigation;
		}
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			this.uiObj.Icon.bind(this.uiObj, binder, ICON_ATTR, this.icon);
			this.uiObj.SecondaryIcon.bind(this.uiObj, binder, SECONDARYICON_ATTR, this.secondaryicon);
			this.uiObj.AltIconText.bind(this.uiObj, binder, ALTICONTEXT_ATTR, this.alticontext);
			this.uiObj.Status.bind(this.uiObj, binder, STATUS_ATTR, this.status);
			// The action is bound without a key, unlike the attributes above.
			this.uiObj.Action.bind(this.uiObj, binder, this.action);
		}
	}
}
