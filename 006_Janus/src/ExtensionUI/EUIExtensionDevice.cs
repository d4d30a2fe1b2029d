/*
 * Gives an abstract extension device that builds its UI model from XML in the driver's
 * uidefinitions path and routes commands and property writes to it. BindToUI must run first,
 * because every override uses _ui. That call builds the model, calls OnUICreated, binds, calls
 * OnUIBound and then commits. Each routed call commits only when the model returns a result, and a
 * null result becomes an Error result.
 */
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

using Janus.Debug;

namespace Janus.ExtensionUI
{
   

    public abstract class EUIExtensionDevice : AExtensionDevice, IEUIExtension
    { 
        private static Debug.Debug DBG = new Debug.Debug(typeof(EUIExtensionDevice).FullName);

        private EUIDefinition _ui;
        protected EUIDefinition UI { get { return _ui; } }

        public EUIExtensionDevice() { }


        // expose the functionality of AExtensionDevice here for the UI wrappers' use...

        public ClassDefinition CreateClassDefinition(string className)
        {
            return base.CreateClassDefinition(className);
        }
        public ObjectList CreateList(PropertyDefinition listDefinition)
        {
            return base.CreateList(listDefinition);
        }
        public ObjectValue CreateObject(ClassDefinition classDefinition)
        {
            return base.CreateObject(classDefinition);
        }

        public PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition)
        {
            return base.CreateProperty<T>(propertyDefinition);
        }

        protected void BindToUI()
        {
            _ui = EUIDefinition.BuildFromXML(this, GetUiDefinition( DriverPath + "/uidefinitions" ) );

            // Runs before Bind so that subclasses can wire their properties to the generated
            // elements first.
            OnUICreated(_ui);

            _ui.Bind();


            OnUIBound(_ui);

            // Commits after OnUIBound, so values set in that hook are included.
            this.Commit();

        }

        // intercept interface functions here to allow us to handle UI stuff

        protected override IOperationResult DoCommand(string command, string[] parameters)
        {
            IOperationResult res = _ui.DispatchCommand(command, parameters);

            // A null result means the model did not handle the command, so it becomes an Error and
            // nothing is committed.
            if (res == null)
            {
                res = new OperationResult(OperationResultCode.Error);
            }
            else
            {
                this.Commit();
            }

            return res;
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value) {

            // Same rule as DoCommand: a null result becomes an Error, and any other result
            // triggers a Commit.
            IOperationResult res = _ui.OnPropertySet<T>(propertyKey, value);

            if (res == null)
            {
                res = new OperationResult(OperationResultCode.Error);
            }
            else
            {
                this.Commit();
            }

            return res;
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            // This variant is for a property inside an object and is routed by objectId, with the
            // same null-to-Error rule and Commit on success.
            IOperationResult res = _ui.OnObjectPropertySet<T>(objectId, propertyKey, value);

            if (res == null)
            {
                res = new OperationResult(OperationResultCode.Error);
            }
            else
            {
                this.Commit();
            }

            return res;
        }

        /// <summary>
        /// Perform any work necessary to wire up the driver's properties to the generated UI. Called once generation is complete.
        /// </summary>
        protected virtual void OnUICreated(EUIDefinition ui)
        {
        }

        /// <summary>
        /// Called when the UI has been fully bound
        /// </summary>
        protected virtual void OnUIBound(EUIDefinition ui)
        {
        }
    }

}
