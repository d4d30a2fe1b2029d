/*
 * Describes a layout read from XML. initialise copies id, input parameters and the default-layout
 * flag onto the EUILayout, then builds its Controls from each controls element's model and
 * initialises them. bind binds title and subtitle and then each control group.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUILayout: _EUIElement
    {
        #region attributes
		[XmlAttribute] public string id;
		
        protected const string TITLE_ATTR = "title";
        [XmlAttribute (AttributeName = TITLE_ATTR)] public string title;

        protected const string SUBTITLE_ATTR = "subtitle";
        [XmlAttribute(AttributeName = SUBTITLE_ATTR)] public string subtitle;

        [XmlAttribute]   public string inputparameters;

        [XmlIgnore]
        public Boolean isdefaultlayout { get { return (_isDefaultLayoutText == "#true"); } }
        [XmlAttribute("isdefaultlayout")] public string _isDefaultLayoutText;
        #endregion

        [XmlElement(ElementName = "controls")]
		public _EUILayoutControls[] controls;
		
        public _EUILayout()
        {
            _uiObj = new EUILayout();
        }

        internal EUILayout uiObj { get { return _uiObj as EUILayout; } }

        internal override void initialise(IEUIExtension owner,  Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            uiObj.Id = id;
            uiObj.InputParameters = inputparameters;
            uiObj.IsDefaultLayout = isdefaultlayout;

            if (controls != null)
            {
                EUILayoutControls[] ctrls = new EUILayoutControls[controls.Length];

                // Index i in ctrls pairs with controls[i], and each description is initialised
                // before its element model.
                for (var i = 0; i < controls.Length; i++)
                {
                    ctrls[i] = controls[i].uiObj;
                    controls[i].initialise(owner, itemsById);
                    ctrls[i].initialise(owner, itemsById);
                }

                uiObj.Controls = ctrls;
            }
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            // Title and subtitle are bound before the child controls.
            uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);
            uiObj.Subtitle.bind(uiObj, binder, SUBTITLE_ATTR, subtitle);

            if (controls != null)
            {
				foreach (_EUILayoutControls control in controls)
                {
                    control.bind(binder);
                }
            }
        }
    }
}
