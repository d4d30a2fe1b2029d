/*
 * Defines typed attribute wrappers whose value lives either locally in _value or, once setProperty
 * has run, in a bound PropertyValue<T>, which reads then prefer. An implicit conversion from T
 * builds a throwaway attribute that carries only _value. Element property setters pass that
 * throwaway to setValue, so the attribute instance already on the element, and any binding it
 * holds, stays in place. Subclasses override bind to ask the owner element for their starting
 * value. Definition parameters, either an options list or a MinMaxStep, are stored in
 * _propDefParams and read back through getPropDefParams.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    public class EUIAttributeBase<T>
    {
        public EventHandler<EUIValueChangeEventArgs<T>> OnChanged;

        protected PropertyValue<T> _prop;
        protected object _propDefParams = null;
        protected T _value;

        protected EUIAttributeBase() {  }

        /// <summary>
        /// Before binding this returns the local _value; after setProperty it returns the
        /// property's Value, even if _value differs.
        /// </summary>
        public static implicit operator T(EUIAttributeBase<T> n)
        {
            if (n._prop == null)
            {
                return n._value;
            } 
            return n._prop.Value;
        }

        /// <summary>
        /// This only fills _value. When assigned through a property setter, setValue then copies
        /// that value into the attribute and its bound property.
        /// </summary>
        public static implicit operator EUIAttributeBase<T>(T other)
        {
            return new EUIAttributeBase<T> { _value = other };
        }

        /// <summary>
        /// Goes through the implicit conversion, so a bound attribute prints its property value,
        /// and a null value, possible for String, prints "null".
        /// </summary>
        public override String ToString()
        {
            T v = (T)this;
            return (v != null) ? v.ToString() : "null";
        }

        /// <summary>
        /// Replaces any min/max/step set earlier, because both kinds of parameter share
        /// _propDefParams.
        /// </summary>
        public void SetAvailableOptions(IEnumerable<IPropertyAvailableValue> available)
        {
            _propDefParams = available;
        }

        /// <summary>
        /// Does nothing in the base class, so an attribute of a type with no override keeps its
        /// default value when bound.
        /// </summary>
        internal virtual void bind(EUIElement owner, _IEUIBinder binder, String attrName, String attrValue) { }

        /// <summary>
        /// After this call reads go to prop, and setValue writes to both prop and _value.
        /// </summary>
        internal void setProperty(PropertyValue<T> prop)
        {
            _prop = prop;
        }

        /// <summary>
        /// Copies the raw _value of the source, not its bound property value: into _value, and
        /// into the bound property when there is one.
        /// </summary>
        internal void setValue(EUIAttributeBase<T> value)
        {
            _value = value._value;
            if (_prop != null)
            {
                _prop.Value = value._value;
            }
        }

        internal object getPropDefParams()
        {
            return _propDefParams;
        }
    }

    public class EUIAttributeBool : EUIAttributeBase<Boolean>
    {
        public static implicit operator EUIAttributeBool(bool other)
        {
            return new EUIAttributeBool { _value = other };
        }

        internal override void bind(EUIElement owner, _IEUIBinder binder, String attrName, String attrValue)
        {
            // The value that the owner's bindAttribute returns becomes the local _value.
            _value = owner.bindAttribute(this, binder, attrName, attrValue);
        }
    }

    public class EUIAttribute<T> : EUIAttributeBase<T> where T : struct, IConvertible, IComparable, IComparable<T>, IEquatable<T>, IFormattable
    {
        public static implicit operator EUIAttribute<T>(T other)
        {
            return new EUIAttribute<T> { _value = other };
        }

        /// <summary>
        /// The step defaults to 1, so SetMinMax(0, 100) stores MinMaxStep(0, 100, 1).
        /// </summary>
        public void SetMinMax(double min, double max)
        {
            this.SetMinMaxStep(min, max, 1);
        }

        public void SetMinMaxStep(double min, double max, double step)
        {
            // Overwrites any options list set through SetAvailableOptions.
            _propDefParams = new EUIElement.MinMaxStep(min, max, step);
        }

        internal override void bind(EUIElement owner, _IEUIBinder binder, String attrName, String attrValue)
        {
            // Uses the generic bindAttribute<T> overload, and its result becomes the local _value.
            _value = owner.bindAttribute<T>(this, binder, attrName, attrValue);
        }
    }

    public class EUIAttributeString : EUIAttributeBase<String>
    {
        public static implicit operator EUIAttributeString(string other)
        {
            return new EUIAttributeString { _value = other };
        }

        internal override void bind(EUIElement owner, _IEUIBinder binder, String attrName, String attrValue)
        {
            // The value that the owner's bindAttribute returns becomes the local _value.
            _value = owner.bindAttribute(this, binder, attrName, attrValue);
        }
    }

}
