// Stand-in for the Crestron Home SDK (Crestron.RAD.*): the driver base classes the Janus drivers
// derive from, and the host's side of them kept in memory (properties, paired devices, commits) so
// a host program can read and drive them. Not the vendor's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using RADCommon.Devices.Gateway.Interfaces;

namespace Crestron.RAD.Common.Enums
{
	public enum DevicePropertyType { Boolean, Int16, Int32, Int64, UInt16, UInt32, UInt64, Float, Double, String, Object, ObjectList }
}

namespace Crestron.RAD.Common.Interfaces
{
	public interface ISerialTransport
	{
		void Start();
		void Stop();
	}

	/// <summary>What the host calls on a device it is handed.</summary>
	public interface ICloudConnected
	{
		void Initialize();
	}

	public interface ISerial { }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
	public interface IPropertyValue
	{
		string DefinitionKey { get; }
		bool IsValueAvailable { get; }
	}

	public interface IPropertyObjectValue
	{
		bool Enabled { get; set; }
		string Id { get; }
	}

	public interface IPropertyAvailableValue { }
	public interface IClassDefinition { string ClassName { get; } }
	public interface IOperationResult { OperationResultCode Code { get; } string Message { get; } }
	public enum OperationResultCode { Success, Error }
}

namespace Crestron.RAD.Common.Transports
{
	public abstract class ATransportDriver : ISerialTransport
	{
		public Action<bool> ConnectionChanged { get; set; }
		public abstract void SendMethod(string message, object[] paramaters);
		public abstract void Start();
		public abstract void Stop();
	}
}

namespace Crestron.RAD.Common.BasicDriver
{
	public class ValidatedRxData { }

	public abstract class ABaseDriverProtocol : IDisposable
	{
		protected ISerialTransport Transport { get; private set; }
		public byte Id { get; private set; }
		public object DriverData { get; private set; }

		protected ABaseDriverProtocol(ISerialTransport transport, byte id) { Transport = transport; Id = id; }

		public virtual void Initialize(object driverData) { DriverData = driverData; }
		/// <summary>
		/// Empty here, and nothing in this stub calls these two, so no received data and no
		/// connection change ever reaches a driver through them. The SDK base protocol, by
		/// contrast, calls ChooseDeconstructMethod with validated responses and
		/// ConnectionChangedEvent when the transport connects or drops.
		/// </summary>
		protected virtual void ConnectionChangedEvent(bool connection) { }
		protected virtual void ChooseDeconstructMethod(ValidatedRxData validatedData) { }
		public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
		public virtual void SetUserAttribute(string attributeId, bool attributeValue) { }
		public virtual void SetUserAttribute(string attributeId, ushort attributeValue) { }
		public virtual void Dispose() { }
	}
}

namespace Crestron.RAD.Common.Attributes.Programming
{
	[AttributeUsage(AttributeTargets.Event)]
	public class ProgrammableEventAttribute : Attribute { public ProgrammableEventAttribute(string name) { Name = name; } public string Name { get; private set; } }

	[AttributeUsage(AttributeTargets.Method)]
	public class ProgrammableOperationAttribute : Attribute { }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
	public class OperationResult : IOperationResult
	{
		public OperationResultCode Code { get; private set; }
		public string Message { get; private set; }
		public OperationResult(OperationResultCode code) : this(code, null) { }
		public OperationResult(OperationResultCode code, string message) { Code = code; Message = message; }
		public override string ToString() { return Code + (Message == null ? "" : ": " + Message); }
	}

	public class PropertyDefinition
	{
		public string Key { get; private set; }
		public string Name { get; private set; }
		public DevicePropertyType Type { get; private set; }
		public double? Min { get; private set; }
		public double? Max { get; private set; }
		public double? Step { get; private set; }
		public IClassDefinition ClassDefinition { get; private set; }

		public PropertyDefinition(string key, string name, DevicePropertyType type) { Key = key; Name = name; Type = type; }
		public PropertyDefinition(string key, string name, DevicePropertyType type, double min, double max, double step) : this(key, name, type) { Min = min; Max = max; Step = step; }
		/// <summary>
		/// The available values are dropped, so this stub keeps none of them with the definition,
		/// unlike the SDK, where they are the values the property offers.
		/// </summary>
		public PropertyDefinition(string key, string name, DevicePropertyType type, IEnumerable<IPropertyAvailableValue> availableValues) : this(key, name, type) { }
		public PropertyDefinition(string key, string name, DevicePropertyType type, IClassDefinition classDefinition) : this(key, name, type) { ClassDefinition = classDefinition; }
	}

	public class ClassDefinition : IClassDefinition
	{
		public string ClassName { get; private set; }
		public List<PropertyDefinition> Properties { get; private set; }
		public ClassDefinition(string className) { ClassName = className; Properties = new List<PropertyDefinition>(); }
		public void AddProperty(PropertyDefinition property) { Properties.Add(property); }
	}

	public abstract class PropertyValue : IPropertyValue
	{
		protected PropertyValue(string definitionKey) { DefinitionKey = definitionKey; }
		public string DefinitionKey { get; private set; }
		public abstract bool IsValueAvailable { get; }
		public abstract object RawValue { get; }
	}

	public class PropertyValue<T> : PropertyValue
	{
		private T _value;
		private bool _set;
		public PropertyValue(string definitionKey) : base(definitionKey) { }
		public T Value { get { return _value; } set { _value = value; _set = true; } }
		public override bool IsValueAvailable { get { return _set; } }
		public override object RawValue { get { return _value; } }
		public override string ToString() { return _set ? Convert.ToString(_value) : "(unset)"; }
	}

	public class ObjectValue : IPropertyObjectValue
	{
		private readonly Dictionary<string, PropertyValue> _members = new Dictionary<string, PropertyValue>();
		public ObjectValue(string id, ClassDefinition classDefinition) { Id = id; ClassDefinition = classDefinition; Enabled = true; }
		public string Id { get; private set; }
		public bool Enabled { get; set; }
		public ClassDefinition ClassDefinition { get; private set; }
		public IDictionary<string, PropertyValue> Members { get { return _members; } }

		public PropertyValue<T> GetValue<T>(string member)
		{
			PropertyValue value;
			if (!_members.TryGetValue(member, out value)) _members[member] = value = new PropertyValue<T>(member);
			return value as PropertyValue<T>;
		}

		public void SetListValue(string member, ObjectList list) { _members[member] = list; }
		public void SetObjectValue(string member, ObjectValue value) { var p = new PropertyValue<ObjectValue>(member); p.Value = value; _members[member] = p; }
		public override string ToString() { return "{" + string.Join(", ", _members.Select(m => m.Key + "=" + m.Value)) + "}"; }
	}

	public class ObjectList : PropertyValue
	{
		private readonly List<ObjectValue> _objects = new List<ObjectValue>();
		public ObjectList(string definitionKey) : base(definitionKey) { }
		public ReadOnlyCollection<ObjectValue> Objects { get { return _objects.AsReadOnly(); } }
		public override bool IsValueAvailable { get { return true; } }
		public override object RawValue { get { return Objects; } }
		public void AddObject(ObjectValue value) { _objects.Add(value); }
		public void RemoveObject(string id) { _objects.RemoveAll(o => o.Id == id); }
		public void Clear() { _objects.Clear(); }
		public override string ToString() { return "[" + string.Join(", ", _objects) + "]"; }
	}

	/// <summary>
	/// An extension device as the host sees it: the properties and class definitions it created,
	/// its commits, and the host calls (ExecuteCommand, SetPropertyValue) that reach the driver.
	/// </summary>
	public abstract class AExtensionDevice
	{
		private readonly Dictionary<string, PropertyValue> _properties = new Dictionary<string, PropertyValue>();
		private readonly Dictionary<string, PropertyDefinition> _definitions = new Dictionary<string, PropertyDefinition>();
		private readonly List<ClassDefinition> _classes = new List<ClassDefinition>();
		private int _objectCount;

		/// <summary>Folder of the driver package; set by the host (default: the driver folder beside this assembly).</summary>
		public string DriverPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "driver");
		public string Manufacturer { get; set; } = "";
		public string BaseModel { get; set; } = "";
		public byte Id { get; set; }
		public object DriverData { get; set; }
		public ABaseDriverProtocol DeviceProtocol { get; set; }
		public ATransportDriver ConnectionTransport { get; set; }
		public bool Connected { get; set; }

		/// <summary>Copies, taken under a lock: the driver may add to them from another thread.</summary>
		public IDictionary<string, PropertyValue> Properties { get { lock (_properties) return new Dictionary<string, PropertyValue>(_properties); } }
		public IDictionary<string, PropertyDefinition> PropertyDefinitions { get { lock (_properties) return new Dictionary<string, PropertyDefinition>(_definitions); } }
		public IList<ClassDefinition> ClassDefinitions { get { lock (_properties) return _classes.ToList(); } }
		public int CommitCount { get; private set; }
		/// <summary>Raised on each Commit, for the host to read the properties.</summary>
		public event EventHandler Committed;

		protected ClassDefinition CreateClassDefinition(string className)
		{
			var c = new ClassDefinition(className);
			lock (_properties) _classes.Add(c);
			return c;
		}

		protected ObjectList CreateList(PropertyDefinition definition) { return Add(definition, new ObjectList(definition.Key)); }
		protected ObjectValue CreateObject(ClassDefinition classDefinition) { return new ObjectValue(classDefinition.ClassName + "_" + Interlocked.Increment(ref _objectCount), classDefinition); }
		protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition) { return Add(definition, new PropertyValue<T>(definition.Key)); }

		private TValue Add<TValue>(PropertyDefinition definition, TValue value) where TValue : PropertyValue
		{
			lock (_properties)
			{
				_properties[definition.Key] = value;
				_definitions[definition.Key] = definition;
			}
			return value;
		}

		/// <summary>Reads the UI definition: the file at path, or the one XML file in the folder at path.</summary>
		protected string GetUiDefinition(string path)
		{
			if (System.IO.Directory.Exists(path)) path = System.IO.Directory.GetFiles(path, "*.xml").Single();
			return System.IO.File.ReadAllText(path);
		}

		/// <summary>
		/// Only counts the commit and raises Committed for the host program, and nothing reaches a
		/// user interface. In the SDK, Commit publishes the property values the driver has changed.
		/// </summary>
		protected void Commit() { lock (_properties) CommitCount++; var h = Committed; if (h != null) h(this, EventArgs.Empty); }

		protected abstract IOperationResult DoCommand(string command, string[] parameters);
		protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
		protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

		public IOperationResult ExecuteCommand(string command, string[] parameters) { return DoCommand(command, parameters); }
		public IOperationResult SetPropertyValue<T>(string propertyKey, T value) { return SetDriverPropertyValue(propertyKey, value); }
		public IOperationResult SetPropertyValue<T>(string objectId, string propertyKey, T value) { return SetDriverPropertyValue(objectId, propertyKey, value); }

		public virtual void Dispose() { }
	}
}

namespace Crestron.RAD.DeviceTypes.Gateway
{
	public class GatewayPairedDeviceInformation : IDeviceInformation
	{
		public GatewayPairedDeviceInformation(string id, string name, string description, string manufacturer, string baseModel, string type, string subType)
		{
			Id = id; Name = name; Description = description; Manufacturer = manufacturer; BaseModel = baseModel; Type = type; SubType = subType;
		}
		public string Id { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string Manufacturer { get; private set; }
		public string BaseModel { get; private set; }
		public string Type { get; private set; }
		public string SubType { get; private set; }
	}

	public class AGateway
	{
		public byte Id { get; set; }
		public ATransportDriver ConnectionTransport { get; set; }
		public AGatewayProtocol Protocol { get; set; }

		/// <summary>Called by the host when the driver is removed: disposes the protocol.</summary>
		public virtual void Dispose() { if (Protocol != null) Protocol.Dispose(); }
	}

	/// <summary>
	/// Keeps the paired devices for the host to read. As the host does, it calls Initialize on each
	/// device it is handed (a failure there is the driver's: it is printed, not thrown back).
	/// </summary>
	public abstract class AGatewayProtocol : ABaseDriverProtocol
	{
		private readonly List<KeyValuePair<GatewayPairedDeviceInformation, object>> _devices = new List<KeyValuePair<GatewayPairedDeviceInformation, object>>();

		protected AGatewayProtocol(ISerialTransport transport, byte id) : base(transport, id) { }

		public bool IsConnected { get; private set; }
		public IEnumerable<IDeviceInformation> Devices { get { lock (_devices) return _devices.Select(d => (IDeviceInformation)d.Key).ToList(); } }

		/// <summary>The device paired under this id, or null.</summary>
		public object GetPairedDevice(string id) { lock (_devices) return _devices.Where(d => d.Key.Id == id).Select(d => d.Value).FirstOrDefault(); }

		/// <summary>Raised after a device is paired, before the host initializes it.</summary>
		public event EventHandler<GatewayPairedDeviceInformation> PairedDeviceAdded;

		protected virtual void ConnectionChanged(bool connected) { IsConnected = connected; }

		protected void AddPairedDevice(GatewayPairedDeviceInformation info, object device)
		{
			lock (_devices)
			{
				if (_devices.Any(d => d.Key.Id == info.Id)) throw new InvalidOperationException("Device " + info.Id + " is already paired");
				_devices.Add(new KeyValuePair<GatewayPairedDeviceInformation, object>(info, device));
			}
			var h = PairedDeviceAdded;
			if (h != null) h(this, info);
			var cloud = device as ICloudConnected;
			try { if (cloud != null) cloud.Initialize(); }
			catch (Exception e) { Console.WriteLine("Initialize of paired device {0} failed: {1}", info.Id, e); }
		}

		protected void RemovePairedDevice(string id)
		{
			lock (_devices) _devices.RemoveAll(d => d.Key.Id == id);
		}
	}
}

namespace RADCommon.Devices.Gateway.Interfaces
{
	public interface IDeviceInformation { string Id { get; } }
	public enum ConnectionState { Disconnected = 0, Connected = 1 }
}

// Namespaces the drivers import and use nothing from.
namespace Crestron.RAD.Common.Events { public class NamespacePlaceholder { } }
namespace Crestron.RAD.Common.Exceptions { public class NamespacePlaceholder { } }
namespace Crestron.RAD.Common.ExtensionProcessing { public class NamespacePlaceholder { } }
namespace Crestron.RAD.Common.Logging { public class NamespacePlaceholder { } }
namespace Crestron.RAD.Common.Transports.Gateway { public class NamespacePlaceholder { } }
namespace Crestron.RAD.Common.Interfaces.ExternalDevice { public class NamespacePlaceholder { } }
namespace Crestron.RAD.DeviceSupport.ExtensionDevice { public class NamespacePlaceholder { } }
namespace Crestron.RAD.DeviceTypes.ExternalDevice { public class NamespacePlaceholder { } }
namespace Crestron.RAD.DeviceTypes.ExtensionDevices { public class NamespacePlaceholder { } }
namespace Crestron.RAD.DevicePages.BasicDriverPages { public class NamespacePlaceholder { } }
namespace SimplSharpFramework { public class NamespacePlaceholder { } }
