// Stand-in for Crestron's SDK: the extension device types that the driver's devices build on,
// with the few public members through which Crestron Home drives a device.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;

namespace Crestron.RAD.Common.Enums
{
    public enum DevicePropertyType { String, Boolean, Int32, Double, FeedbackString, FeedbackInteger }

    public enum OperationResultCode { Success, Error, Exception }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    public interface IPropertyValue { }

    public interface IOperationResult
    {
        OperationResultCode Result { get; }
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public class PropertyDefinition
    {
        /// <summary>
        /// Only the key is kept here; the name, type and range are dropped, whereas the SDK's
        /// PropertyDefinition keeps them.
        /// </summary>
        public PropertyDefinition(string key, string name, DevicePropertyType type)
        {
            Key = key;
        }

        public PropertyDefinition(string key, string name, DevicePropertyType type, int min, int max, int step)
            : this(key, name, type)
        {
        }

        public string Key { get; }
    }

    public class PropertyValue<T> : IPropertyValue
    {
        public T Value { get; set; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode result)
        {
            Result = result;
        }

        public OperationResultCode Result { get; }
    }

    public abstract class AExtensionDevice
    {
        private readonly Dictionary<string, Func<object>> _values = new Dictionary<string, Func<object>>();

        public bool EnableLogging { get; set; }

        public bool Connected { get; protected set; }

        /// <summary>The property values as last committed, which Crestron Home shows.</summary>
        public IReadOnlyDictionary<string, object> CommittedValues { get; private set; } = new Dictionary<string, object>();

        /// <summary>Raised after each commit.</summary>
        public event Action<AExtensionDevice> Committed;

        public IOperationResult DeliverCommand(string command, string[] parameters) => DoCommand(command, parameters);

        public IOperationResult SetPropertyValue<T>(string propertyKey, T value) => SetDriverPropertyValue(propertyKey, value);

        public IOperationResult SetPropertyValue<T>(string objectId, string propertyKey, T value) =>
            SetDriverPropertyValue(objectId, propertyKey, value);

        public string ReadUiDefinition(string uiFolderPath) => GetUiDefinition(uiFolderPath);

        public virtual void Dispose()
        {
        }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            var property = new PropertyValue<T>();
            _values[definition.Key] = () => property.Value;
            return property;
        }

        protected void Commit()
        {
            CommittedValues = _values.ToDictionary(value => value.Key, value => value.Value());
            Committed?.Invoke(this);
        }

        protected void Log(string message) => Console.WriteLine(message);

        protected abstract string GetUiDefinition(string uiFolderPath);

        protected abstract IOperationResult DoCommand(string command, string[] parameters);

        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);

        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);
    }
}
