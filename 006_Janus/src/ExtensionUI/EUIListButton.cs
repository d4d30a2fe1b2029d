/*
 * Runtime model of a list button: a label, a list-valued source, a per-item label, an action typed
 * to the list button, and action and navigation parameters, using the same attribute-object
 * pattern as the plain button.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class EUIListButton : EUIEnabledControl, IEUIClassHolder
	{
		public EUIAttributeString Label
		{
			get
			{
				return this._label;
			}
			set
			{
				this._label.setValue(value);
			}
		}
		/// <summary>
		/// Source has no setter, so the list attribute can be reached from outside but never
		/// replaced.
		/// </summary>
		public EUIAttributeList Source
		{
			get
			{
				return this._source;
			}
		}
		public EUIAttributeString ItemLabel
		{
			get
			{
				return this._itemlabel;
			}
			set
			{
				this._itemlabel.setValue(value);
			}
		}
		public EUIAction<EUIListButton> Action
		{
			get
			{
				return this._action;
			}
		}
		public EUIAttributeString ActionParameters
		{
			get
			{
				return this._actionparameters;
			}
			set
			{
				this._actionparameters.setValue(value);
			}
		}
		public string Navigation { get; internal set; }
		public EUIAttributeString NavigationParameters
		{
			get
			{
				return this._navigationparameters;
			}
			set
			{
				this._navigationparameters.setValue(value);
			}
		}

		protected EUIAttributeString _label = new EUIAttributeString();
		protected EUIAttributeList _source = new EUIAttributeList();
		protected EUIAttributeString _itemlabel = new EUIAttributeString();
		protected EUIAction<EUIListButton> _action = new EUIAction<EUIListButton>();
		protected EUIAttributeString _actionparameters = new EUIAttributeString();
		protected EUIAttributeString _navigationparameters = new EUIAttributeString();

		/// <summary>
		/// Explicit interface implementation: knownClasses is visible only when the button is used
		/// as IEUIClassHolder.
		/// </summary>
		Dictionary<Type, ClassDefinition> IEUIClassHolder.knownClasses { get; set; }
	}
}
