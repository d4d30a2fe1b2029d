/*
 * XML form of a text entry: label, value and error text are bound through the binder, while the
 * obscure-input and numeric-only flags are fixed during initialise from their attribute text.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
	public class _EUITextEntry : _EUIEnabledControl
	{
		protected const string LABEL_ATTR = "label";
		protected const string VALUE_ATTR = "value";
		protected const string ERRORTEXT_ATTR = "errortext";

		[XmlAttribute(LABEL_ATTR)]
        public string label;

		[XmlAttribute(VALUE_ATTR)]
        public string value;

		[XmlAttribute(ERRORTEXT_ATTR)]
        public string errortext;

		/// <summary>
		/// These two flags arrive as raw strings and are turned into booleans by the properties
		/// below.
		/// </summary>
		[XmlAttribute("obscureinput")]
        public string _obscureInputText;
		[XmlAttribute("numericinputonly")]
        public string _numericInputOnlyText;

		/// <summary>
		/// Only the exact text #true counts; a missing attribute, #false, true or any other text
		/// gives false.
		/// </summary>
		[XmlIgnore()]
        public bool obscureinput { get { return _obscureInputText == "#true"; } }

		[XmlIgnore()]
        public bool numericinputonly { get { return _numericInputOnlyText == "#true"; } }

		public _EUITextEntry()
		{
			_uiObj = new EUITextEntry();		
		}

		internal EUITextEntry uiObj { get { return _uiObj as EUITextEntry; } }

		internal override void initialise(IEUIExtension owner, System.Collections.Generic.Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);
			// The flags are copied once here and not bound, so the binder does not change them
			// after initialisation.
			uiObj.ObscureInput = obscureinput;
			uiObj.NumericInputOnly = numericinputonly;

		}

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.Value.bind(uiObj, binder, VALUE_ATTR, value);
            uiObj.ErrorText.bind(uiObj, binder, ERRORTEXT_ATTR, errortext);
        }
	}
}
