/*
 * Describes a toggle slider read from XML with a numeric type T for the slider. bind passes label,
 * secondary label, toggle and slider text to the matching attributes of the EUIToggleSlider<T>
 * created in the constructor, after the base binding.
 */
using System;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// The constraints restrict T to value types, so a slider can use int, double and similar
    /// types.
    /// </summary>
    public class _EUIToggleSlider<T> : _EUIEnabledControl where T : struct, IConvertible, IComparable, IComparable<T>, IEquatable<T>, IFormattable
    {
        #region attributes
        protected const string LABEL_ATTR = "label";
        [XmlAttribute(AttributeName = LABEL_ATTR)] public string label;

        protected const string SECONDARYLABEL_ATTR = "secondarylabel";
        [XmlAttribute(AttributeName = SECONDARYLABEL_ATTR)] public string secondarylabel;

        protected const string TOGGLEVALUE_ATTR = "togglevalue";
        [XmlAttribute(AttributeName = TOGGLEVALUE_ATTR)] public string togglevalue;

        protected const string SLIDERVALUE_ATTR = "slidervalue";
        [XmlAttribute(AttributeName = SLIDERVALUE_ATTR)] public string slidervalue;
        #endregion

        public _EUIToggleSlider()
        {
            _uiObj = new EUIToggleSlider<T>();
        }

        /// <summary>
        /// Is null if _uiObj holds anything other than an EUIToggleSlider&lt;T&gt; of the same T.
        /// </summary>
        internal EUIToggleSlider<T> uiObj { get { return _uiObj as EUIToggleSlider<T>; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);

            // The toggle and slider values are bound separately under their own attribute names,
            // so each can be driven on its own.
            uiObj.ToggleValue.bind(uiObj, binder, TOGGLEVALUE_ATTR, togglevalue);
            uiObj.SliderValue.bind(uiObj, binder, SLIDERVALUE_ATTR, slidervalue);
        }
    }   
}
