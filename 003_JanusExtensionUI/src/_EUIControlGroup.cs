/*
 * XML-side group of controls. XmlSerializer reads each child element into the controls array,
 * picking the wrapper type from the element name and recording that name in _controlChoices at the
 * same index. initialise gathers each child's runtime object into the group's Controls array and
 * initialises both sides of every child. bind passes the binder down to every child after the
 * group's own attributes.
 */
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections.Generic;
using Janus.Debug;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Being an _EUILayoutItem itself, a group can stand wherever layout items are expected, and it
	/// holds its children as that base type.
	/// </summary>
	public class _EUIControlGroup : _EUILayoutItem
	{
		/// <summary>
		/// Member names must match the ElementName values below exactly, because the serializer
		/// records which name it read by picking the enum member of that name. IncludeInSchema
		/// false keeps the enum out of generated schemas.
		/// </summary>
		[XmlType(IncludeInSchema = false)]
		public enum GroupControlChoice {
			None,
			segmentedslider_short,
			segmentedslider_int,
			segmentedslider_long,
			segmentedslider_ushort,
			segmentedslider_uint,
			segmentedslider_ulong,
			segmentedslider_float,
			segmentedslider_double,
			/// <summary>
			/// Suffixless names are aliases: segmentedslider, toggleslider, raiselowerwithtext,
			/// radialgauge and thermostat map to the int variant, and selectorbutton maps to the
			/// string variant.
			/// </summary>
			segmentedslider,
			toggle,
			statusandbutton,
			statusandnavigation,
			toggleslider_short,
			toggleslider_int,
			toggleslider_long,
			toggleslider_ushort,
			toggleslider_uint,
			toggleslider_ulong,
			toggleslider_float,
			toggleslider_double,
			toggleslider,
			raiselowerwithtext_short,
			raiselowerwithtext_int,
			raiselowerwithtext_long,
			raiselowerwithtext_ushort,
			raiselowerwithtext_uint,
			raiselowerwithtext_ulong,
			raiselowerwithtext_float,
			raiselowerwithtext_double,
			raiselowerwithtext,
			radialgauge_short,
			radialgauge_int,
			radialgauge_long,
			radialgauge_ushort,
			radialgauge_uint,
			radialgauge_ulong,
			radialgauge_float,
			radialgauge_double,
			radialgauge,
			buttongroup,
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
			listbutton,
			dpad,
			keypad,
			thermostat_short,
			thermostat_int,
			thermostat_long,
			thermostat_ushort,
			thermostat_uint,
			thermostat_ulong,
			thermostat_float,
			thermostat_double,
			thermostat,
			textentry,
			textdisplay,
			checkbox
		}
		
		/// <summary>
		/// Each element name maps to one wrapper type, and the suffix picks the type argument, so
		/// &lt;radialgauge_float&gt; yields _EUIRadialGauge&lt;float&gt;. Several names share a
		/// type: segmentedslider_int and segmentedslider both give _EUISegmentedSlider&lt;int&gt;.
		/// The type alone therefore cannot tell which name was read. XmlChoiceIdentifier ties each
		/// item to its entry in _controlChoices, which must have the same length and order when
		/// writing back.
		/// </summary>
		[XmlElement(typeof(_EUISegmentedSlider<short>), ElementName = "segmentedslider_short")]
		[XmlElement(typeof(_EUISegmentedSlider<int>), ElementName = "segmentedslider_int")]
		[XmlElement(typeof(_EUISegmentedSlider<long>), ElementName = "segmentedslider_long")]
		[XmlElement(typeof(_EUISegmentedSlider<ushort>), ElementName = "segmentedslider_ushort")]
		[XmlElement(typeof(_EUISegmentedSlider<uint>), ElementName = "segmentedslider_uint")]
		[XmlElement(typeof(_EUISegmentedSlider<ulong>), ElementName = "segmentedslider_ulong")]
		[XmlElement(typeof(_EUISegmentedSlider<float>), ElementName = "segmentedslider_float")]
		[XmlElement(typeof(_EUISegmentedSlider<double>), ElementName = "segmentedslider_double")]
		[XmlElement(typeof(_EUISegmentedSlider<int>), ElementName = "segmentedslider")]
		[XmlElement(typeof(_EUIToggle), ElementName = "toggle")]
		[XmlElement(typeof(_EUIStatusAndButton), ElementName = "statusandbutton")]
		[XmlElement(typeof(_EUIStatusAndNavigation), ElementName = "statusandnavigation")]
		[XmlElement(typeof(_EUIToggleSlider<short>), ElementName = "toggleslider_short")]
		[XmlElement(typeof(_EUIToggleSlider<int>), ElementName = "toggleslider_int")]
		[XmlElement(typeof(_EUIToggleSlider<long>), ElementName = "toggleslider_long")]
		[XmlElement(typeof(_EUIToggleSlider<ushort>), ElementName = "toggleslider_ushort")]
		[XmlElement(typeof(_EUIToggleSlider<uint>), ElementName = "toggleslider_uint")]
		[XmlElement(typeof(_EUIToggleSlider<ulong>), ElementName = "toggleslider_ulong")]
		[XmlElement(typeof(_EUIToggleSlider<float>), ElementName = "toggleslider_float")]
		[XmlElement(typeof(_EUIToggleSlider<double>), ElementName = "toggleslider_double")]
		[XmlElement(typeof(_EUIToggleSlider<int>), ElementName = "toggleslider")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<short>), ElementName = "raiselowerwithtext_short")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<int>), ElementName = "raiselowerwithtext_int")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<long>), ElementName = "raiselowerwithtext_long")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<ushort>), ElementName = "raiselowerwithtext_ushort")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<uint>), ElementName = "raiselowerwithtext_uint")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<ulong>), ElementName = "raiselowerwithtext_ulong")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<float>), ElementName = "raiselowerwithtext_float")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<double>), ElementName = "raiselowerwithtext_double")]
		[XmlElement(typeof(_EUIRaiseLowerWithText<int>), ElementName = "raiselowerwithtext")]
		[XmlElement(typeof(_EUIRadialGauge<short>), ElementName = "radialgauge_short")]
		[XmlElement(typeof(_EUIRadialGauge<int>), ElementName = "radialgauge_int")]
		[XmlElement(typeof(_EUIRadialGauge<long>), ElementName = "radialgauge_long")]
		[XmlElement(typeof(_EUIRadialGauge<ushort>), ElementName = "radialgauge_ushort")]
		[XmlElement(typeof(_EUIRadialGauge<uint>), ElementName = "radialgauge_uint")]
		[XmlElement(typeof(_EUIRadialGauge<ulong>), ElementName = "radialgauge_ulong")]
		[XmlElement(typeof(_EUIRadialGauge<float>), ElementName = "radialgauge_float")]
		[XmlElement(typeof(_EUIRadialGauge<double>), ElementName = "radialgauge_double")]
		[XmlElement(typeof(_EUIRadialGauge<int>), ElementName = "radialgauge")]
		[XmlElement(typeof(_EUIButtonGroup), ElementName = "buttongroup")]
		[XmlElement(typeof(_EUIButton), ElementName = "button")]
		[XmlElement(typeof(_EUISelectorButton<short>), ElementName = "selectorbutton_short")]
		[XmlElement(typeof(_EUISelectorButton<int>), ElementName = "selectorbutton_int")]
		[XmlElement(typeof(_EUISelectorButton<long>), ElementName = "selectorbutton_long")]
		[XmlElement(typeof(_EUISelectorButton<ushort>), ElementName = "selectorbutton_ushort")]
		[XmlElement(typeof(_EUISelectorButton<uint>), ElementName = "selectorbutton_uint")]
		[XmlElement(typeof(_EUISelectorButton<ulong>), ElementName = "selectorbutton_ulong")]
		[XmlElement(typeof(_EUISelectorButton<float>), ElementName = "selectorbutton_float")]
		[XmlElement(typeof(_EUISelectorButton<double>), ElementName = "selectorbutton_double")]
		[XmlElement(typeof(_EUISelectorButtonString), ElementName = "selectorbutton_string")]
		[XmlElement(typeof(_EUISelectorButtonString), ElementName = "selectorbutton")]
		[XmlElement(typeof(_EUIListButton), ElementName = "listbutton")]
		[XmlElement(typeof(_EUIDPad), ElementName = "dpad")]
		[XmlElement(typeof(_EUIKeypad), ElementName = "keypad")]
		[XmlElement(typeof(_EUIThermostat<short>), ElementName = "thermostat_short")]
		[XmlElement(typeof(_EUIThermostat<int>), ElementName = "thermostat_int")]
		[XmlElement(typeof(_EUIThermostat<long>), ElementName = "thermostat_long")]
		[XmlElement(typeof(_EUIThermostat<ushort>), ElementName = "thermostat_ushort")]
		[XmlElement(typeof(_EUIThermostat<uint>), ElementName = "thermostat_uint")]
		[XmlElement(typeof(_EUIThermostat<ulong>), ElementName = "thermostat_ulong")]
		[XmlElement(typeof(_EUIThermostat<float>), ElementName = "thermostat_float")]
		[XmlElement(typeof(_EUIThermostat<double>), ElementName = "thermostat_double")]
		[XmlElement(typeof(_EUIThermostat<int>), ElementName = "thermostat")]
		[XmlElement(typeof(_EUITextEntry), ElementName = "textentry")]
		[XmlElement(typeof(_EUITextDisplay), ElementName = "textdisplay")]
		[XmlElement(typeof(_EUICheckbox), ElementName = "checkbox")]
		[XmlChoiceIdentifier("_controlChoices")]
		public _EUILayoutItem[] controls;
		
		/// <summary>
		/// Holds one enum entry per item of controls, in the same order. XmlIgnore keeps it from
		/// being treated as an element or attribute of its own.
		/// </summary>
		[XmlIgnore]
		public GroupControlChoice[] _controlChoices;
		
		public _EUIControlGroup()
		{
			// The runtime group is created up front, so uiObj has an object to cast before
			// initialise or bind run.
			_uiObj = new EUIControlGroup();
		}
		
		internal EUIControlGroup uiObj {
			get { return (_uiObj as EUIControlGroup); }
		}
		
		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			
			
			// A group with no child elements leaves controls null, and then Controls on the
			// runtime group is not assigned at all.
			if (controls != null) {
				EUILayoutItem[] controlObjs = new EUILayoutItem[controls.Length];
				// Example: a toggle followed by a checkbox gives a two-element Controls array with
				// the toggle's runtime object first.
				for (int i = 0; i < controls.Length; ++i) {
					// Each runtime object sits at the same index as its wrapper, so Controls keeps
					// the XML order.
					controlObjs[i] = controls[i].uiObj;
					// The wrapper is initialised before its runtime object, so wrapper steps such
					// as copying an id (as _EUIAlert and _EUILayout do) run first.
					controls[i].initialise(owner, itemsById);
					controlObjs[i].initialise(owner, itemsById);
				}
				uiObj.Controls = controlObjs;
			}
			
			
		}
		
		/// <summary>
		/// Binding recurses depth first: the group's own attributes go through base.bind, then each
		/// child is bound in XML order. Nothing further happens for a group without children.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			
			if (controls != null) {
				foreach (var c in controls) {
					c.bind(binder);
				}
			}
		}
	}
}
