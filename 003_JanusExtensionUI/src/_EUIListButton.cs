/*
 * Deserialises a list button's label, source, item label, action, navigation and their parameters
 * from XML attributes and maps them onto an EUIListButton. initialise copies only the navigation
 * string across, while bind hands each other value to the binder with its XML attribute name.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUIListButton object
	/// </summary>
	public class _EUIListButton : _EUIEnabledControl
	{
		/// <summary>
		/// Each constant names both the XML attribute and the key given to bind, which keeps the
		/// two in step.
		/// </summary>
		protected const string LABEL_ATTR = "label";
		[XmlAttribute(LABEL_ATTR)]
		public string label;

		protected const string SOURCE_ATTR = "source";
		[XmlAttribute(SOURCE_ATTR)]
		public string source;

		protected const string ITEMLABEL_ATTR = "itemlabel";
		[XmlAttribute(ITEMLABEL_ATTR)]
		public string itemlabel;

		[XmlAttribute]
		public string action;

		protected const string ACTIONPARAMETERS_ATTR = "actionparameters";
		[XmlAttribute(ACTIONPARAMETERS_ATTR)]
		public string actionparameters;
		
		[XmlAttribute]
		public string navigation;

		protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";
		[XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
		public string navigationparameters;

		internal EUIListButton uiObj { get { return _uiObj as EUIListButton; } }

		#region Uninteresting Serializer Stuff

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIListButton object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIListButton()
		{
			_uiObj = new EUIListButton();
		}

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// Navigation is copied as a plain string rather than bound, and stays null when the
			// attribute is absent.
			uiObj.Navigation = navigation;
		}

		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
			uiObj.Source.bind(uiObj, binder, SOURCE_ATTR, source);
			uiObj.ItemLabel.bind(uiObj, binder, ITEMLABEL_ATTR, itemlabel);
			// The action gets only the raw attribute value and no attribute name, unlike the
			// values around it.
			uiObj.Action.bind(uiObj, binder, action);
			uiObj.ActionParameters.bind(uiObj, binder, ACTIONPARAMETERS_ATTR, actionparameters);
			uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
		}
		#endregion
	}
}
