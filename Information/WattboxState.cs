/*
 * Holds the fields that the JSON state string is deserialized into, read by the WattboxInformation
 * constructor to fill its feedback properties.
 */
namespace Information
{
    public class WattboxState
    {
        
        public string Firmware;

        public string ServiceTag;

        public string Model;

        public int OutletCount;

        public int PowerAmps;

        public int PowerWatts;

        public int PowerVoltage;

        public bool PowerSafe;

        public int[] OutletStates;
        
        public string[] OutletNames;

    }
}
