/*
 * Holds the serialized list of PLC configurations, finds the first one whose Key matches exactly
 * and case-sensitively, and returns that config's cached PLC.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using SolleRa.Config;

namespace SolleRa.S7;

public class S7PlcSettings : ConfigBase
{
    [JsonProperty("configs")]
    public ObservableCollection<S7PlcConfig> Configs = [];


    public S7PlcConfig? Get(string key)
    {
        return Configs.FirstOrDefault(x => x.Key == key);
    }

    public S7Plc? GetPlc(string key)
    {
        var config = Get(key);
        return config?.GetPlc();
    }
}
