/*
 * Describes a thermostat read from XML with a numeric type T. Twelve attributes are kept as raw
 * text: an icon, a title, heat, cool and auto setpoints, three mode-enabled flags, a mode icon,
 * the current temperature with its label, and the units. The constructor creates an
 * EUIThermostat<T>. bind hands each raw text and its XML attribute name to the matching attribute
 * on that element. Each attribute's own bind override decides how the text becomes a value.
 */
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// The constraints limit T to value types, matching the typed attributes on
    /// EUIThermostat&lt;T&gt;.
    /// </summary>
    public class _EUIThermostat<T> : _EUIEnabledControl where T : struct, IConvertible, IComparable, IComparable<T>, IEquatable<T>, IFormattable
    { 
        #region attributes

        /// <summary>
        /// Each constant serves as both the XML attribute name and the name passed to bind, so one
        /// edit keeps the XML and the binding in step.
        /// </summary>
        protected const string TOPLEFTICON_ATTR = "toplefticon";
        [XmlAttribute(AttributeName = TOPLEFTICON_ATTR)] public string toplefticon;

        protected const string TITLE_ATTR = "title";
        [XmlAttribute(AttributeName = TITLE_ATTR)] public string title;

        /// <summary>
        /// The setpoint attributes hold raw text until bind hands them to the element.
        /// </summary>
        protected const string SETPOINTHEAT_ATTR = "setpointheat";
        [XmlAttribute(AttributeName = SETPOINTHEAT_ATTR)] public string setpointheat;

        protected const string SETPOINTCOOL_ATTR = "setpointcool";
        [XmlAttribute(AttributeName = SETPOINTCOOL_ATTR)] public string setpointcool;

        protected const string SETPOINTAUTO_ATTR = "setpointauto";
        [XmlAttribute(AttributeName = SETPOINTAUTO_ATTR)] public string setpointauto;

        /// <summary>
        /// The mode-enabled flags are also read as text, and their bind targets decide how that
        /// text is interpreted.
        /// </summary>
        protected const string HEATMODEENABLED_ATTR = "heatmodeenabled";
        [XmlAttribute(AttributeName = HEATMODEENABLED_ATTR)] public string heatmodeenabled;

        protected const string COOLMODEENABLED_ATTR = "coolmodeenabled";
        [XmlAttribute(AttributeName = COOLMODEENABLED_ATTR)] public string coolmodeenabled;

        protected const string AUTOMODEENABLED_ATTR = "automodeenabled";
        [XmlAttribute(AttributeName = AUTOMODEENABLED_ATTR)] public string automodeenabled;

        protected const string MODEICON_ATTR = "modeicon";
        [XmlAttribute(AttributeName = MODEICON_ATTR)] public string modeicon;

        protected const string CURRENTTEMPERATURE_ATTR = "currenttemperature";
        [XmlAttribute(AttributeName = CURRENTTEMPERATURE_ATTR)] public string currenttemperature;

        protected const string CURRENTTEMPERATURELABEL_ATTR = "currenttemperaturelabel";
        [XmlAttribute(AttributeName = CURRENTTEMPERATURELABEL_ATTR)] public string currenttemperaturelabel;

        protected const string TEMPERATUREUNITS_ATTR = "temperatureunits";
        [XmlAttribute(AttributeName = TEMPERATUREUNITS_ATTR)] public string temperatureunits;
        #endregion


        public _EUIThermostat()
        {
            _uiObj = new EUIThermostat<T>();
        }

        /// <summary>
        /// Is null if _uiObj holds anything other than an EUIThermostat&lt;T&gt; of the same T.
        /// </summary>
        internal EUIThermostat<T> uiObj { get { return _uiObj as EUIThermostat<T>; } }

        internal override void bind(_IEUIBinder binder)
        {
            // The base binding runs before any thermostat attribute is bound.
            base.bind(binder);
          
            uiObj.TopLeftIcon.bind(uiObj, binder, TOPLEFTICON_ATTR, toplefticon);

            uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);

            // The three setpoints are bound one after another in heat, cool, auto order, each with
            // its own attribute name.
            uiObj.SetpointHeat.bind(uiObj, binder, SETPOINTHEAT_ATTR, setpointheat);

            uiObj.SetpointCool.bind(uiObj, binder, SETPOINTCOOL_ATTR, setpointcool);

            uiObj.SetpointAuto.bind(uiObj, binder, SETPOINTAUTO_ATTR, setpointauto);

            // Each mode flag is bound under its own attribute name, so the three are handled
            // separately.
            uiObj.HeatModeEnabled.bind(uiObj, binder, HEATMODEENABLED_ATTR, heatmodeenabled);

            uiObj.CoolModeEnabled.bind(uiObj, binder, COOLMODEENABLED_ATTR, coolmodeenabled);

            uiObj.AutoModeEnabled.bind(uiObj, binder, AUTOMODEENABLED_ATTR, automodeenabled);

            uiObj.ModeIcon.bind(uiObj, binder, MODEICON_ATTR, modeicon);

            // The current temperature and its label are separate attributes and are bound one
            // after the other.
            uiObj.CurrentTemperature.bind(uiObj, binder, CURRENTTEMPERATURE_ATTR, currenttemperature);

            uiObj.CurrentTemperatureLabel.bind(uiObj, binder, CURRENTTEMPERATURELABEL_ATTR, currenttemperaturelabel);

            // Units are bound last, and an attribute missing from the XML arrives here as null
            // text.
            uiObj.TemperatureUnits.bind(uiObj, binder, TEMPERATUREUNITS_ATTR, temperatureunits);
            
        }
    }

}
