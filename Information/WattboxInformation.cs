/*
 * Shows one Wattbox unit's details as read-only feedback properties of an extension device. The
 * constructor parses a JSON state string into a WattboxState, creates nine properties, copies the
 * state's values into them and commits once. It also picks, by model, which UI definition file to
 * serve. GetUiDefinition later loads that chosen file from the folder it is given. Commands and
 * property writes coming back from the UI are only logged and answered with success, so nothing
 * here changes the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Information
{
    public class WattboxInformation: AExtensionDevice
    {
        /// <summary>
        /// Set once in the constructor and returned unchanged by Id.
        /// </summary>
        private readonly string _id;

        private readonly Dictionary<string, IPropertyValue> _properties = new Dictionary<string, IPropertyValue>();

        /// <summary>
        /// This default file name stays in place when the constructor throws before the model
        /// check.
        /// </summary>
        private readonly string _uiName = "InfoDefinition.xml";

        public WattboxState Status = new WattboxState();

        public WattboxInformation(string id, string currentState)
        {
            Log("WattboxInfo ctor");


            // Parsing sits outside the try block, so malformed JSON reaches the caller instead of
            // being logged.
            Status = JsonConvert.DeserializeObject<WattboxState>(currentState);

            _id = id;
            try
            {

                // Each key is used as both the property id and its label. Each value cast below
                // must use the same generic type as its CreateProperty call, either string or int.
                _properties["titlestate"] = base.CreateProperty<string>(new PropertyDefinition("titlestate", "titlestate", DevicePropertyType.FeedbackString));
                _properties["deviceicon"] = base.CreateProperty<string>(new PropertyDefinition("deviceicon", "deviceicon", DevicePropertyType.FeedbackString));
                _properties["model"] = base.CreateProperty<string>(new PropertyDefinition("model", "model", DevicePropertyType.FeedbackString));
                _properties["firmware"] = base.CreateProperty<string>(new PropertyDefinition("firmware", "firmware", DevicePropertyType.FeedbackString));
                _properties["outletCount"] = base.CreateProperty<int>(new PropertyDefinition("outletCount", "outletCount", DevicePropertyType.FeedbackInteger));
                _properties["serviceTag"] = base.CreateProperty<string>(new PropertyDefinition("serviceTag", "serviceTag", DevicePropertyType.FeedbackString));
                _properties["powerAmp"] = base.CreateProperty<int>(new PropertyDefinition("powerAmp", "powerAmp", DevicePropertyType.FeedbackInteger));
                _properties["powerWatts"] = base.CreateProperty<int>(new PropertyDefinition("powerWatts", "powerWatts", DevicePropertyType.FeedbackInteger));
                _properties["powerVoltage"] = base.CreateProperty<int>(new PropertyDefinition("powerVoltage", "powerVoltage", DevicePropertyType.FeedbackInteger));
                
                
                ((PropertyValue<string>)_properties["titlestate"]).Value = "Online";
                ((PropertyValue<string>)_properties["deviceicon"]).Value = "icInfo";
                ((PropertyValue<string>)_properties["model"]).Value = Status.Model;
                ((PropertyValue<string>)_properties["firmware"]).Value = Status.Firmware;
                ((PropertyValue<int>)_properties["outletCount"]).Value = Status.OutletCount;
                ((PropertyValue<string>)_properties["serviceTag"]).Value = Status.ServiceTag;
                ((PropertyValue<int>)_properties["powerAmp"]).Value = Status.PowerAmps;
                ((PropertyValue<int>)_properties["powerWatts"]).Value = Status.PowerWatts;
                ((PropertyValue<int>)_properties["powerVoltage"]).Value = Status.PowerVoltage;

                // Only the exact model string "WB-800VPS-IPVM-18" selects the power layout. Any
                // other model, including null, falls back to InfoDefinition.xml.
                _uiName = Status.Model == "WB-800VPS-IPVM-18" ? "InfoPowerDefinition.xml" : "InfoDefinition.xml";
                // Commit runs once, after every value is assigned. If any step above throws,
                // Commit is skipped and the error is only written to the error log.
                base.Commit();
            }
            catch (Exception ex)
            {
                ErrorLog.Error("ERR: {0}", ex);

            }
        }
        protected override string GetUiDefinition(string uiFolderPath)
        {
            base.Log($"_uiName: {_uiName}");
            // For example, a folder of "/ui" and the power model give
            // "/ui/InfoPowerDefinition.xml".
            var filePath = Path.Combine(uiFolderPath, _uiName);
            
            if (!File.Exists(filePath)) // if the UI Definition file is not found, return null
            {
                base.Log($"ERROR: Ui Definition file not found. Path: {filePath}");
                // A missing file yields null rather than an exception.
                return null;
            }

            if (base.EnableLogging) base.Log($"UI Definition file found. Path: '{filePath}'");

            return File.ReadAllText(filePath, Encoding.UTF8);
        }
        protected override IOperationResult DoCommand(string Command, string[] parameters)
        {
            base.Log($"DO: {Command}");

            // Every command is accepted without acting, whatever its name or parameters.
            return new OperationResult(OperationResultCode.Success);
        }
        
        protected override IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value)
        {
            base.Log($"Wattbox: set driver prop");

            // The value is neither stored nor checked, and the caller gets success.
            return new OperationResult(OperationResultCode.Success);
        }

        protected override IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value)
        {
            try
            {
                base.Log($"Device: set drvier prop object");

            }
            catch (Exception ex)
            {
                base.Log($"SET_PROP_ERR: {ex.Message}");
            }
            

            // Success is returned even when the logging call above throws.
            return new OperationResult(OperationResultCode.Success);
        }

        public void SetConnectionStatus(bool connection)
        {
            // Only callers change the connection state; nothing in this class sets it on its own.
            base.Connected = connection;
        }
        public string Id => _id;

        public string Name => "Information";

        public string Description => "Wattbox Device Information";

        public string Manufacturer => "Wattbox";

        public string Model => "Controlled Outlets";

        public string DeviceType => "Information";

        public string DeviceSubtype => "Motor";
    }
}
