/*
 * Drives the gateway end to end against the in-process WattboxStrip, checking both what its paired
 * devices commit and which outlet states the strip holds. xUnit builds a new instance for each
 * test, so every test gets its own strip and gateway, and Dispose closes the gateway before
 * stopping the strip. Connect waits until the information device and one device per outlet are
 * paired. Because answers arrive asynchronously, WaitFor polls every 20 ms and fails after 10 s.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Paired;
using WattboxDevice;
using Xunit;

/// <summary>
/// Each test joins a WattboxGateway, as Crestron Home does, to a stand-in strip on a free loopback port.
/// </summary>
public class GatewayTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which Port reads back once the strip has started.
    /// </summary>
    private readonly WattboxStrip _strip = new WattboxStrip(0);
    private readonly WattboxGateway _gateway = new WattboxGateway();

    public GatewayTests()
    {
        _strip.Start();
    }

    public void Dispose()
    {
        _gateway.Dispose();
        _strip.Stop();
    }

    private void Connect()
    {
        _gateway.Initialize(new IPAddress("127.0.0.1"), _strip.Port);
        _gateway.Connect();
        // With the default six outlets, this waits for seven devices.
        WaitFor(() => _gateway.PairedDevices.Count == 1 + _strip.Outlets.Length);
    }

    private AExtensionDevice Device(string id) => (AExtensionDevice)_gateway.PairedDevices[id];

    private static void WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void PairsTheInformationAndEachOutletWithTheStripsState()
    {
        // Index 1 is outlet 2, so device "2" should commit false, while the rest, on by default,
        // commit true.
        _strip.Outlets[1] = false;

        Connect();

        Assert.Equal("WB-800VPS-IPVM-18", Device("info").CommittedValues["model"]);
        Assert.Equal("2.8.0.0", Device("info").CommittedValues["firmware"]);
        Assert.Equal("Outlet 6", Device("6").CommittedValues["outletname"]);
        Assert.Equal(true, Device("1").CommittedValues["powerstate"]);
        Assert.Equal(false, Device("2").CommittedValues["powerstate"]);
        Assert.True(Device("info").Connected && Device("6").Connected);
    }

    [Fact]
    public void PowerStateTurnsTheOutletOffAndOnAndFollowsTheStrip()
    {
        Connect();

        Device("3").SetPropertyValue("powerstate", false);
        // Device "3" is Outlets[2]; the wait needs both the strip's change and the committed
        // ~OutletStatus feedback.
        WaitFor(() => !_strip.Outlets[2] && Device("3").CommittedValues["powerstate"] is false);
        Device("3").SetPropertyValue("powerstate", true);
        WaitFor(() => _strip.Outlets[2] && Device("3").CommittedValues["powerstate"] is true);
    }

    [Fact]
    public void ResetReachesTheStripWithTheResetTime()
    {
        Connect();

        // Outlet 4 gets a reset time of 3 s, while outlet 5 keeps its default.
        Device("4").SetPropertyValue("resettime", 3);
        Device("4").DeliverCommand("reset", new string[0]);
        Device("5").DeliverCommand("reset", new string[0]);
        WaitFor(() => !_strip.Outlets[3] && !_strip.Outlets[4]);
        // Timing starts once both outlets are off, so each bound sits a little under its delay to
        // allow for polling.
        var off = Stopwatch.StartNew();
        WaitFor(() => _strip.Outlets[3]);

        Assert.True(off.Elapsed > TimeSpan.FromSeconds(2.5), "the strip's own delay of 1 s was used");
        WaitFor(() => _strip.Outlets[4]);
        Assert.True(off.Elapsed > TimeSpan.FromSeconds(4.5), "the shown reset time of 5 s was not used");
    }

    [Fact]
    public void OutletPowerStatusCommitsTheStripsReadings()
    {
        _strip.Model = "WB-300-IP-3"; // no power poll, so only the command asks

        Connect();
        Device("2").DeliverCommand("outletpowerstatus", new[] { "2" });

        // The strip's outlet 2 draws 10 W times 2, so 20 W at the fixed 120 V, sent as "0.17" A
        // and compared to two places.
        WaitFor(() => Device("2").CommittedValues["powerWatts"] is 20);
        Assert.Equal(120, Device("2").CommittedValues["powerVoltage"]);
        Assert.Equal(0.17, (double)Device("2").CommittedValues["powerAmps"], 2);
    }

    [Fact]
    public void WrongPasswordPairsNothing()
    {
        // The strip answers "Invalid Login"; a fixed one-second sleep is used because the check is
        // that nothing happens.
        _gateway.Password = "wrong";

        _gateway.Initialize(new IPAddress("127.0.0.1"), _strip.Port);
        _gateway.Connect();
        Thread.Sleep(1000);

        Assert.Empty(_gateway.PairedDevices);
    }

    [Fact]
    public void UnhandledPropertiesAndCommandsChangeNothingAtTheStrip()
    {
        Connect();

        // Outlet names cannot be set, and the unknown command "dance" must leave every outlet on,
        // as the strip started.
        Assert.Equal(OperationResultCode.Error, Device("1").SetPropertyValue("outletname", "Lamp").Result);
        Device("1").DeliverCommand("dance", new string[0]);
        Thread.Sleep(500);

        Assert.All(_strip.Outlets, Assert.True);
    }

    [Fact]
    public void StoppingTheStripMarksThePairedDevicesNotConnectedAndConnectingAgainKeepsThem()
    {
        var added = 0;
        // Counts additions, which must not grow on reconnecting.
        _gateway.PairedDeviceAdded += (information, device) => added++;
        Connect();
        var paired = _gateway.PairedDevices.Values.ToArray();
        // Kept so that the new strip listens where the gateway still points.
        var port = _strip.Port;

        _strip.Stop();

        WaitFor(() => paired.All(device => !((AExtensionDevice)device).Connected));
        // the strip back on its port after the drop, then the host's own Disconnect: each login keeps the devices
        var strip = new WattboxStrip(port);
        strip.Start();
        try
        {
            // The first pass reconnects after the drop, the second after the host's own
            // Disconnect.
            foreach (var dropped in new[] { true, false })
            {
                if (!dropped)
                {
                    _gateway.Disconnect();
                    Assert.All(paired, device => Assert.False(((AExtensionDevice)device).Connected));
                }
                // Outlet 2 differs on each pass, so the wait proves the new login's status reached
                // the same device.
                strip.Outlets[1] = !dropped;
                _gateway.Connect();
                WaitFor(() => Device("2").CommittedValues["powerstate"] is bool on && on == !dropped);
                // Gives any late second pairing time to show before the checks.
                Thread.Sleep(500);

                Assert.Equal(paired, _gateway.PairedDevices.Values.ToArray());
                Assert.Equal(paired.Length, added);
                Assert.All(paired, device => Assert.True(((AExtensionDevice)device).Connected));
            }
        }
        finally
        {
            strip.Stop();
        }
    }
}
