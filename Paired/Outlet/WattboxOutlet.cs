/*
 * Models one outlet of a Wattbox strip as an extension device whose UI is driven by a fixed set of
 * named properties. Commands and property changes from the UI are turned into SendCommandEvent
 * notifications carrying this outlet's id, a command name and one string parameter, which the
 * owner must act on. Replies flow back in through UpdateState and UpdatePower, which write the
 * matching properties and Commit them. When built with power reporting, a repeating timer asks for
 * this outlet's status. The event is raised directly, so a handler must be attached before any
 * command arrives or the timer first fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace Paired.Outlet
{
    public class WattboxOutlet : AExtensionDevice
    {

        /// <summary>
        /// Dictionary containing this control unit's associated properties.
        /// </summary>
        private readonly Dictionary<string, IPropertyValue> _properties = new Dictionary<string, IPropertyValue>();

        /// <summary>
        /// Delegate used to define arguments for method sending a command
        /// </summary>
        /// <param name="sender">Sender of the command</param>
        /// <param name="e">Arguments of the command to send</param>
        public delegate void SendCommandEventHandler(object sender, SendCommandEventArgs e);

        /// <summary>
        /// Event raised to notify of a change to drive the device.
        /// </summary>
        public event SendCommandEventHandler SendCommandEvent;

        /// <summary>
        /// Tags every request this outlet raises, so the receiver can tell which outlet sent it.
        /// </summary>
        private readonly string _id;
        private readonly string _name;
        /// <summary>
        /// Staggers the first status request and is the parameter of each OutletPowerStatus
        /// request.
        /// </summary>
        private readonly int _number;
        /// <summary>
        /// Fixed at construction; it decides whether the status timer exists and fills
        /// powerStateAvailable.
        /// </summary>
        private readonly bool _powered;
        private bool _state;
        /// <summary>
        /// Value sent with each reset command; it starts at 5 and changes only through the
        /// resettime property.
        /// </summary>
        private int _time = 5;
        /// <summary>
        /// Left null when the outlet is built without power reporting.
        /// </summary>
        private readonly CTimer _powerStatusTimer;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="number"></param>
        /// <param name="name"></param>
        /// <param name="initialState"></param>
        public WattboxOutlet(string id, int number, string name, bool initialState, bool powered)
        {
            // Every step of construction sits in this block, so a failure part way is only logged
            // and leaves an outlet with whatever properties were set before it.
            try
            {
                // Define the properties of this device:
                _properties["titlestate"] = CreateProperty<string>(new PropertyDefinition("titlestate", "titlestate", DevicePropertyType.String));

                _properties["deviceicon"] = CreateProperty<string>(new PropertyDefinition("deviceicon", "deviceicon", DevicePropertyType.String));

                _properties["outletname"] = CreateProperty<string>(new PropertyDefinition("outletname", "outletname", DevicePropertyType.String));

                _properties["powerstate"] = CreateProperty<bool>(new PropertyDefinition("powerstate", "powerstate", DevicePropertyType.Boolean));

                _properties["resettime"] = CreateProperty<int>(new PropertyDefinition("resettime", "resettime", DevicePropertyType.Int32, 1, 255, 1));

                _properties["model"] = CreateProperty<string>(new PropertyDefinition("model", "model", DevicePropertyType.String));

                _properties["firmware"] = CreateProperty<string>(new PropertyDefinition("firmware", "firmware", DevicePropertyType.String));

                _properties["serviceTag"] = CreateProperty<string>(new PropertyDefinition("serviceTag", "serviceTag", DevicePropertyType.String));

                _properties["powerStateAvailable"] = CreateProperty<bool>(new PropertyDefinition("powerStateAvailable", "powerStateAvailable", DevicePropertyType.Boolean));

                _properties["powerAmps"] = CreateProperty<double>(new PropertyDefinition("powerAmps", "powerAmps", DevicePropertyType.Double));

                _properties["powerWatts"] = CreateProperty<int>(new PropertyDefinition("powerWatts", "powerWatts", DevicePropertyType.Int32));

                _properties["powerVoltage"] = CreateProperty<int>(new PropertyDefinition("powerVoltage", "powerVoltage", DevicePropertyType.Int32));

                _id = id;
                _name = name;
                _number = number;
                _powered = powered;
                _state = initialState;

                ((PropertyValue<string>)_properties["titlestate"]).Value = "Online";

                ((PropertyValue<string>)_properties["deviceicon"]).Value = "icPower";

                ((PropertyValue<string>)_properties["outletname"]).Value = _name;

                ((PropertyValue<bool>)_properties["powerstate"]).Value = _state;

                ((PropertyValue<int>)_properties["resettime"]).Value = 5;

                ((PropertyValue<string>)_properties["model"]).Value = "Model: N/A";

                ((PropertyValue<string>)_properties["firmware"]).Value = "Firmware: N/A";

                ((PropertyValue<string>)_properties["serviceTag"]).Value = "Service Tag: N/A";

                ((PropertyValue<bool>)_properties["powerStateAvailable"]).Value = _powered;

                ((PropertyValue<double>)_properties["powerAmps"]).Value = 0.0;

                ((PropertyValue<int>)_properties["powerWatts"]).Value = 0;

                ((PropertyValue<int>)_properties["powerVoltage"]).Value = 0;

                // Publishes all the initial values at once; the assignments above are not seen
                // until this call.
                Commit();

                // get power state
                if (_powered)
                {
                    Log("Setting timer for power status");
                    // First fires after 1000 + 1000 × number ms, then every 20000 ms; for outlet 3
                    // that is 4000 ms, so outlets on one strip do not all ask at the same moment.
                    _powerStatusTimer = new CTimer(RequestPowerStatus, null, 1000 + (1000 * _number), 20000);
                }
            }
            catch (Exception e)
            {
                ErrorLog.Error("ERR: {0}", e);
            }
        }

        /// <summary>
        /// Called to get the device's UI definition.
        /// </summary>
        /// <param name="uiFolderPath">The path to the device driver folder</param>
        /// <returns></returns>
        protected override string GetUiDefinition(string uiFolderPath)
        {
            var uiDefinitionPath = Path.Combine(uiFolderPath, "OutletDefinition.xml");

            // A missing definition file yields null rather than an exception.
            if (!File.Exists(uiDefinitionPath))
            {
                Log(string.Format("ERROR: Ui Definition file not found. Path: {0}", uiDefinitionPath));
                return null;
            }
            else
            {
                if (EnableLogging)
                    Log(string.Format("UI Definition file found. Path: '{0}'", uiDefinitionPath));

                return File.ReadAllText(uiDefinitionPath, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Called when a command is invoked with parameters.
        /// </summary>
        /// <param name="Command"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        protected override IOperationResult DoCommand(string Command, string[] parameters)
        {

            // Matching is case-insensitive, but the command is forwarded with the caller's
            // original casing.
            switch(Command.ToLower())
            {
                case "reset":
                    Log("RESET");
                    // The reset parameter comes from _time, not from the caller; after resettime
                    // is set to 10, a reset sends "10".
                    SendCommandEvent(this, new SendCommandEventArgs(_id, Command, _time.ToString()));
                    break;
                case "powerstate":
                    // Requires at least one parameter; its text is forwarded unchanged.
                    SendCommandEvent(this, new SendCommandEventArgs(_id, Command, parameters[0]));
                    break;
                case "outletpowerstatus":
                    SendCommandEvent(this, new SendCommandEventArgs(_id, Command, parameters[0]));
                    break;
                default:
                    // Unknown commands are only logged and still report success below.
                    Log(string.Format("Unhandled command: {0}", Command));
                    break;
            }

            // Success means only that the request was handed on, not that the strip acted on it.
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// Called when a property's value is to be changed (simple overload).
        /// </summary>
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            Log("Wattbox: set driver prop");
            try
            {
                ((PropertyValue<T>)_properties[propertyKey]).Value = value;
                switch (propertyKey)
                {
                    case "powerstate":
                        // A bool arrives as True or False and is forwarded as the text "True" or
                        // "False".
                        bool? powerState = value as bool?;
                        if (!powerState.HasValue)
                            Log("The value provided could not be converted to a bool.");
                        DoCommand("powerstate", new string[] { powerState.ToString() });
                        break;
                    case "resettime":
                        // Throws if the value is not an int, which the catch turns into an
                        // Exception result.
                        _time = (value as int?).Value;
                        Log(string.Format("Setting reset time to {0}", _time));
                        ((PropertyValue<int>)_properties["resettime"]).Value = 5;
                        Commit();
                        break;
                    default:
                        Log("Device: Unhandled property: " + propertyKey);
                        // Reached for keys such as outletname, whose new value has already been
                        // stored above without a Commit.
                        return new OperationResult(OperationResultCode.Error);
                }
            }
            catch (Exception e)
            {
                ErrorLog.Error("SET_PROP_ERR: {0}", e);
                // Any failure above, including a bad cast or a missing key, is reported as
                // Exception rather than Error.
                return new OperationResult(OperationResultCode.Exception);
            }
            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// Called when a property's value is to be changed (complex overload).
        /// </summary>
        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            try
            {
                // Accepts every object property change without acting on it and reports success.
                Log("Device: set drvier prop object");
            }
            catch(Exception e)
            {
                Log(string.Format("SET_PROP_ERR: {0}", e.Message));
            }

            return new OperationResult(OperationResultCode.Success);
        }

        /// <summary>
        /// Asks the strip for this outlet's power status
        /// </summary>
        private void RequestPowerStatus(object userSpecific)
        {
            // Timer callback; the status request carries this outlet's number, and the reply is
            // expected back through UpdateState or UpdatePower.
            SendCommandEvent(this, new SendCommandEventArgs(_id, "OutletPowerStatus", _number.ToString()));
        }

        /// <summary>
        /// Updates the outlet's power state.
        /// </summary>
        /// <param name="state"></param>
        public void UpdateState(bool state)
        {
            // Keeps the field and the powerstate property in step before publishing, so the UI
            // shows the strip's reported state.
            _state = state;
            Log(string.Format("NEW_STATE({0}): {1}", _id, _state));
            ((PropertyValue<bool>)_properties["powerstate"]).Value = _state;
            Commit();
        }

        /// <summary>
        /// Updates the power draw for this outlet
        /// </summary>
        public void UpdatePower(double amps, int watts, int voltage)
        {
            ((PropertyValue<double>)_properties["powerAmps"]).Value = amps;
            ((PropertyValue<int>)_properties["powerWatts"]).Value = watts;
            ((PropertyValue<int>)_properties["powerVoltage"]).Value = voltage;
            // All three readings are published together in one Commit.
            Commit();
        }

        /// <summary>
        /// Stops update timer
        /// </summary>
        public void StopUpdateTimer()
        {
            Log("Stopping State Update Timer");
            try
            {
                // For an outlet built without power reporting the timer is null; the resulting
                // exception is caught and only logged.
                _powerStatusTimer.Stop();
            }
            catch (Exception e)
            {
                Log(string.Format("SAOP_TIMER_ERR: {0}", e.Message));
            }
        }

        /// <summary>
        /// Disposes of the outlet
        /// </summary>
        public override void Dispose()
        {
            Log("Outlet Dispose");
            // The timer is stopped first so no status request fires against an outlet being torn
            // down.
            StopUpdateTimer();
            base.Dispose();
        }

        /// <summary>
        /// Sets the connection status of the device
        /// </summary>
        /// <param name="connection"></param>
        public void SetConnectionStatus(bool connection)
        {
            // Only sets the base Connected flag; this outlet opens no connection of its own.
            Connected = connection;
        }

        /// <summary>
        /// Read-only identity values; Id and Name come from the constructor, the rest are
        /// constants.
        /// </summary>
        public string Id { get { return _id; } }
        public string Name { get { return _name; } }
        public string Description { get { return "Wattbox controlled outlet"; } }
        public string Manufacturer { get { return "Wattbox"; } }
        public string Model { get { return "Controlled Outlet"; } }
        public string DeviceType { get { return "Blind"; } }
        public string DeviceSubtype { get { return "Motor"; } }
    }
}
