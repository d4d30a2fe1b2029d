/*
 * Base for extension devices whose UI comes from an XML definition. BindToUI deletes every
 * property made through CreateProperty, builds an EUIDefinition from the driver's "/uidefinitions"
 * data, runs OnUICreated, binds, runs OnUIBound and commits. Commands and property writes from the
 * platform are then handed to that definition. A null reply counts as success with nothing
 * committed, and any other reply triggers Commit. BindToUI must run before those calls, since they
 * dereference _ui.
 */
using System.Collections.Generic;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Janus.Debug;

namespace Janus.ExtensionUI
{
	public abstract class EUIExtensionDevice : AExtensionDevice, IEUIExtension
	{
		static Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(EUIExtensionDevice).FullName);
		
		private EUIDefinition _ui;
		protected EUIDefinition UI {
			get { return _ui; }
		}
		
		/// <summary>
		/// Class definitions by name, filled only by CreateClassDefinition and read by
		/// GetClassDefinition, which returns null for an unknown name.
		/// </summary>
		Dictionary<string, ClassDefinition> _classes = new Dictionary<string, ClassDefinition>();
		List<PropertyValue> _props = new List<PropertyValue>();

		public EUIExtensionDevice() {}
		
		public ClassDefinition GetClassDefinition(string className)
		{
			ClassDefinition def;
			if (!_classes.TryGetValue(className, out def))
				def = null;
			return def;
		}
		
		/// <summary>
		/// A repeated name is logged, then a fresh definition replaces the earlier entry.
		/// </summary>
		public new ClassDefinition CreateClassDefinition(string className)
		{
			if (_classes.ContainsKey(className))
				DBG.e("Creating already existing class " + className);
			ClassDefinition cD = base.CreateClassDefinition(className);
			_classes[className] = cD;
			return cD;
		}

		public new ObjectList CreateList(PropertyDefinition listDefinition)
		{
			return base.CreateList(listDefinition);
		}
		
		public new ObjectValue CreateObject(ClassDefinition classDefinition)
		{
			return base.CreateObject(classDefinition);
		}
		
		/// <summary>
		/// Each property is recorded so that BindToUI can delete it before the UI is rebuilt, and
		/// repeated binding leaves no stale properties behind.
		/// </summary>
		public new PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition)
		{
			var value = base.CreateProperty<T>(propertyDefinition);
			_props.Add(value);
			return value;
		}
		
		protected void BindToUI() {
			
			// Delete all old properties that have been created previously
			foreach (PropertyValue prop in _props) {
				DeleteProperty(prop);
			}
			_props.Clear();
			
			// create new ui definition from XML
			_ui = EUIDefinition.BuildFromXML(this, GetUiDefinition(DriverPath + "/uidefinitions"));
			OnUICreated(_ui);
			
			_ui.Bind();
			OnUIBound(_ui);
			
			Commit();
		}

		protected override IOperationResult DoCommand(string command, string[] parameters)
		{
			IOperationResult r = _ui.DispatchCommand(command, parameters);
			// Null means the definition produced no result, so success is reported and Commit is
			// skipped.
			if (r == null) {
				r = new OperationResult(OperationResultCode.Success);
			} else {
				Commit();
			}
			return r;
		}

		protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
		{
			IOperationResult r = _ui.OnPropertySet(propertyKey, value);
			if (r == null) {
				r = new OperationResult(OperationResultCode.Success);
			} else {
				Commit();
			}
			return r;
		}

		protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
		{
			IOperationResult r = _ui.OnObjectPropertySet(objectId, propertyKey, value);
			if (r == null) {
				r = new OperationResult(OperationResultCode.Success);
			} else {
				Commit();
			}
			return r;
		}
		
		protected virtual void OnUICreated(EUIDefinition ui) {}
		protected virtual void OnUIBound(EUIDefinition ui) {}
	}
}
