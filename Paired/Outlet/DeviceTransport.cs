using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Paired.Outlet
{
    /// <summary>
    /// TCP transport for the gateway. One client is reused across Start calls until Stop discards
    /// it.
    /// </summary>
    public class DeviceTransport : ATransportDriver
    {

        private string _host;
        private int _port;
        private TCPClient _tcpClient;

        public DeviceTransport()
        {
            IsConnected = false;
        }

        /// <summary>
        /// Initialize the connection to the device.
        /// </summary>
        /// <param name="Host">The address of the device</param>
        /// <param name="Port">The port for the connection</param>
        public void Initialize(IPAddress Host, int Port)
        {
            _host = Host.ToString();
            _port = Port;

            Log(string.Format("Connecting to {0}:{1}", _host, _port));
        }

        /// <summary>
        /// Starts the transport.
        /// </summary>
        public override void Start()
        {
            try
            {
                Log("Transport Start");
                if (_tcpClient == null)
                    _tcpClient = new TCPClient(_host, _port);
                _tcpClient.ConnectToServer();
                 // set connection status
                IsConnected = true;
                ConnectionChanged(IsConnected);
                var client = _tcpClient;
                // a close that comes after a Stop or a later Start is no longer this connection's
                _tcpClient.ReceiveDataAsync(DataHandler, () => { if (_tcpClient == client) Stop(); });
            }
            catch (Exception e)
            {
                ErrorLog.Error("Transport Start Error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Stops the transport.
        /// </summary>
        public override void Stop()
        {
            Log("Transport Stop");
            var client = _tcpClient;
            // The field is cleared before disposing, so a close later reported for this client no
            // longer matches it and does not run Stop again.
            _tcpClient = null;
            if (client != null)
                client.Dispose();
            // This reports disconnected even when there was no client.
            ConnectionChanged(IsConnected = false);
        }

        /// <summary>
        /// Sends a message to the device.
        /// </summary>
        /// <param name="message">The message to be sent.</param>
        /// <param name="parameters">The command parameters.</param>
        public override void SendMethod(string message, object[] parameters)
        {
            Log(String.Format("SEND: {0}", message));
            // Sends made while stopped are dropped without error.
            _tcpClient?.SendData(message);
        }

    }
}
