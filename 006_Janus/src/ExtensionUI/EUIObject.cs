/*
 * Base for objects whose state lives in a Crestron ObjectValue assigned later; until then a
 * private placeholder stands in and keeps only the Enabled flag. When a real ObjectValue is
 * assigned, the placeholder's Enabled is copied onto it, so an Enabled set before the swap is not
 * lost.
 */
using System;

using global::Crestron.RAD.Common.Interfaces.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class EUIObject
	{
		internal IPropertyObjectValue UnderlyingValue
		{
			get
			{
				return this._underlyingValue;
			}
			set
			{
				// Transfer any ValuePlaceholder's state (currently only Enabled) to the new value.
				if (this._underlyingValue is EUIObject.ValuePlaceholder && value is global::Crestron.RAD.DeviceTypes.ExtensionDevice.ObjectValue)
				{
					((global::Crestron.RAD.DeviceTypes.ExtensionDevice.ObjectValue)value).Enabled = this._underlyingValue.Enabled;
				}
				this._underlyingValue = value;
			}
		}
		/// <summary>
		/// Null while the placeholder is in place, or if the underlying value is not an
		/// ObjectValue.
		/// </summary>
		public global::Crestron.RAD.DeviceTypes.ExtensionDevice.ObjectValue CrestronValue
		{
			get
			{
				return this._underlyingValue as global::Crestron.RAD.DeviceTypes.ExtensionDevice.ObjectValue;
			}
		}
		public bool Enabled
		{
			get
			{
				return this._underlyingValue.Enabled;
			}
			// Any underlying value other than the placeholder is cast to ObjectValue, so assigning
			// another IPropertyObjectValue type makes this setter throw InvalidCastException.
			set
			{
				if (this._underlyingValue is EUIObject.ValuePlaceholder)
				{
					((EUIObject.ValuePlaceholder)this._underlyingValue).Enabled = value;
				}
				else
				{
					((global::Crestron.RAD.DeviceTypes.ExtensionDevice.ObjectValue)this._underlyingValue).Enabled = value;
				}
			}
		}
		protected EUIObject()
		{
			this._underlyingValue = new EUIObject.ValuePlaceholder();
		}

		public void NotifyChanged(params string[] changedFields)
		{
		}

		private IPropertyObjectValue _underlyingValue;

		/// <summary>
		/// Reports no id, no members and no available value, with type Object; only Enabled holds
		/// state.
		/// </summary>
		private class ValuePlaceholder : IPropertyObjectValue, IPropertyValue
		{
			public string DefinitionKey
			{
				get
				{
					return null;
				}
			}
			public bool Enabled { get; set; }
			public string Id
			{
				get
				{
					return null;
				}
			}
			public bool IsRootProperty
			{
				get
				{
					return false;
				}
			}
			public bool IsValueAvailable
			{
				get
				{
					return false;
				}
			}
			public System.Collections.ObjectModel.ReadOnlyCollection<string> MemberIds
			{
				get
				{
					return null;
				}
			}
			public global::Crestron.RAD.Common.Enums.DevicePropertyType Type
			{
				get
				{
					return global::Crestron.RAD.Common.Enums.DevicePropertyType.Object;
				}
			}
			public string SubType
			{
				get
				{
					return null;
				}
			}
		}
	}
}
