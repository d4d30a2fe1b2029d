/*
 * XML-side thermostat element, generic over the numeric type of its runtime EUIThermostat<T>. Each
 * XML attribute arrives as a raw string. bind hands each string to the matching attribute of the
 * runtime object under the same constant that names it in XML. Renaming a constant therefore
 * changes both the XML name and the bind key.
 */
using System;
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// The constraints are met by each numeric type that _EUIControlGroup uses in its element
	/// names, short through double.
	/// </summary>
	public class _EUIThermostat<T> : _EUIEnabledControl where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		protected const string TOPLEFTICON_ATTR = "toplefticon";
		protected const string TITLE_ATTR = "title";
		protected const string SETPOINTHEAT_ATTR = "setpointheat";
		protected const string SETPOINTCOOL_ATTR = "setpointcool";
		protected const string SETPOINTAUTO_ATTR = "setpointauto";
		protected const string HEATMODEENABLED_ATTR = "heatmodeenabled";
		protected const string COOLMODEENABLED_ATTR = "coolmodeenabled";
		protected const string AUTOMODEENABLED_ATTR = "automodeenabled";
		protected const string MODEICON_ATTR = "modeicon";
		protected const string CURRENTTEMPERATURE_ATTR = "currenttemperature";
		protected const string CURRENTTEMPERATURELABEL_ATTR = "currenttemperaturelabel";
		protected const string TEMPERATUREUNITS_ATTR = "temperatureunits";
		
		[XmlAttribute(TOPLEFTICON_ATTR)]
		public string toplefticon;
		
		[XmlAttribute(TITLE_ATTR)]
		public string title;
		
		[XmlAttribute(SETPOINTHEAT_ATTR)]
		public string setpointheat;
		
		[XmlAttribute(SETPOINTCOOL_ATTR)]
		public string setpointcool;
		
		[XmlAttribute(SETPOINTAUTO_ATTR)]
		public string setpointauto;
		
		[XmlAttribute(HEATMODEENABLED_ATTR)]
		public string heatmodeenabled;
		
		[XmlAttribute(COOLMODEENABLED_ATTR)]
		public string coolmodeenabled;
		
		[XmlAttribute(AUTOMODEENABLED_ATTR)]
		public string automodeenabled;
		
		[XmlAttribute(MODEICON_ATTR)]
		public string modeicon;
		
		[XmlAttribute(CURRENTTEMPERATURE_ATTR)]
		public string currenttemperature;
		
		[XmlAttribute(CURRENTTEMPERATURELABEL_ATTR)]
		public string currenttemperaturelabel;
		
		[XmlAttribute(TEMPERATUREUNITS_ATTR)]
		public string temperatureunits;
		
		public _EUIThermostat()
		{
			// Constructing the runtime object with the same T lets the uiObj cast succeed; with
			// any other type argument the as-cast would give null.
			_uiObj = new EUIThermostat<T>();
		}
		
		internal EUIThermostat<T> uiObj {
			get { return (_uiObj as EUIThermostat<T>); }
		}
		
		/// <summary>
		/// Base binding runs before the thermostat's own attributes. Setpoints, mode flags and
		/// temperatures are then bound in the order of the field list. XmlSerializer leaves the
		/// field null for any attribute missing from the XML, and that null is what gets passed on.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			
			uiObj.TopLeftIcon.bind(uiObj, binder, TOPLEFTICON_ATTR, toplefticon);
		
			uiObj.Title.bind(uiObj, binder, TITLE_ATTR, title);
		
			uiObj.SetpointHeat.bind(uiObj, binder, SETPOINTHEAT_ATTR, setpointheat);
		
			uiObj.SetpointCool.bind(uiObj, binder, SETPOINTCOOL_ATTR, setpointcool);
		
			uiObj.SetpointAuto.bind(uiObj, binder, SETPOINTAUTO_ATTR, setpointauto);
		
			uiObj.HeatModeEnabled.bind(uiObj, binder, HEATMODEENABLED_ATTR, heatmodeenabled);
		
			uiObj.CoolModeEnabled.bind(uiObj, binder, COOLMODEENABLED_ATTR, coolmodeenabled);
		
			uiObj.AutoModeEnabled.bind(uiObj, binder, AUTOMODEENABLED_ATTR, automodeenabled);
		
			uiObj.ModeIcon.bind(uiObj, binder, MODEICON_ATTR, modeicon);
		
			uiObj.CurrentTemperature.bind(uiObj, binder, CURRENTTEMPERATURE_ATTR, currenttemperature);
		
			uiObj.CurrentTemperatureLabel.bind(uiObj, binder, CURRENTTEMPERATURELABEL_ATTR, currenttemperaturelabel);
		
			uiObj.TemperatureUnits.bind(uiObj, binder, TEMPERATUREUNITS_ATTR, temperatureunits);
		}
	}
}
