/*
 * Root of a built extension UI: it is created from XML through a builder, initialised with one
 * shared id-to-element map, then bound, after which it routes incoming commands and property
 * changes to the actions and attributes registered under each key. Bind copies the command and
 * attribute tables out of the builder and then drops the builder, so Bind has to run before
 * DispatchCommand or OnPropertySet and can run only once.
 */
using System.Collections.Generic;

using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
	public class EUIDefinition : EUIElement
	{
		protected _EUIDefinition _defBuilder;
		protected Dictionary<string, EUIElement> _items;
		internal Dictionary<string, List<IEUIAction>> _commands;
		internal Dictionary<string, List<object>> _attributes;

		public EUIVersion Version { get; internal set; }
		public EUITile Tile { get; internal set; }
		public EUILayout[] Layouts { get; internal set; }
		public EUIAlert[] Alerts { get; internal set; }

		/// <summary>
		/// Looks up an element by id in the map kept during initialise; an unknown key throws
		/// KeyNotFoundException.
		/// </summary>
		public EUIElement this[string key]
		{
			get
			{
				return this._items[key];
			}
		}

		public static EUIDefinition BuildFromXML(IEUIExtension owner, string xml)
		{
			_EUIDefinition defBuilder = _EUIDefinition.BuildFromXML(owner, xml);
			// The fresh dictionary is passed down the whole tree by initialise and kept as _items
			// for the indexer.
			defBuilder.initialise(owner, new Dictionary<string, EUIElement>());
			return defBuilder.uiObj;
		}
		public void Bind()
		{
			this._defBuilder.Bind();
			this._commands = this._defBuilder.Commands;
			this._attributes = this._defBuilder.Attributes;
			this._defBuilder = null;
		}
		public OperationResult DispatchCommand(string command, string[] parameters)
		{
			OperationResult retval;
			// An unknown command yields null rather than a failure result.
			if (!this._commands.ContainsKey(command))
			{
				retval = null;
			}
			else
			{
				string errors = "";
				EUICommandEventArgs args = new EUICommandEventArgs() { Command = command, Parameters = parameters, ErrorMessages = new List<string>() };
				// All actions share one args object, so each appends to the same ErrorMessages
				// list.
				foreach (IEUIAction action in this._commands[command])
				{
					action.DispatchCommand(this, args);
				}
				foreach (string error in args.ErrorMessages)
				{
					// Each error gets a leading newline: errors "a" and "b" give "\na\nb"; even
					// one empty message makes Length 1 and so an Error result.
					errors += "\n" + error;
				}
				if (errors.Length == 0)
				{
					retval = new OperationResult(OperationResultCode.Success);
				}
				else
				{
					retval = new OperationResult(OperationResultCode.Error, errors);
				}
			}
			return retval;
		}
		public IOperationResult OnPropertySet<T>(string propertyKey, T value)
		{
			OperationResult retval;
			if (!this._attributes.ContainsKey(propertyKey))
			{
				retval = null;
			}
			else
			{
				string errors = "";
				EUIValueChangeEventArgs<T> args = new EUIValueChangeEventArgs<T>() { Value = value, ErrorMessages = new List<string>() };
				foreach (object attrObj in this._attributes[propertyKey])
				{
					EUIAttributeBase<T> attr = attrObj as EUIAttributeBase<T>;
					// A registered attribute of another value type is logged and skipped; it adds
					// nothing to ErrorMessages, so on its own it still gives Success.
					if (attr == null)
					{
						DBG.e("Property " + propertyKey + " (" + attrObj + ") is not type " + typeof(T));
					}
					else if (attr.OnChanged != null)
					{
						attr.OnChanged(attr, args);
					}
				}
				foreach (string error in args.ErrorMessages)
				{
					errors += "\n" + error;
				}
				if (errors.Length == 0)
				{
					retval = new OperationResult(OperationResultCode.Success);
				}
				else
				{
					retval = new OperationResult(OperationResultCode.Error, errors);
				}
			}
			return retval;
		}
		public IOperationResult OnObjectPropertySet<T>(string objectId, string propertyKey, T value)
		{
			DBG.e("ObjectPropertySet UNIMPLEMENTED! " + objectId + ", " + propertyKey + ", " + value + ", " + typeof(T));
			return null;
		}

		internal void setDefinitionBuilder(_EUIDefinition defBuilder)
		{
			this._defBuilder = defBuilder;
		}
		internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
		{
			base.initialise(owner, itemsById);

			this._items = itemsById;

			// Version and Tile are used without a null check, so both must be set; Layouts and
			// Alerts may be null.
			this.Version.initialise(owner, itemsById);
			this.Tile.initialise(owner, itemsById);

			if (this.Layouts != null)
			{
				foreach (EUILayout layout in this.Layouts)
				{
					layout.initialise(owner, itemsById);
				}
			}

			if (this.Alerts != null)
			{
				foreach (EUIAlert alert in this.Alerts)
				{
					alert.initialise(owner, itemsById);
				}
			}
		}
	}
}
