/*
 * Plain serializable records hold a world's saved state: placement positions, per-character
 * recovery, key-opening and completion entries, and commerce and bank ledgers. Newtonsoft's
 * opt-out mode writes every public field. The extension-data dictionaries in WorldRecord and
 * RecoveryRecord keep JSON properties that match no field, so those properties are written back on
 * the next save. Fields start with initialized defaults, so a property absent from the JSON leaves
 * an empty list or string rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Beyond.Core;
using Beyond.Plugin.Integration;

namespace Beyond.Plugin.Runtime;

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class WorldRecord
{
    /// <summary>
    /// New records start at schema 1; loading a file replaces this value with the stored one.
    /// </summary>
    public int schema = 1;
    public bool placed;
    public Vector3 stone;
    public Vector3 arena;
    public Vector3 shop;
    public Vector3 legacyShop;
    public bool legacyProgressImport;
    public List<RecoveryRecord> recoveries = new();
    public List<SharedHubTransferRecord> hubTransfers = new();
    public List<TraderVisitAdmission> traderAdmissions = new();
    public List<CompletionRecord> completions = new();
    public List<KeyOpeningRecord> keyOpenings = new();
    public List<CommerceOperation> commerce = new();
    public List<ClearRewardRecord> clearRewards = new();
    public List<BankAccount> bankAccounts = new();
    public List<BankTransfer> bankTransfers = new();
    public List<BankAccount> characterBankAccounts = new();
    public List<BankTransfer> characterBankTransfers = new();
    public List<string> legacyProgressChecked = new();
    [JsonExtensionData]
    public Dictionary<string, JToken> extra = new();
}

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class RecoveryRecord
{
    public string character = "";
    public string run = "";
    public string epoch = "";
    public Vector3 origin;
    public int slot;
    public int floor;
    public bool awardIssued;
    public int award;
    public bool sharedClear;
    public bool sharedHub;
    public bool hubRift;
    public bool hubArrived;
    public string hubPayment = "";
    public string hubToken = "";
    public string hubDeparture = "";
    public ShopPrices hubPrices;
    [JsonExtensionData]
    public Dictionary<string, JToken> extra = new();
}

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class KeyOpeningRecord
{
    public string character = "";
    public int floor;
    public string transaction = "";
    public bool receiptConfirmed;
    public bool coinPayment;
    /// <summary>
    /// Free-form string starting as "waiting"; no other state values are defined here.
    /// </summary>
    public string state = "waiting";
    public bool watchUnused;
    public bool entered;
    public string run = "";
}

[Serializable]
[JsonObject(MemberSerialization.OptOut)]
internal sealed class CompletionRecord
{
    public string character = "";
    /// <summary>
    /// Starts at -1 rather than 0, so a fresh record can be told apart from one that stored 0.
    /// </summary>
    public int highest = -1;
    public string epoch = "";
}
