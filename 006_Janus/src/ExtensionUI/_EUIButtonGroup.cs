/*
 * Describes a button group as read from XML. Each child element becomes a typed button
 * description, and XmlSerializer records the element name it used in _controlChoices. The
 * constructor creates the matching EUIButtonGroup element. initialise fills that element's Buttons
 * with each child's element model and initialises each one. bind passes the binder to the group
 * and then to each child.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    public class _EUIButtonGroup : _EUILayoutItem
    {
        #region Members
        /// <summary>
        /// XmlChoiceIdentifier matches these member names to element names, so renaming one breaks
        /// reading the matching element, and None is not an element name.
        /// </summary>
        [XmlType (IncludeInSchema = false)]
        public enum ButtonControlChoice
        {
            None,
            button, 
            selectorbutton_short, 
            selectorbutton_int, 
            selectorbutton_long, 
            selectorbutton_ushort, 
            selectorbutton_uint, 
            selectorbutton_ulong, 
            selectorbutton_float, 
            selectorbutton_double, 
            selectorbutton_string, 
            selectorbutton,
        }

        [XmlElement(ElementName = "button", Type = typeof(_EUIButton))]
        [XmlElement(ElementName = "selectorbutton_short", Type = typeof(_EUISelectorButton<short>))]
        [XmlElement(ElementName = "selectorbutton_int", Type = typeof(_EUISelectorButton<int>))]
        [XmlElement(ElementName = "selectorbutton_long", Type = typeof(_EUISelectorButton<long>))]
        [XmlElement(ElementName = "selectorbutton_ushort", Type = typeof(_EUISelectorButton<ushort>))]
        [XmlElement(ElementName = "selectorbutton_uint", Type = typeof(_EUISelectorButton<uint>))]
        [XmlElement(ElementName = "selectorbutton_ulong", Type = typeof(_EUISelectorButton<ulong>))]
        [XmlElement(ElementName = "selectorbutton_float", Type = typeof(_EUISelectorButton<float>))]
        [XmlElement(ElementName = "selectorbutton_double", Type = typeof(_EUISelectorButton<double>))]
        [XmlElement(ElementName = "selectorbutton_string", Type = typeof(_EUISelectorButtonString))]
        [XmlElement(ElementName = "selectorbutton", Type = typeof(_EUISelectorButtonString))]
        [XmlChoiceIdentifier("_controlChoices")]
        public _EUIEnabledControl[] buttons;

        /// <summary>
        /// Set by the serializer with one entry per entry in buttons, and excluded from the XML
        /// itself.
        /// </summary>
        [XmlIgnore]
        public ButtonControlChoice[] _controlChoices;

        #endregion

        public _EUIButtonGroup()
        {
            _uiObj = new EUIButtonGroup();
        }

        /// <summary>
        /// Is null if _uiObj was replaced by something other than an EUIButtonGroup.
        /// </summary>
        internal EUIButtonGroup uiObj { get { return _uiObj as EUIButtonGroup; } }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            
            if (buttons != null)
            {
                // Has the same length and order as buttons, so index i pairs a description with
                // its element model.
                EUIEnabledControl[] btns = new EUIEnabledControl[buttons.Length];

                for (var i = 0; i < buttons.Length; i++)
                {
                    btns[i] = buttons[i].uiObj;
                    // Initialises the description before its element model, and the group sees
                    // each button only after all of them are initialised.
                    buttons[i].initialise(owner, itemsById);
                    btns[i].initialise(owner, itemsById);
                }

                uiObj.Buttons = btns;
            }
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            if (buttons != null)
            {
                // Runs after the group's own base binding, in document order.
                foreach (_EUIEnabledControl control in buttons)
                {
                    control.bind(binder);
                }
            }
        }
    }
}
