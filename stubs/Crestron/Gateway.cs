// Stand-in for Crestron's SDK: the gateway types through which a driver pairs its devices with Crestron Home.
using System;
using System.Collections.Concurrent;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        void Initialize(IPAddress ipAddress, int port);

        void Connect();

        void Disconnect();
    }
}

namespace Crestron.RAD.DeviceTypes.Gateway
{
    public class GatewayPairedDeviceInformation
    {
        /// <summary>
        /// Keeps only id and name; Crestron's class also exposes the other five arguments.
        /// </summary>
        public GatewayPairedDeviceInformation(string id, string name, string description, string manufacturer,
            string model, string deviceType, string deviceSubType)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }

    public abstract class AGateway
    {
        /// <summary>The paired devices by id, where Crestron Home reads them.</summary>
        public ConcurrentDictionary<string, object> PairedDevices { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>Tells Crestron Home of each paired device.</summary>
        public event Action<GatewayPairedDeviceInformation, object> PairedDeviceAdded;

        protected void AddPairedDevice(GatewayPairedDeviceInformation information, object device)
        {
            PairedDevices[information.Id] = device;
            PairedDeviceAdded?.Invoke(information, device);
        }
    }
}
