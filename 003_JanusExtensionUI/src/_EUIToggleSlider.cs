/*
 * XML-side toggle slider, generic over the numeric type of its runtime EUIToggleSlider<T>. The
 * constructor creates that object, and bind links label, secondary label, toggle value and slider
 * value to the raw XML strings under the constants naming their attributes.
 */
using System;
using System.Xml.Serialization;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class _EUIToggleSlider<T> : _EUIEnabledControl where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		protected const string LABEL_ATTR = "label";
		protected const string SECONDARYLABEL_ATTR = "secondarylabel";
		protected const string TOGGLEVALUE_ATTR = "togglevalue";
		protected const string SLIDERVALUE_ATTR = "slidervalue";
		
		[XmlAttribute(LABEL_ATTR)]
		public string label;
		
		[XmlAttribute(SECONDARYLABEL_ATTR)]
		public string secondarylabel;
		
		[XmlAttribute(TOGGLEVALUE_ATTR)]
		public string togglevalue;
		
		[XmlAttribute(SLIDERVALUE_ATTR)]
		public string slidervalue;
		
		public _EUIToggleSlider()
		{
			_uiObj = new EUIToggleSlider<T>();
		}
		
		internal EUIToggleSlider<T> uiObj {
			get { return (_uiObj as EUIToggleSlider<T>); }
		}
		
		/// <summary>
		/// Base binding goes first; an attribute missing from the XML reaches bind as null.
		/// </summary>
		internal override void bind(_IEUIBinder binder)
		{
			base.bind(binder);
			
			uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
		
			uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);
		
			uiObj.ToggleValue.bind(uiObj, binder, TOGGLEVALUE_ATTR, togglevalue);
		
			uiObj.SliderValue.bind(uiObj, binder, SLIDERVALUE_ATTR, slidervalue);
		}
	}
}
