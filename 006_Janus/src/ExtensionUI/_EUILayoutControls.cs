/*
 * XML-serialised list of the controls inside a layout. The serializer picks each child's
 * definition class from its element name and records which name was used. initialise walks the
 * children in order, collects each runtime object into a new array, initialises the definition and
 * then its runtime object, and publishes the array as Controls. bind passes the binder to every
 * child definition in the same order.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using System.Xml.Serialization;
using Newtonsoft.Json; 

namespace Janus.ExtensionUI
{
	/// <summary>
	/// The attribute list on controls picks each child's class by element name. Generic controls
	/// have one name per value type from short to double. The bare names segmentedslider,
	/// toggleslider, raiselowerwithtext, radialgauge and thermostat map to the int form, and
	/// selectorbutton maps to the same class as selectorbutton_string. Because one class can sit
	/// under two names, the serializer stores the name used for each entry in _controlChoices,
	/// index for index with controls; that field is never read or written as its own element. A new
	/// control type needs both an element attribute and an enum member spelled exactly like the
	/// element name.
	/// </summary>
	public class _EUILayoutControls : _EUIElement
	{
        /// <remarks/>
        [XmlIgnoreAttribute()]
        public LayoutControlChoice[] _controlChoices;

        /// <remarks/>
        [XmlElementAttribute("checkbox", typeof(_EUICheckbox))]
        [XmlElementAttribute("controlgroup", typeof(_EUIControlGroup))]
        [XmlElementAttribute("subheader", typeof(_EUISubHeader))]
        [XmlElementAttribute("segmentedslider_short", typeof(_EUISegmentedSlider<short>))]
        [XmlElementAttribute("segmentedslider_int", typeof(_EUISegmentedSlider<int>))]
        [XmlElementAttribute("segmentedslider_long", typeof(_EUISegmentedSlider<long>))]
        [XmlElementAttribute("segmentedslider_ushort", typeof(_EUISegmentedSlider<ushort>))]
        [XmlElementAttribute("segmentedslider_uint", typeof(_EUISegmentedSlider<uint>))]
        [XmlElementAttribute("segmentedslider_ulong", typeof(_EUISegmentedSlider<ulong>))]
        [XmlElementAttribute("segmentedslider_float", typeof(_EUISegmentedSlider<float>))]
        [XmlElementAttribute("segmentedslider_double", typeof(_EUISegmentedSlider<double>))]
        [XmlElementAttribute("segmentedslider", typeof(_EUISegmentedSlider<int>))]
        [XmlElementAttribute("toggle", typeof(_EUIToggle))]
        [XmlElementAttribute("statusandbutton", typeof(_EUIStatusAndButton))]
        [XmlElementAttribute("statusandnavigation", typeof(_EUIStatusAndNavigation))]

        [XmlElementAttribute("toggleslider_short", typeof(_EUIToggleSlider<short>))]
        [XmlElementAttribute("toggleslider_int", typeof(_EUIToggleSlider<int>))]
        [XmlElementAttribute("toggleslider_long", typeof(_EUIToggleSlider<long>))]
        [XmlElementAttribute("toggleslider_ushort", typeof(_EUIToggleSlider<ushort>))]
        [XmlElementAttribute("toggleslider_uint", typeof(_EUIToggleSlider<uint>))]
        [XmlElementAttribute("toggleslider_ulong", typeof(_EUIToggleSlider<ulong>))]
        [XmlElementAttribute("toggleslider_float", typeof(_EUIToggleSlider<float>))]
        [XmlElementAttribute("toggleslider_double", typeof(_EUIToggleSlider<double>))]
        [XmlElementAttribute("toggleslider", typeof(_EUIToggleSlider<int>))]
        [XmlElementAttribute("raiselowerwithtext_short", typeof(_EUIRaiseLowerWithText<short>))]
        [XmlElementAttribute("raiselowerwithtext_int", typeof(_EUIRaiseLowerWithText<int>))]
        [XmlElementAttribute("raiselowerwithtext_long", typeof(_EUIRaiseLowerWithText<long>))]
        [XmlElementAttribute("raiselowerwithtext_ushort", typeof(_EUIRaiseLowerWithText<ushort>))]
        [XmlElementAttribute("raiselowerwithtext_uint", typeof(_EUIRaiseLowerWithText<uint>))]
        [XmlElementAttribute("raiselowerwithtext_ulong", typeof(_EUIRaiseLowerWithText<ulong>))]
        [XmlElementAttribute("raiselowerwithtext_float", typeof(_EUIRaiseLowerWithText<float>))]
        [XmlElementAttribute("raiselowerwithtext_double", typeof(_EUIRaiseLowerWithText<double>))]
        [XmlElementAttribute("raiselowerwithtext", typeof(_EUIRaiseLowerWithText<int>))]
        [XmlElementAttribute("radialgauge_short", typeof(_EUIRadialGauge<short>))]
        [XmlElementAttribute("radialgauge_int", typeof(_EUIRadialGauge<int>))]
        [XmlElementAttribute("radialgauge_long", typeof(_EUIRadialGauge<long>))]
        [XmlElementAttribute("radialgauge_ushort", typeof(_EUIRadialGauge<ushort>))]
        [XmlElementAttribute("radialgauge_uint", typeof(_EUIRadialGauge<uint>))]
        [XmlElementAttribute("radialgauge_ulong", typeof(_EUIRadialGauge<ulong>))]
        [XmlElementAttribute("radialgauge_float", typeof(_EUIRadialGauge<float>))]
        [XmlElementAttribute("radialgauge_double", typeof(_EUIRadialGauge<double>))]
        [XmlElementAttribute("radialgauge", typeof(_EUIRadialGauge<int>))]
        [XmlElementAttribute("buttongroup", typeof(_EUIButtonGroup))]
        [XmlElementAttribute("button", typeof(_EUIButton))]
        [XmlElementAttribute("selectorbutton_short", typeof(_EUISelectorButton<short>))]
        [XmlElementAttribute("selectorbutton_int", typeof(_EUISelectorButton<int>))]
        [XmlElementAttribute("selectorbutton_long", typeof(_EUISelectorButton<long>))]
        [XmlElementAttribute("selectorbutton_ushort", typeof(_EUISelectorButton<ushort>))]
        [XmlElementAttribute("selectorbutton_uint", typeof(_EUISelectorButton<uint>))]
        [XmlElementAttribute("selectorbutton_ulong", typeof(_EUISelectorButton<ulong>))]
        [XmlElementAttribute("selectorbutton_float", typeof(_EUISelectorButton<float>))]
        [XmlElementAttribute("selectorbutton_double", typeof(_EUISelectorButton<double>))]
        [XmlElementAttribute("selectorbutton_string", typeof(_EUISelectorButtonString))]
        [XmlElementAttribute("selectorbutton", typeof(_EUISelectorButtonString))]
        [XmlElementAttribute("listbutton", typeof(_EUIListButton))]
        [XmlElementAttribute("dpad", typeof(_EUIDPad))]
        [XmlElementAttribute("keypad", typeof(_EUIKeypad))]
        [XmlElementAttribute("thermostat_short", typeof(_EUIThermostat<short>))]
        [XmlElementAttribute("thermostat_int", typeof(_EUIThermostat<int>))]
        [XmlElementAttribute("thermostat_long", typeof(_EUIThermostat<long>))]
        [XmlElementAttribute("thermostat_ushort", typeof(_EUIThermostat<ushort>))]
        [XmlElementAttribute("thermostat_uint", typeof(_EUIThermostat<uint>))]
        [XmlElementAttribute("thermostat_ulong", typeof(_EUIThermostat<ulong>))]
        [XmlElementAttribute("thermostat_float", typeof(_EUIThermostat<float>))]
        [XmlElementAttribute("thermostat_double", typeof(_EUIThermostat<double>))]
        [XmlElementAttribute("textentry", typeof(_EUITextEntry))]
        [XmlElementAttribute("textdisplay", typeof(_EUITextDisplay))]
        [XmlElementAttribute("thermostat", typeof(_EUIThermostat<int>))]
        [XmlChoiceIdentifierAttribute("_controlChoices")]

        public _EUILayoutItem[] controls;

        /// <remarks/>
        [XmlTypeAttribute(IncludeInSchema = false)]
        public enum LayoutControlChoice
        {

            /// <remarks/>
            None,

            /// <remarks/>
            controlgroup,

            /// <remarks/>
            subheader,

            /// <remarks/>
            segmentedslider_short,

            /// <remarks/>
            segmentedslider_int,

            /// <remarks/>
            segmentedslider_long,

            /// <remarks/>
            segmentedslider_ushort,

            /// <remarks/>
            segmentedslider_uint,

            /// <remarks/>
            segmentedslider_ulong,

            /// <remarks/>
            segmentedslider_float,

            /// <remarks/>
            segmentedslider_double,

            /// <remarks/>
            segmentedslider,

            /// <remarks/>
            toggle,

            /// <remarks/>
            statusandbutton,

            /// <remarks/>
            statusandnavigation,

            /// <remarks/>
            toggleslider_short,

            /// <remarks/>
            toggleslider_int,

            /// <remarks/>
            toggleslider_long,

            /// <remarks/>
            toggleslider_ushort,

            /// <remarks/>
            toggleslider_uint,

            /// <remarks/>
            toggleslider_ulong,

            /// <remarks/>
            toggleslider_float,

            /// <remarks/>
            toggleslider_double,

            /// <remarks/>
            toggleslider,

            /// <remarks/>
            raiselowerwithtext_short,

            /// <remarks/>
            raiselowerwithtext_int,

            /// <remarks/>
            raiselowerwithtext_long,

            /// <remarks/>
            raiselowerwithtext_ushort,

            /// <remarks/>
            raiselowerwithtext_uint,

            /// <remarks/>
            raiselowerwithtext_ulong,

            /// <remarks/>
            raiselowerwithtext_float,

            /// <remarks/>
            raiselowerwithtext_double,

            /// <remarks/>
            raiselowerwithtext,

            /// <remarks/>
            radialgauge_short,

            /// <remarks/>
            radialgauge_int,

            /// <remarks/>
            radialgauge_long,

            /// <remarks/>
            radialgauge_ushort,

            /// <remarks/>
            radialgauge_uint,

            /// <remarks/>
            radialgauge_ulong,

            /// <remarks/>
            radialgauge_float,

            /// <remarks/>
            radialgauge_double,

            /// <remarks/>
            radialgauge,

            /// <remarks/>
            buttongroup,

            /// <remarks/>
            button,

            /// <remarks/>
            selectorbutton_short,

            /// <remarks/>
            selectorbutton_int,

            /// <remarks/>
            selectorbutton_long,

            /// <remarks/>
            selectorbutton_ushort,

            /// <remarks/>
            selectorbutton_uint,

            /// <remarks/>
            selectorbutton_ulong,

            /// <remarks/>
            selectorbutton_float,

            /// <remarks/>
            selectorbutton_double,

            /// <remarks/>
            selectorbutton_string,

            /// <remarks/>
            selectorbutton,

            /// <remarks/>
            listbutton,

            /// <remarks/>
            dpad,

            /// <remarks/>
            keypad,

            /// <remarks/>
            thermostat_short,

            /// <remarks/>
            thermostat_int,

            /// <remarks/>
            thermostat_long,

            /// <remarks/>
            thermostat_ushort,

            /// <remarks/>
            thermostat_uint,

            /// <remarks/>
            thermostat_ulong,

            /// <remarks/>
            thermostat_float,

            /// <remarks/>
            thermostat_double,

            /// <remarks/>
            thermostat,

            /// <remarks/>
            textentry,

            /// <remarks/>
            textdisplay,

            /// <remarks/>
            checkbox,
        }

		// Runtime-side cache
		public _EUILayoutControls()
		{
			// The runtime layout object exists from construction, so uiObj is usable before any
			// child is known. Enum order is irrelevant to the mapping: checkbox comes first among
			// the elements but last in the enum. None has no element and is only the enum default.
			_uiObj = new EUILayoutControls();
		}

		/// <summary>
		/// Typed view of the object created in the constructor; initialise uses it to publish the
		/// children.
		/// </summary>
		internal EUILayoutControls uiObj
		{
			get { return _uiObj as EUILayoutControls; }
		}

		// Runtime bits
		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			// Base initialisation of this layout runs before any child is touched.
			base.initialise(owner, itemsById);
			// When controls is null, no array is built and Controls is never assigned.
			if (controls != null)
			{
				// The array is sized to match controls, so subuis[i] always holds the runtime
				// object of controls[i]. For example, three child elements give three slots, and
				// slot 1 holds the second child's runtime object.
				var subuis = new EUILayoutItem[controls.Length];
				// An index loop rather than foreach, because the same i addresses both arrays.
				for (int i = 0; i < controls.Length; ++i)
				{
					// Read before the two calls below; both calls then work on this same object,
					// provided the definition does not replace it.
					subuis[i] = controls[i].uiObj;
					// The definition goes first, copying its XML-only values onto the runtime
					// object; _EUIButton copies navigation here, for example.
					controls[i].initialise(owner, itemsById);
					// Then the runtime object initialises itself. An EUIControl stores itself in
					// itemsById under its Id, and a later child with the same Id replaces it. An
					// EUIButtonGroup also initialises and registers each of its buttons.
					subuis[i].initialise(owner, itemsById);
				}
				// Published only after every child has initialised; if any child throws, Controls
				// keeps whatever it held before.
				uiObj.Controls = subuis;
			}
		}

		/// <summary>
		/// Binding walks the definitions, not the runtime objects; each child's bind attaches its
		/// attributes and actions to the binder against its own runtime object.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			// The layout's own binding happens before any child binds.
			base.bind(binder);
			// The same null guard as in initialise, so a layout with no children binds only
			// itself.
			if (controls != null)
			{
				foreach (_EUILayoutItem controlIter in controls)
				{
					// Children bind in XML order, the same order their runtime objects hold in
					// Controls.
					controlIter.bind(binder);
				}
			}
		}
	}
}
