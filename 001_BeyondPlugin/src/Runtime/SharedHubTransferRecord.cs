/*
 * Serializable record linking a character to a source run and token and a destination run. It also
 * holds an origin, floor, state (starting as "reserved"), shop prices and a recovery record. JSON
 * fields not declared here are preserved in extra.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class SharedHubTransferRecord
{
    public string character = "";
    public string sourceRun = "";
    public string sourceToken = "";
    public string destinationRun = "";
    public Vector3 origin;
    public int floor;
    public string state = "reserved";
    public ShopPrices prices;
    public RecoveryRecord source;
    [JsonExtensionData] public Dictionary<string, JToken> extra
        = new();
}
