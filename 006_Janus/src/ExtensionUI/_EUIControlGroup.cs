/*
 * XML-deserialised builder for a group of controls. XmlSerializer fills controls from child
 * elements, choosing each item's builder type by element name, and records the name it used in the
 * parallel _controlChoices array. initialise then builds the runtime EUIControlGroup's Controls
 * array from each builder's uiObj, initialising the builder and then the runtime object, and bind
 * walks the same builders so every child is bound under the same binder.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class _EUIControlGroup : _EUILayoutItem
	{
		/// <summary>
		/// Each element name maps to one builder type; unsuffixed names default to the int variant
		/// and selectorbutton to the string one, so &lt;toggleslider&gt; and
		/// &lt;toggleslider_int&gt; both give _EUIToggleSlider&lt;int&gt;. Because names share
		/// types, XmlChoiceIdentifier is needed to tell them apart, and every name here must have a
		/// GroupControlChoice member spelled the same. A new control needs both an attribute here
		/// and an enum member.
		/// </summary>
		[XmlElement("radialgauge_int", typeof(_EUIRadialGauge<int>))]
		[XmlElement("statusandbutton", typeof(_EUIStatusAndButton))]
		[XmlElement("statusandnavigation", typeof(_EUIStatusAndNavigation))]
		[XmlElement("toggleslider_short", typeof(_EUIToggleSlider<short>))]
		[XmlElement("toggleslider_int", typeof(_EUIToggleSlider<int>))]
		[XmlElement("toggleslider_long", typeof(_EUIToggleSlider<long>))]
		[XmlElement("toggleslider_ushort", typeof(_EUIToggleSlider<ushort>))]
		[XmlElement("toggleslider_uint", typeof(_EUIToggleSlider<uint>))]
		[XmlElement("toggleslider_ulong", typeof(_EUIToggleSlider<ulong>))]
		[XmlElement("toggleslider_float", typeof(_EUIToggleSlider<float>))]
		[XmlElement("toggleslider_double", typeof(_EUIToggleSlider<double>))]
		[XmlElement("toggleslider", typeof(_EUIToggleSlider<int>))]
		[XmlElement("raiselowerwithtext_short", typeof(_EUIRaiseLowerWithText<short>))]
		[XmlElement("raiselowerwithtext_int", typeof(_EUIRaiseLowerWithText<int>))]
		[XmlElement("raiselowerwithtext_long", typeof(_EUIRaiseLowerWithText<long>))]
		[XmlElement("raiselowerwithtext_ushort", typeof(_EUIRaiseLowerWithText<ushort>))]
		[XmlElement("raiselowerwithtext_uint", typeof(_EUIRaiseLowerWithText<uint>))]
		[XmlElement("raiselowerwithtext_ulong", typeof(_EUIRaiseLowerWithText<ulong>))]
		[XmlElement("raiselowerwithtext_float", typeof(_EUIRaiseLowerWithText<float>))]
		[XmlElement("raiselowerwithtext_double", typeof(_EUIRaiseLowerWithText<double>))]
		[XmlElement("raiselowerwithtext", typeof(_EUIRaiseLowerWithText<int>))]
		[XmlElement("radialgauge_short", typeof(_EUIRadialGauge<short>))]
		[XmlElement("thermostat_double", typeof(_EUIThermostat<double>))]
		[XmlElement("toggle", typeof(_EUIToggle))]
		[XmlElement("radialgauge_ushort", typeof(_EUIRadialGauge<ushort>))]
		[XmlElement("radialgauge_uint", typeof(_EUIRadialGauge<uint>))]
		[XmlElement("radialgauge_ulong", typeof(_EUIRadialGauge<ulong>))]
		[XmlElement("radialgauge_float", typeof(_EUIRadialGauge<float>))]
		[XmlElement("radialgauge_double", typeof(_EUIRadialGauge<double>))]
		[XmlElement("radialgauge", typeof(_EUIRadialGauge<int>))]
		[XmlElement("buttongroup", typeof(_EUIButtonGroup))]
		[XmlElement("button", typeof(_EUIButton))]
		[XmlElement("selectorbutton_short", typeof(_EUISelectorButton<short>))]
		[XmlElement("selectorbutton_int", typeof(_EUISelectorButton<int>))]
		[XmlElement("selectorbutton_long", typeof(_EUISelectorButton<long>))]
		[XmlElement("selectorbutton_ushort", typeof(_EUISelectorButton<ushort>))]
		[XmlElement("selectorbutton_uint", typeof(_EUISelectorButton<uint>))]
		[XmlElement("selectorbutton_ulong", typeof(_EUISelectorButton<ulong>))]
		[XmlElement("selectorbutton_float", typeof(_EUISelectorButton<float>))]
		[XmlElement("selectorbutton_double", typeof(_EUISelectorButton<double>))]
		[XmlElement("selectorbutton_string", typeof(_EUISelectorButtonString))]
		[XmlElement("selectorbutton", typeof(_EUISelectorButtonString))]
		[XmlElement("listbutton", typeof(_EUIListButton))]
		[XmlElement("dpad", typeof(_EUIDPad))]
		[XmlElement("keypad", typeof(_EUIKeypad))]
		[XmlElement("thermostat_short", typeof(_EUIThermostat<short>))]
		[XmlElement("thermostat_int", typeof(_EUIThermostat<int>))]
		[XmlElement("segmentedslider", typeof(_EUISegmentedSlider<int>))]
		[XmlElement("thermostat_ushort", typeof(_EUIThermostat<ushort>))]
		[XmlElement("thermostat_uint", typeof(_EUIThermostat<uint>))]
		[XmlElement("thermostat_ulong", typeof(_EUIThermostat<ulong>))]
		[XmlElement("thermostat_float", typeof(_EUIThermostat<float>))]
		[XmlElement("radialgauge_long", typeof(_EUIRadialGauge<long>))]
		[XmlElement("thermostat", typeof(_EUIThermostat<int>))]
		[XmlElement("textentry", typeof(_EUITextEntry))]
		[XmlElement("textdisplay", typeof(_EUITextDisplay))]
		[XmlElement("checkbox", typeof(_EUICheckbox))]
		[XmlElement("thermostat_long", typeof(_EUIThermostat<long>))]
		[XmlChoiceIdentifier("_controlChoices")]
		[XmlElement("segmentedslider_short", typeof(_EUISegmentedSlider<short>))]
		[XmlElement("segmentedslider_int", typeof(_EUISegmentedSlider<int>))]
		[XmlElement("segmentedslider_long", typeof(_EUISegmentedSlider<long>))]
		[XmlElement("segmentedslider_ushort", typeof(_EUISegmentedSlider<ushort>))]
		[XmlElement("segmentedslider_uint", typeof(_EUISegmentedSlider<uint>))]
		[XmlElement("segmentedslider_ulong", typeof(_EUISegmentedSlider<ulong>))]
		[XmlElement("segmentedslider_float", typeof(_EUISegmentedSlider<float>))]
		[XmlElement("segmentedslider_double", typeof(_EUISegmentedSlider<double>))]
		public _EUILayoutItem[] controls;
		/// <summary>
		/// Filled by the serializer with one entry per item in controls, at the same index: a
		/// &lt;toggleslider_int&gt; at index 2 puts GroupControlChoice.toggleslider_int at index 2.
		/// XmlIgnore keeps it from being read or written as an element of its own.
		/// </summary>
		[XmlIgnore]
		public GroupControlChoice[] _controlChoices;

		/// <summary>
		/// IncludeInSchema = false keeps the enum out of generated XML schema; the serializer
		/// matches its member names, not their order, against element names.
		/// </summary>
		[XmlType(IncludeInSchema = false)]
		public enum GroupControlChoice
		{
			/// <summary>
			/// None has no XmlElement above, so no child element maps to it.
			/// </summary>
			None,
			segmentedslider_short,
			segmentedslider_int,
			segmentedslider_long,
			segmentedslider_ushort,
			segmentedslider_uint,
			segmentedslider_ulong,
			segmentedslider_float,
			segmentedslider_double,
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
		/// The runtime group exists from construction; initialise later fills its Controls.
		/// </summary>
		public _EUIControlGroup()
		{
			this._uiObj = new EUIControlGroup();
		}
		/// <summary>
		/// Typed view of the base _uiObj; the as-cast gives null if _uiObj holds another type.
		/// </summary>
		internal EUIControlGroup uiObj
		{
			get { return this._uiObj as EUIControlGroup; }
		}

		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);

			if (this.controls != null)
			{
				// Builds a runtime array parallel to controls, where index i holds
				// controls[i].uiObj. The builder is initialised before its runtime object, so any
				// values a builder copies onto its uiObj (as the status builders do with
				// Navigation) are in place when the runtime object initialises. A null controls
				// array leaves Controls unset.
				EUILayoutItem[] controlObjs = new EUILayoutItem[this.controls.Length];
				for (int i = 0; i < this.controls.Length; ++i)
				{
					controlObjs[i] = this.controls[i].uiObj;
					this.controls[i].initialise(owner, itemsById);
					controlObjs[i].initialise(owner, itemsById);
				}
				this.uiObj.Controls = controlObjs;
			}
		}
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);

			if (this.controls != null)
			{
				// Binding recurses into every child builder after the group's own base bind.
				foreach (_EUILayoutItem control in this.controls)
				{
					control.bind(binder);
				}
			}
		}
	}
}
