/*
 * Runtime model of a thermostat that is generic over value type T for temperatures. The heat, cool
 * and auto setpoints and the current temperature use T. Icons, title, labels and units are
 * strings, and three flags enable each mode. Every setter passes its value to setValue on a field
 * created with the thermostat, so a getter always returns the same object. No action is declared,
 * so this class carries state only.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.ExtensionUI
{
	public class EUIThermostat<T> : EUIEnabledControl
		where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		// Runtime bits
		public EUIAttributeString TopLeftIcon
		{
			get {return _toplefticon;}
			set {_toplefticon.setValue(value);}
		}
		public EUIAttributeString Title
		{
			get {return _title;}
			set {_title.setValue(value);}
		}
		/// <summary>
		/// The three setpoints are independent attributes; nothing here keeps heat below cool or
		/// ties auto to either one.
		/// </summary>
		public EUIAttribute<T> SetpointHeat
		{
			get {return _setpointheat;}
			set {_setpointheat.setValue(value);}
		}
		public EUIAttribute<T> SetpointCool
		{
			get {return _setpointcool;}
			set {_setpointcool.setValue(value);}
		}
		public EUIAttribute<T> SetpointAuto
		{
			get {return _setpointauto;}
			set {_setpointauto.setValue(value);}
		}
		public EUIAttributeBool HeatModeEnabled
		{
			get {return _heatmodeenabled;}
			set {_heatmodeenabled.setValue(value);}
		}
		public EUIAttributeBool CoolModeEnabled
		{
			get {return _coolmodeenabled;}
			set {_coolmodeenabled.setValue(value);}
		}
		public EUIAttributeBool AutoModeEnabled
		{
			get {return _automodeenabled;}
			set {_automodeenabled.setValue(value);}
		}
		public EUIAttributeString ModeIcon
		{
			get {return _modeicon;}
			set {_modeicon.setValue(value);}
		}
		public EUIAttribute<T> CurrentTemperature
		{
			get {return _currenttemperature;}
			set {_currenttemperature.setValue(value);}
		}
		public EUIAttributeString CurrentTemperatureLabel
		{
			get {return _currenttemperaturelabel;}
			set {_currenttemperaturelabel.setValue(value);}
		}
		/// <summary>
		/// Units are a separate string, because the T values carry no unit themselves.
		/// </summary>
		public EUIAttributeString TemperatureUnits
		{
			get {return _temperatureunits;}
			set {_temperatureunits.setValue(value);}
		}
		protected EUIAttributeString _toplefticon = new EUIAttributeString();
		protected EUIAttributeString _title = new EUIAttributeString();
		protected EUIAttribute<T> _setpointheat = new EUIAttribute<T>();
		protected EUIAttribute<T> _setpointcool = new EUIAttribute<T>();
		protected EUIAttribute<T> _setpointauto = new EUIAttribute<T>();
		protected EUIAttributeBool _heatmodeenabled = new EUIAttributeBool();
		protected EUIAttributeBool _coolmodeenabled = new EUIAttributeBool();
		protected EUIAttributeBool _automodeenabled = new EUIAttributeBool();
		protected EUIAttributeString _modeicon = new EUIAttributeString();
		protected EUIAttribute<T> _currenttemperature = new EUIAttribute<T>();
		protected EUIAttributeString _currenttemperaturelabel = new EUIAttributeString();
		protected EUIAttributeString _temperatureunits = new EUIAttributeString();
	}
}
