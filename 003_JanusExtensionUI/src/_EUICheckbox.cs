/*
 * XML-side checkbox element: the constructor creates the runtime EUICheckbox, and bind links its
 * label, secondary label and value to the matching attribute strings read from XML.
 */
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class _EUICheckbox : _EUIEnabledControl
	{
		protected const string LABEL_ATTR = "label";
		protected const string SECONDARYLABEL_ATTR = "secondarylabel";
		protected const string VALUE_ATTR = "value";
		
		[XmlAttribute(LABEL_ATTR)]
		public string label;
		
		[XmlAttribute(SECONDARYLABEL_ATTR)]
		public string secondarylabel;
		
		[XmlAttribute(VALUE_ATTR)]
		public string value;
		
		public _EUICheckbox()
		{
			_uiObj = new EUICheckbox();
		}
		
		internal EUICheckbox uiObj {
			get { return (_uiObj as EUICheckbox); }
		}
		
		/// <summary>
		/// Base binding runs first. Each attribute is bound under the same constant that names its
		/// XML attribute, so the two stay in step.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
		
			uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);
		
			uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
		}
	}
}
