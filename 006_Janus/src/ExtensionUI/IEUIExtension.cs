using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// The core interface implemented by EUI systems, specifying methods for 
    /// creating and assigning values to EUI components
    /// </summary>
    public interface IEUIExtension
    {
        /// <summary>
        /// Factory methods that create the UI definitions and values assigned to them.
        /// </summary>
        ClassDefinition CreateClassDefinition(string className);

        ObjectList CreateList(PropertyDefinition listDefinition);

        ObjectValue CreateObject(ClassDefinition classDefinition);

        /// <summary>
        /// Creates a typed value for the given property definition.
        /// </summary>
        PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition);
    }
}
