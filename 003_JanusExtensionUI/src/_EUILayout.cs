/*
 * XML-side layout element. initialise copies the id, input parameters and default flag onto its
 * EUILayout and builds its Controls array from the child controls sections. bind links title and
 * subtitle, then binds each section.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Debug;

namespace Janus.ExtensionUI
{
	public class _EUILayout : _EUIElement
	{
		protected const string TITLE_ATTR = "title";
		protected const string SUBTITLE_ATTR = "subtitle";
		
		[XmlAttribute]
		public string id;
		
		[XmlAttribute(TITLE_ATTR)]
		public string title;
		
		[XmlAttribute(SUBTITLE_ATTR)]
		public string subtitle;
		
		/// <summary>
		/// Copied across as raw text; it is not parsed here.
		/// </summary>
		[XmlAttribute]
		public string inputparameters;
		
		/// <summary>
		/// True only for the exact text "#true"; "true", any other text or a missing attribute give
		/// false.
		/// </summary>
		[XmlIgnore]
		public bool isdefaultlayout {
			get {
				return (_isDefaultLayoutText == "#true");
			}
		}
		
		[XmlAttribute("isdefaultlayout")]
		public string _isDefaultLayoutText;
		
		[XmlElement(typeof(_EUILayoutControls), ElementName = "controls")]
		public _EUILayoutControls[] controls;
				
		public _EUILayout()
		{
			_uiObj = new EUILayout();
		}
				
		internal EUILayout uiObj {
			get { return (_uiObj as EUILayout); }
		}
		
		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			
			uiObj.Id = id;
			uiObj.InputParameters = inputparameters;
			uiObj.IsDefaultLayout = isdefaultlayout;
			
			
			// Same pattern as control groups: runtime objects keep XML order, and each wrapper is
			// initialised before its runtime object. With no sections, Controls stays unassigned.
			if (controls != null) {
				EUILayoutControls[] controlObjs = new EUILayoutControls[controls.Length];
				for (int i = 0; i < controls.Length; ++i) {
					controlObjs[i] = controls[i].uiObj;
					controls[i].initialise(owner, itemsById);
					controlObjs[i].initialise(owner, itemsById);
				}
				uiObj.Controls = controlObjs;
			}
		}
		
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			
			uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);
		
			uiObj.Subtitle.bind(uiObj, binder, SUBTITLE_ATTR, subtitle);
							
			if (controls != null) {
				foreach (var c in controls) {
					c.bind(binder);
				}
			}
		}
	}
}
