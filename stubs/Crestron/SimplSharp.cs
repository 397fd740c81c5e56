// Stand-in for Crestron's SDK: logging, timers, addresses and a TCP client, each handing on to .NET.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class ErrorLog
    {
        /// <summary>
        /// Writes to the console's error stream, whereas Crestron's ErrorLog writes to the
        /// processor's error log.
        /// </summary>
        public static void Error(string format, params object[] args) => Console.Error.WriteLine(format, args);
    }

    public class CTimer
    {
        private readonly Timer _timer;

        public CTimer(TimerCallback callback, object userObject, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(callback, userObject, dueTime, repeatPeriod);
        }

        /// <summary>
        /// Stop disposes the timer here, so it cannot run again, whereas Crestron's CTimer can be
        /// restarted with Reset after Stop.
        /// </summary>
        public void Stop() => _timer.Dispose();
    }

    public class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        public IPAddress(string address)
        {
            _address = System.Net.IPAddress.Parse(address);
        }

        public override string ToString() => _address.ToString();
    }
}

namespace Crestron.SimplSharp.CrestronSockets
{
    public class TCPClient : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly string _address;
        private readonly int _port;

        public TCPClient(string addressToConnectTo, int port)
        {
            _address = addressToConnectTo;
            _port = port;
        }

        public void ConnectToServer() => _client.Connect(_address, _port);

        /// <summary>Sends the text; false when the connection is gone.</summary>
        public bool SendData(string data)
        {
            try
            {
                var bytes = Encoding.ASCII.GetBytes(data);
                _client.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Hands each piece of received text to received, and calls closed when the connection ends.</summary>
        public void ReceiveDataAsync(Action<string> received, Action closed)
        {
            var stream = _client.GetStream();
            new Thread(() =>
            {
                var buffer = new byte[1024];
                try
                {
                    for (int count; (count = stream.Read(buffer, 0, buffer.Length)) > 0;)
                        received(Encoding.ASCII.GetString(buffer, 0, count));
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                closed();
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _client.Dispose();
    }
}
