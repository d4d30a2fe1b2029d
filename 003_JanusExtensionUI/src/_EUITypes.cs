using System;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	/// <summary>
	/// User-interface attribute type
	/// </summary>
	public class EUIAttributeBase<T>
	{
		/// <summary>
		/// Raised when the value of the Attribute has changed
		/// </summary>
		public EventHandler<EUIValueChangeEventArgs<T>> OnChanged;

		protected EUIAttributeBase() { }

		/// <summary>
		/// Implicit conversion to the attribute's type
		/// </summary>
		public static implicit operator T(EUIAttributeBase<T> n)
		{
			// Falls back to the local value until a bound property exists and reports a value.
			if (n._prop == null || !n._prop.IsValueAvailable)
				return n._value;
			return n._prop.Value;
		}

		/// <summary>
		/// Implicit conversion from the attribute's type
		/// </summary>
		public static implicit operator EUIAttributeBase<T>(T other)
		{
			// Makes an unbound attribute; assigning it through a property setter copies only its
			// local value, into the attribute and its bound property.
			return new EUIAttributeBase<T> { _value = other };
		}

		/// <summary>
		/// Returns the string representation of the value for this attribute
		/// </summary>
		public override string ToString()
		{
			// Goes through the implicit conversion, so the bound property value is shown when one
			// is available.
			return ((T)this) == null ? "null" : ((T)this).ToString();
		}

		/// <summary>
		/// Reuses the existing list when there is one, so callers holding GetAvailableOptions() see
		/// the new contents.
		/// </summary>
		public void SetAvailableOptions(System.Collections.Generic.IEnumerable<IPropertyAvailableValue> available)
		{
			var avail = _propDefParams as System.Collections.Generic.List<IPropertyAvailableValue>;
			// Copied first, since the caller may pass back the very list cleared below.
			available = new System.Collections.Generic.List<IPropertyAvailableValue>(available);
			if (avail != null)
			{
				avail.Clear();
			} else {
				avail = new System.Collections.Generic.List<IPropertyAvailableValue>();
				_propDefParams = avail;
			}
			
			avail.AddRange(available);
		}

        /// <summary>
        /// Returns null when no options were set or when min/max/step was stored instead; both
        /// share _propDefParams.
        /// </summary>
        public System.Collections.Generic.List<IPropertyAvailableValue> GetAvailableOptions()
        {
            return _propDefParams as System.Collections.Generic.List<IPropertyAvailableValue>;
        }


		#region Internals

		protected PropertyValue<T> _prop;
		protected object _propDefParams;
		protected T _value;

		internal virtual void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue) { }

		internal void setProperty(PropertyValue<T> prop) { _prop = prop; }

		/// <summary>
		/// The local value is always taken, and copied into the bound property when there is one.
		/// </summary>
		internal void setValue(EUIAttributeBase<T> value) { _value = value._value; if (_prop != null) _prop.Value = value._value; }

		internal object getPropDefParams() { return _propDefParams; }
		#endregion //Internals
	}

	/// <summary>
	/// User-interface attribute type - boolean
	/// </summary>
	public class EUIAttributeBool : EUIAttributeBase<bool>
	{
		internal override void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue)
		{
			_value = owner.bindAttribute(this, binder, attrName, attrValue);
		}

		public static implicit operator EUIAttributeBool(bool other) { return new EUIAttributeBool { _value = other }; }
	}

	/// <summary>
	/// User-interface attribute type
	/// </summary>
	public class EUIAttribute<T> : EUIAttributeBase<T>
		where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
	{
		/// <summary>
		/// Creates a new EUIAttribute holding the passed value
		/// </summary>
		public static implicit operator EUIAttribute<T>(T other) { return new EUIAttribute<T> { _value = other }; }

		/// <summary>
		/// Set the minimum and maximum values for an attribute of numeric type
		/// </summary>
		public void SetMinMax(double min, double max) { SetMinMaxStep(min, max, 1); }

		/// <summary>
		/// Sets the minimum, maximum and step values for an attribute of numeric type
		/// </summary>
		public void SetMinMaxStep(double min, double max, double step)
		{
			// Replaces any available-options list, because both use the same field.
			_propDefParams = new EUIElement.MinMaxStep(min, max, step);
		}

		/// <summary>
		/// Gets the minimum, maximum and step values assigned to this attribute
		/// </summary>
		/// <returns>An array of double, of length 3, with element 0 is the min, 1 is the max and 2 is the step</returns>
		public double[] GetMinMaxStep()
		{
			var v = _propDefParams as EUIElement.MinMaxStep;
			if (v == null)
				return null;
			return new double[] { v.Min, v.Max, v.Step };
		}

		internal override void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue)
		{
			_value = owner.bindAttribute(this, binder, attrName, attrValue);
		}
	}

	/// <summary>
	/// User-interface attribute type - string
	/// </summary>
	public class EUIAttributeString : EUIAttributeBase<string>
	{
		internal override void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue)
		{
			_value = owner.bindAttribute(this, binder, attrName, attrValue);
		}

		public static implicit operator EUIAttributeString(string other) { return new EUIAttributeString { _value = other }; }
	}

	/// <summary>
	/// User-interface attribute type - string array
	/// </summary>
	public class EUIAttributeStringArray : EUIAttributeBase<string[]>
	{
		/// <summary>
		/// Each element uses its own bound property if it has one, otherwise the local value.
		/// _props must be at least as long as _value.
		/// </summary>
		public static implicit operator string[](EUIAttributeStringArray n)
		{
			if (n._props == null)
				return n._value;

			var arr = new string[n._value.Length];
			for (int i = 0; i < arr.Length; i++)
			{
				if (n._props[i] == null)
					arr[i] = n._value[i];
				else
					arr[i] = n._props[i].Value;
			}
			return arr;
		}

		/// <summary>
		/// One element gives its bare value; several give "[a,b]"; an empty or null array gives "".
		/// </summary>
		public static implicit operator string(EUIAttributeStringArray n)
		{
			return n.ToString();
		}

		public static implicit operator EUIAttributeStringArray(string[] other) { return new EUIAttributeStringArray { _value = other }; }

		public static implicit operator EUIAttributeStringArray(string other) { return new EUIAttributeStringArray { _value = new string[] { other } }; }

		public string this[int index]
		{
			get
			{
				if (index < 0 || index >= _value.Length)
					throw new ArgumentOutOfRangeException("index");
				if (_props == null || _props[index] == null)
					return _value[index];
				return _props[index].Value;
			}
			set
			{
				if (index < 0 || index >= _value.Length)
					throw new ArgumentOutOfRangeException("index");
				// The setter only writes to a bound element; for an unbound index the value is
				// dropped.
				if (_props != null && _props[index] != null)
					_props[index].Value = value;
			}
		}

		public override string ToString()
		{
			if (_value == null || _value.Length == 0)
				return "";
			if (_value.Length == 1)
			{
				if (_props != null && _props[0] != null)
					return _props[0].Value;
				return _value[0];
			}
			System.Text.StringBuilder b = new System.Text.StringBuilder("[");
			for (int i = 0; i < _value.Length; i++)
			{
				if (i != 0)
					b.Append(',');

				if (_props != null && _props[i] != null)
					b.Append(_props[i].Value);
				else
					b.Append(_value[i] == null ? "null" : _value[i]);
			}
			b.Append(']');
			return b.ToString();
		}

		/// <summary>
		/// value must have at least as many elements as _props, or the indexing throws. With no
		/// bound properties the local value is taken.
		/// </summary>
		internal void setValue(EUIAttributeStringArray value)
		{
			if (_props != null)
				for (int i = 0; i < _props.Length; i++)
				{
					if (_props[i] != null)
						_props[i].Value = value._value[i];
				}
			else
				_value = value._value;
		}

		/// <summary>
		/// Discards any properties bound before; callers must set the size before calling
		/// setProperty(index, ...).
		/// </summary>
		internal void setPropertyCount(int arraySize)
		{
			_props = new PropertyValue<string>[arraySize];
		}

		internal void setProperty(int index, PropertyValue<string> prop) { _props[index] = prop; }

		protected PropertyValue<string>[] _props;

		internal override void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue)
		{
			_value = owner.bindAttribute(this, binder, attrName, attrValue);
		}

		protected Timer.AsyncTimer _combineValuesDelay;
		/// <summary>
		/// Debounces element changes: each call restarts a 250 ms timer, so a burst raises
		/// OnChanged once with the combined array.
		/// </summary>
		internal void elementChanged(string propertyKey, string value)
		{
			if(_combineValuesDelay == null)
			{
				_combineValuesDelay = new Timer.AsyncTimer();
				_combineValuesDelay.Callback = timer =>
				{
					if(OnChanged != null)
						OnChanged(this, new EUIValueChangeEventArgs<string[]> { Value = this });
					// The timer is cleared after firing, so the next change makes a new one.
					_combineValuesDelay.Dispose();
					_combineValuesDelay = null;
				};
			}
			_combineValuesDelay.CreateTimer(250);
		}
	}

	/// <summary>
	/// Controls the source for a _EUIListButton
	/// </summary>
	public class EUIAttributeList
	{
		public System.Collections.Generic.List<EUIObject> Objects { get { return _members; } }


		public override string ToString()
		{
			if (_prop != null)
				return _prop.ToString();
			else return "<unset list>";
		}


		/// <summary>
		/// Defines the object type that will be held in this list
		/// </summary>
		public void SetMemberType(Type t) { _memberType = t; }

		public void AddObject(EUIObject obj)
		{
			if (_prop != null)
			{
				// An object with no underlying value is created on demand; the owner must
				// implement IEUIClassHolder.
				if (obj.CrestronValue == null)
					obj.UnderlyingValue = _owner.createObject(obj, (_owner as IEUIClassHolder).knownClasses);

				_prop.AddObject(obj.CrestronValue);
			}
			_members.Add(obj);
		}

		public void AddObjects(System.Collections.Generic.IEnumerable<EUIObject> objs)
		{
			foreach (var m in objs)
				AddObject(m);
		}

		public void RemoveObject(EUIObject obj)
		{
			// Objects never given an underlying value exist only locally, so only _members is
			// changed.
			if (_prop != null && obj.CrestronValue != null)
				_prop.RemoveObject(obj.CrestronValue.Id);
			_members.Remove(obj);
		}

		public void Clear()
		{
			if (_prop != null)
				_prop.Clear();
			_members.Clear();
		}

		#region Internals

		/// <summary>
		/// Objects added before binding are replayed so the bound list gets them in the same order.
		/// </summary>
		internal void setProperty(ObjectList prop)
		{
			_prop = prop;
			if (_members.Count > 0)
			{
				var l = _members;
				_members = new System.Collections.Generic.List<EUIObject>(l.Count);
				AddObjects(l);
			}
		}
		internal object getPropDefParams() { return _memberType; }

		protected System.Collections.Generic.List<EUIObject> _members = new System.Collections.Generic.List<EUIObject>();

		#endregion

		protected EUIElement _owner;
		protected Type _memberType;
		protected ObjectList _prop;
		internal void bind(EUIElement owner, _IEUIBinder binder, string attrName, string attrValue)
		{
			_owner = owner;
			owner.bindAttribute(this, binder, attrName, attrValue);
		}
	}
}
