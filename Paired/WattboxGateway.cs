/*
 * Bridges a WattBox strip's line-based text protocol to Crestron Home devices. OnData cuts
 * received text into lines, answers the bare login prompts with Username and Password, and passes
 * each line to OnLine, which dispatches on the text before its first '='. A successful login sends
 * the status queries, and their answers fill the shared WattboxState. The ?PowerStatus answer then
 * triggers Pair, which builds the Information device from a JSON copy of that state and one
 * WattboxOutlet per outlet. Outlet commands return through OnCommand as strip commands, while
 * later ~OutletStatus and ?OutletPowerStatus lines update the outlets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Information;
using Newtonsoft.Json;
using Paired.Outlet;

namespace Paired
{
    /// <summary>
    /// The class Crestron Home calls: logs in to the WattBox strip, pairs the Information device and one device
    /// per outlet, and carries the outlets' commands to the strip and the strip's feedback to the devices.
    /// </summary>
    public class WattboxGateway : AGateway, ITcp
    {
        /// <summary>
        /// Only a strip reporting exactly this model string gives its outlets true as the last
        /// constructor argument in Pair; any other model gives false.
        /// </summary>
        private const string PoweredModel = "WB-800VPS-IPVM-18";

        private readonly DeviceTransport _transport = new DeviceTransport();
        /// <summary>
        /// Filled field by field from the strip's answers; Pair reads it for the outlets and
        /// serializes it whole for the Information device.
        /// </summary>
        private readonly WattboxState _state = new WattboxState();
        /// <summary>
        /// Outlet i+1 sits at index i, the order the status lists use; it stays empty until Pair
        /// runs, so earlier status lines reach no device.
        /// </summary>
        private readonly List<WattboxOutlet> _outlets = new List<WattboxOutlet>();
        private WattboxInformation _information;
        /// <summary>
        /// Holds text after the last newline until the rest of its line, or a whole login prompt,
        /// arrives.
        /// </summary>
        private string _buffer = "";

        public WattboxGateway()
        {
            // Set before Initialize and Connect so that no received text or connection change is
            // missed.
            _transport.DataHandler = OnData;
            _transport.ConnectionChangedEvent = SetConnectionStatus;
        }

        public string Username { get; set; } = "wattbox";

        public string Password { get; set; } = "wattbox";

        public void Initialize(IPAddress ipAddress, int port) => _transport.Initialize(ipAddress, port);

        public void Connect() => _transport.Start();

        public void Disconnect() => _transport.Stop();

        /// <summary>
        /// Disposes the paired devices and stops the transport.
        /// </summary>
        public void Dispose()
        {
            _information?.Dispose();
            _outlets.ForEach(outlet => outlet.Dispose());
            Disconnect();
        }

        private void Send(string line) => _transport.Send(line + "\n", null);

        /// <summary>
        /// Reads the strip's text as whole lines, and answers the login prompts, which end no line.
        /// </summary>
        private void OnData(string text)
        {
            _buffer += text;
            // Each pass hands one complete, trimmed line to OnLine and keeps what follows: for
            // "?Model=X\nUser", OnLine gets "?Model=X" and "User" stays buffered.
            for (int end; (end = _buffer.IndexOf('\n')) >= 0; _buffer = _buffer.Substring(end + 1))
                OnLine(_buffer.Substring(0, end).Trim());
            // The prompts end in a space with no newline, so after the loop the buffer holds
            // exactly the prompt; a prompt split over two reads matches once its second piece
            // arrives.
            if (_buffer == "Username: " || _buffer == "Password: ")
            {
                Send(_buffer == "Username: " ? Username : Password);
                _buffer = "";
            }
        }

        private void OnLine(string line)
        {
            // Only the first '=' splits, so a line without one, such as "Successfully Logged In!",
            // is matched whole, and values then holds that whole line.
            var parts = line.Split('=', 2);
            var values = parts.Last().Split(',');
            switch (parts[0])
            {
                case "Successfully Logged In!":
                    // ?PowerStatus goes last because its answer triggers Pair, which needs the
                    // count, names and states; this relies on the answers arriving in the order
                    // asked.
                    foreach (var query in new[] { "?Firmware", "?Model", "?ServiceTag", "?OutletCount", "?OutletName", "?OutletStatus", "?PowerStatus" })
                        Send(query);
                    break;
                case "Invalid Login":
                    ErrorLog.Error("Wattbox: {0}", line);
                    // The transport is stopped rather than answering the next prompt with the same
                    // credentials.
                    Disconnect();
                    break;
                case "#Error":
                    ErrorLog.Error("Wattbox: {0}", line);
                    break;
                case "?Firmware":
                    _state.Firmware = parts[1];
                    break;
                case "?Model":
                    _state.Model = parts[1];
                    break;
                case "?ServiceTag":
                    _state.ServiceTag = parts[1];
                    break;
                case "?OutletCount":
                    _state.OutletCount = int.Parse(parts[1]);
                    break;
                case "?OutletName":
                    // Names come from the raw text, not values, so commas inside a name survive:
                    // "{Outlet 1},{Outlet 2}" trims to "Outlet 1},{Outlet 2" and splits into
                    // "Outlet 1" and "Outlet 2".
                    _state.OutletNames = parts[1].Trim('{', '}').Split("},{");
                    break;
                case "?OutletStatus":
                case "~OutletStatus":
                    // Polled answers and pushed ~OutletStatus lines are handled alike: "1,0,1"
                    // gives 1, 0, 1, and the outlet at index i is on only where entry i is 1.
                    _state.OutletStates = values.Select(int.Parse).ToArray();
                    for (var i = 0; i < _outlets.Count; i++)
                        _outlets[i].UpdateState(_state.OutletStates[i] == 1);
                    break;
                case "?PowerStatus":
                    // The fields are amps, watts, volts and a safe flag: "1.75,210,120,1" gives 2
                    // A, 210 W, 120 V and true.
                    _state.PowerAmps = Whole(values[0]);
                    _state.PowerWatts = Whole(values[1]);
                    _state.PowerVoltage = Whole(values[2]);
                    _state.PowerSafe = values[3] == "1";
                    Pair();
                    break;
                case "?OutletPowerStatus":
                    // The fields are number, watts, amps, volts: "2,20,0.17,120" reaches the
                    // outlet at index 1 as 0.17 A unrounded, 20 W and 120 V.
                    _outlets[int.Parse(values[0]) - 1].UpdatePower(Number(values[2]), Whole(values[1]), Whole(values[3]));
                    break;
            }
        }

        /// <summary>
        /// Creates and pairs the Information device and one device per outlet, once the strip has first answered.
        /// </summary>
        private void Pair()
        {
            // Later ?PowerStatus answers, such as those after a fresh login, return here, so each
            // device is made and added once per gateway.
            if (_information != null)
                return;
            _information = new WattboxInformation("info", JsonConvert.SerializeObject(_state));
            AddPairedDevice(new GatewayPairedDeviceInformation(_information.Id, _information.Name, _information.Description,
                _information.Manufacturer, _information.Model, _information.DeviceType, _information.DeviceSubtype), _information);
            // Names and states are read at number-1, so both lists must hold at least OutletCount
            // entries.
            for (var number = 1; number <= _state.OutletCount; number++)
            {
                var outlet = new WattboxOutlet(number.ToString(), number, _state.OutletNames[number - 1],
                    _state.OutletStates[number - 1] == 1, _state.Model == PoweredModel);
                outlet.SendCommandEvent += OnCommand;
                _outlets.Add(outlet);
                AddPairedDevice(new GatewayPairedDeviceInformation(outlet.Id, outlet.Name, outlet.Description,
                    outlet.Manufacturer, outlet.Model, outlet.DeviceType, outlet.DeviceSubtype), outlet);
            }
            // Marks every device connected once all exist, since earlier calls found no device to
            // reach.
            SetConnectionStatus(true);
        }

        private void OnCommand(object sender, SendCommandEventArgs e)
        {
            // Matched case-insensitively; e.Id is the outlet's number as text and serves as the
            // outlet number in the strip command. Unlisted commands send nothing.
            switch (e.Command.ToLower())
            {
                case "powerstate":
                    // Params "false" for id 3 sends "!OutletSet=3,OFF"; bool.Parse throws on any
                    // text other than true or false.
                    Send(string.Format("!OutletSet={0},{1}", e.Id, bool.Parse(e.Params) ? "ON" : "OFF"));
                    break;
                case "reset":
                    // a reset time of 0 leaves the strip's own delay to apply
                    Send(string.Format("!OutletSet={0},RESET", e.Id) + (e.Params == "0" ? "" : "," + e.Params));
                    break;
                case "outletpowerstatus":
                    Send("?OutletPowerStatus=" + e.Params);
                    break;
            }
        }

        private void SetConnectionStatus(bool connected)
        {
            _information?.SetConnectionStatus(connected);
            _outlets.ForEach(outlet => outlet.SetConnectionStatus(connected));
        }

        /// <summary>
        /// Invariant culture reads "0.17" with a decimal point whatever the system's locale.
        /// </summary>
        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Math.Round sends halves to the even neighbour: "2.5" gives 2 and "0.50" gives 0.
        /// </summary>
        private static int Whole(string text) => (int)Math.Round(Number(text));
    }
}
