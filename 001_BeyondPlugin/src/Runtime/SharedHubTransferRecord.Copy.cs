/*
 * Serializable record of one character's transfer between a source run and a destination run. It
 * holds the source token, origin position, floor, shop prices and recovery data. Unknown JSON
 * fields are kept in extra when the record is saved again.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Integration;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Runtime;

[Serializable, JsonObject(MemberSerialization.OptOut)]
sealed class SharedHubTransferRecord
{
    public string character = "";
    public string sourceRun = "", sourceToken = "";
    public string destinationRun = "";
    public UnityEngine.Vector3 origin;
    public int floor;
    public ShopPrices prices;
    public RecoveryRecord source;
    /// <summary>
    /// A new record starts in the "reserved" state.
    /// </summary>
    public string state = "reserved";
    [JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, JToken> extra =
        new System.Collections.Generic.Dictionary<string, JToken>();
}
