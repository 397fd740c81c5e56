/*
 * Builds WattboxInformation straight from a serialized WattboxState, as the gateway's Pair does,
 * then checks the values it commits and which UI definition file it returns for each model.
 */
using System;
using System.IO;
using Information;
using Newtonsoft.Json;
using Xunit;

public class InformationTests
{
    private static WattboxInformation Create(string model) => new WattboxInformation("info", JsonConvert.SerializeObject(new WattboxState
    {
        Model = model, Firmware = "2.8.0.0", ServiceTag = "ST1", OutletCount = 6, PowerAmps = 2, PowerWatts = 210, PowerVoltage = 120
    }));

    [Fact]
    public void CommitsTheStateItIsMadeFrom()
    {
        var values = Create("WB-800VPS-IPVM-18").CommittedValues;

        Assert.Equal("WB-800VPS-IPVM-18", values["model"]);
        Assert.Equal("2.8.0.0", values["firmware"]);
        Assert.Equal("ST1", values["serviceTag"]);
        Assert.Equal(6, values["outletCount"]);
        Assert.Equal(2, values["powerAmp"]);
        Assert.Equal(210, values["powerWatts"]);
        Assert.Equal(120, values["powerVoltage"]);
    }

    [Fact]
    public void ShowsPowerOnlyForThePoweredModelAndNothingWithoutItsFile()
    {
        var folder = AppContext.BaseDirectory;

        Assert.Equal(File.ReadAllText(Path.Combine(folder, "InfoPowerDefinition.xml")), Create("WB-800VPS-IPVM-18").ReadUiDefinition(folder));
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "InfoDefinition.xml")), Create("WB-300-IP-3").ReadUiDefinition(folder));
        // A folder without the definition files gives null rather than an exception.
        Assert.Null(Create("WB-800VPS-IPVM-18").ReadUiDefinition(Path.Combine(folder, "missing")));
    }
}
