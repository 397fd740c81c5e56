// Stand-in for a WattBox IP power strip: speaks the part of the WattBox integration protocol that the driver
// uses, on 127.0.0.1, with the outlets' state kept in memory and the power readings worked out from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WattboxDevice
{
    public class WattboxStrip
    {
        private const int Volts = 120;

        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<StreamWriter> _loggedIn = new List<StreamWriter>();

        public string Model = "WB-800VPS-IPVM-18";

        /// <summary>Each outlet's state, true for on.</summary>
        public readonly bool[] Outlets;

        /// <param name="port">The port to listen on; 0 for a free one.</param>
        public WattboxStrip(int port, int outlets = 6)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            Outlets = Enumerable.Repeat(true, outlets).ToArray();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        lock (this)
                            _clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and closes every connection.</summary>
        public void Stop()
        {
            _listener.Stop();
            lock (this)
                _clients.ForEach(client => client.Dispose());
        }

        private void Serve(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            try
            {
                writer.Write("Please Login to Continue\n");
                while (true)
                {
                    writer.Write("Username: ");
                    var username = reader.ReadLine();
                    writer.Write("Password: ");
                    var password = reader.ReadLine();
                    if (password == null)
                        return;
                    // Only the fixed login wattbox/wattbox is accepted here, whereas a real strip
                    // checks the credentials set on it.
                    if (username == "wattbox" && password == "wattbox")
                        break;
                    writer.Write("Invalid Login\n");
                }
                lock (this)
                {
                    writer.Write("Successfully Logged In!\n");
                    _loggedIn.Add(writer);
                }
                for (string line; (line = reader.ReadLine()) != null;)
                    lock (this)
                    {
                        var before = OutletStatus();
                        writer.Write(Answer(line.Trim()) + "\n");
                        if (OutletStatus() != before)
                            SendOutletStatus();
                    }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (this)
                    _loggedIn.Remove(writer);
                client.Dispose();
            }
        }

        private string Answer(string line)
        {
            var parts = line.Split('=', 2);
            var values = parts.Last().Split(',');
            var outlet = int.TryParse(values[0], out var number) && number >= 1 && number <= Outlets.Length;
            switch (parts[0])
            {
                case "?Firmware":
                    // Firmware and service tag are fixed text here, whereas a real strip reports
                    // its own.
                    return "?Firmware=2.8.0.0";
                case "?Model":
                    return "?Model=" + Model;
                case "?ServiceTag":
                    return "?ServiceTag=ST191500681E8422";
                case "?OutletCount":
                    return "?OutletCount=" + Outlets.Length;
                case "?OutletName":
                    return "?OutletName=" + string.Join(",", Outlets.Select((_, i) => "{Outlet " + (i + 1) + "}"));
                case "?OutletStatus":
                    return "?OutletStatus=" + OutletStatus();
                case "?PowerStatus":
                    // Readings are worked out from the outlets that are on and a fixed 120 V, not
                    // measured as on a real strip.
                    var watts = Enumerable.Range(1, Outlets.Length).Sum(Watts);
                    return Invariant($"?PowerStatus={watts / (double)Volts:0.00},{watts},{Volts},1");
                case "?OutletPowerStatus" when outlet:
                    return Invariant($"?OutletPowerStatus={number},{Watts(number)},{Watts(number) / (double)Volts:0.00},{Volts}");
                case "!OutletSet" when outlet && values.Length > 1:
                    switch (values[1])
                    {
                        case "ON":
                        case "OFF":
                        case "TOGGLE":
                            Outlets[number - 1] = values[1] == "TOGGLE" ? !Outlets[number - 1] : values[1] == "ON";
                            return "OK";
                        case "RESET":
                            Outlets[number - 1] = false;
                            var delay = values.Length > 2 && int.TryParse(values[2], out var seconds) ? seconds : 1;
                            Task.Delay(delay * 1000).ContinueWith(_ =>
                            {
                                lock (this)
                                {
                                    Outlets[number - 1] = true;
                                    SendOutletStatus();
                                }
                            });
                            return "OK";
                    }
                    break;
            }
            return "#Error";
        }

        /// <summary>Each outlet that is on draws 10 W times its number.</summary>
        private int Watts(int number) => Outlets[number - 1] ? 10 * number : 0;

        private string OutletStatus() => string.Join(",", Outlets.Select(on => on ? 1 : 0));

        private void SendOutletStatus() => _loggedIn.ForEach(client => client.Write("~OutletStatus=" + OutletStatus() + "\n"));

        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
