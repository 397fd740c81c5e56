// Stand-in for Crestron's SDK: the transport base class that DeviceTransport builds on.
using System;

namespace Crestron.RAD.Common.Transports
{
    public abstract class ATransportDriver
    {
        public bool IsConnected { get; protected set; }

        /// <summary>Receives the text that the transport reads.</summary>
        public Action<string> DataHandler { get; set; }

        /// <summary>Learns of each change of the connection.</summary>
        public Action<bool> ConnectionChangedEvent { get; set; }

        public void Send(string message, object[] parameters) => SendMethod(message, parameters);

        protected void ConnectionChanged(bool connected) => ConnectionChangedEvent?.Invoke(connected);

        protected void Log(string message) => Console.WriteLine(message);

        public abstract void Start();

        public abstract void Stop();

        public abstract void SendMethod(string message, object[] parameters);
    }
}
