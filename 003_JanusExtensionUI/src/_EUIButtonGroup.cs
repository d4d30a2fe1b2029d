/*
 * Deserialises a button group from XML, where each child element's name picks its button helper
 * type, and turns it into an EUIButtonGroup. initialise builds the group's Buttons array in XML
 * order from each helper's ui object, so Buttons stays unset until it runs. bind only passes the
 * binder on to every child helper after the base binding.
 */
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// Serializer-compatible 'helper' object representing a EUIButtonGroup object
	/// </summary>
	public class _EUIButtonGroup : _EUILayoutItem
	{
		/// <summary>
		/// Each value matches an element name on buttons, so the serializer can record which
		/// element produced each entry; IncludeInSchema keeps the enum out of the schema.
		/// </summary>
		[XmlType(IncludeInSchema=false)]
		public enum ButtonControlChoice
		{
			None,
			button,
			selectorbutton_short, selectorbutton_int, selectorbutton_long, selectorbutton_ushort, selectorbutton_uint, selectorbutton_ulong, selectorbutton_float, selectorbutton_double, selectorbutton_string, selectorbutton,
		}

		internal EUIButtonGroup uiObj { get { return _uiObj as EUIButtonGroup; } }

		[XmlElement("button", typeof(_EUIButton))]
		[XmlElement("selectorbutton_short", typeof(_EUISelectorButton<short>))]			[XmlElement("selectorbutton_int", typeof(_EUISelectorButton<int>))]				[XmlElement("selectorbutton_long", typeof(_EUISelectorButton<long>))]
		[XmlElement("selectorbutton_ushort", typeof(_EUISelectorButton<ushort>))]		[XmlElement("selectorbutton_uint", typeof(_EUISelectorButton<uint>))]			[XmlElement("selectorbutton_ulong", typeof(_EUISelectorButton<ulong>))]
		[XmlElement("selectorbutton_float", typeof(_EUISelectorButton<float>))]			[XmlElement("selectorbutton_double", typeof(_EUISelectorButton<double>))]		[XmlElement("selectorbutton_string", typeof(_EUISelectorButtonString))]
		[XmlElement("selectorbutton", typeof(_EUISelectorButtonString))]
		[XmlChoiceIdentifier("_controlChoices")]
		public _EUIEnabledControl[] buttons;
		/// <summary>
		/// Filled by the serializer in step with buttons, one choice per entry, and kept out of the
		/// XML itself.
		/// </summary>
		[XmlIgnore]
		public ButtonControlChoice[] _controlChoices;


		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>Use this to just create a new _EUIButtonGroup object without parsing XML - the XmlSerializer uses this</remarks>
		public _EUIButtonGroup()
		{
			_uiObj = new EUIButtonGroup();
		}

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			if (buttons != null)
			{
				// Each helper initialises before its ui object, so fields the helper copies
				// across, such as a list button's Navigation, are set before that object
				// initialises.
				var btns = new EUIEnabledControl[buttons.Length];
				for (int i = 0; i < buttons.Length; i++)
				{
					btns[i] = buttons[i].uiObj;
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
				foreach (var button in buttons)
					button.bind(binder);
		}
	}
}
