/*
 * Rerolls an item's loot and gear metadata and consumes one Recreation rune, either from the
 * player's inventory or through a chest callback. A candidate clone is built and checked so that
 * only the "pt.loot" and "pt.gear" keys may differ from the original. Its custom data is then
 * copied onto the target, and the rune and inventory totals are checked again. The static
 * `_active` and `_failedOwner` state blocks new attempts while one runs or after one failed
 * mid-mutation; such a failure outside a chest writes a phase-3 intent file. Later calls pass
 * through `Retire`, which deletes those files once the player's saved receipt matches every one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.Integration
{
    // Recreation rerolls an item's loot and gear modifier data. The roll is
    // made on a detached clone before the original is changed.
    internal static class RecreationTransaction
    {
        /// <summary>
        /// Key in the player's `m_customData` whose JSON `RecreationCommit` is read by `Receipt`;
        /// values over 2048 characters, or ones for another character, throw instead of returning.
        /// </summary>
        internal const string ReceiptKey = "mellarel.beyond.recreation.completed.v1";
        private const int MaximumInventory = 3 * 1024 * 1024;
        /// <summary>
        /// Bound on a packed item, including its leading marker byte; `Read` allows base64 fields
        /// up to twice this size.
        /// </summary>
        private const int MaximumItem = 64 * 1024;
        /// <summary>
        /// Checked both before an intent file is written and before one is read, so an oversized
        /// file is never loaded as text.
        /// </summary>
        private const int MaximumFile = 5 * 1024 * 1024;
        /// <summary>
        /// True from just before candidate creation until the attempt ends, so `Blocked` and
        /// `DismissalBusy` report re-entrant calls during that window.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Player whose mutation threw; that player stays blocked until `DismissalCheckpointed` is
        /// called with the same reference.
        /// </summary>
        private static Player _failedOwner;
        private static Player _refusedOwner;
        internal static bool DismissalBusy { get { return _active; } }
        internal static void DismissalCheckpointed(Player player) { if (ReferenceEquals(_failedOwner, player)) _failedOwner = null; }
        /// <summary>
        /// Recovery evidence stored as JSON. Phases run from 1 to 3, and phases 2 and 3 must also
        /// carry a result with a matching hash and a valid commit.
        /// </summary>
        private sealed class Intent
        {
            public int schema = 1, phase;
            public long character, sequence;
            public string epoch = "", id = "", beforeHash = "", resultHash = "";
            public string inventoryBefore = "", original = "", result = "", rune = "";
            internal RecreationCommit Commit { get { return new RecreationCommit { character=character, sequence=sequence, epoch=epoch, id=id, beforeHash=beforeHash, resultHash=resultHash }; } }
        }
        /// <summary>
        /// Type-name handling is off and metadata properties such as "$type" are ignored, so the
        /// JSON cannot choose which types are built; nesting beyond 16 levels fails.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16 };
        private static string PathFor(Player player) { return Path.Combine(BeyondDataPaths.Character(player.GetPlayerID()), "recreation", "active.json"); }
        /// <summary>
        /// The main, backup and temp names all count as evidence in `WriteFailure` and `Retire`.
        /// </summary>
        private static string[] Family(string path) { return new[] { path, path + ".bak", path + ".tmp" }; }
        private static string Json(object value) { return JsonConvert.SerializeObject(value, Formatting.None, JsonSettings); }
        /// <summary>
        /// Always 64 lowercase hex characters; stored hashes are compared against this exact form.
        /// </summary>
        private static string Hash(string value) { using (var sha=SHA256.Create()) return System.BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant(); }
        private static string Pack(ItemDrop.ItemData item)
        {
            // The marker byte is written before the item, so every `Pack` result, and the size
            // limit, includes it.
            var pack = new ZPackage(); pack.Write((byte)110); item.Save(pack);
            if (pack.Size()>MaximumItem) throw new InvalidDataException("This item's saved data is too large to recreate safely.");
            return pack.GetBase64();
        }
        private static RecreationCommit Receipt(Player player)
        {
            string raw; if (!player.m_customData.TryGetValue(ReceiptKey, out raw)) return null;
            if (raw.Length>2048) throw new InvalidDataException("Recreation checkpoint is unsupported; original retained.");
            var commit=JsonConvert.DeserializeObject<RecreationCommit>(raw, JsonSettings);
            if (commit==null||!commit.Valid||commit.character!=player.GetPlayerID()) throw new InvalidDataException("Recreation checkpoint is corrupt or belongs to another character; retained.");
            return commit;
        }
        private static Intent Read(string path,long character)
        {
            // Any failed check throws rather than returning null, so a bad file ends `Retire` and
            // surfaces in `TryUse`'s catch.
            if (new FileInfo(path).Length>MaximumFile) throw new InvalidDataException("Recreation intent exceeds its recovery bound; retained.");
            var record=JsonConvert.DeserializeObject<Intent>(File.ReadAllText(path),JsonSettings);
            System.Guid guid;
            // Requires schema 1, the same character, sequence at least 1, phase 1 to 3, id and
            // epoch as 32-digit "N" GUIDs, bounded and non-empty original and rune packs, and an
            // inventory snapshot that matches `beforeHash`.
            if (record==null||record.schema!=1||record.character!=character||record.sequence<1||record.phase<1
                ||record.phase>3||!System.Guid.TryParseExact(record.id,"N",out guid)||!System.Guid.TryParseExact(record.epoch,"N",out guid)
                ||record.inventoryBefore.Length>MaximumInventory||record.original.Length>2*MaximumItem||record.rune.Length>2*MaximumItem
                || string.IsNullOrEmpty(record.original)||string.IsNullOrEmpty(record.rune)
                ||record.beforeHash!=Hash(record.inventoryBefore)
                ||(record.phase>=2&&(record.result.Length==0||record.result.Length>2*MaximumItem||!record.Commit.Valid||record.resultHash!=Hash(record.result))))
                throw new InvalidDataException("Recreation intent is incomplete or unsupported; originals retained. No roll was repeated.");
            return record;
        }
        private static void WriteFailure(string path,Intent intent)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Never overwrites: any existing main, backup or temp file keeps earlier evidence in
            // place.
            if (Family(path).Any(File.Exists)) throw new IOException("Existing recreation evidence was retained without replacement.");
            var tmp=path+".tmp"; var bytes=Encoding.UTF8.GetBytes(Json(intent));
            if (bytes.Length>MaximumFile) throw new InvalidDataException("Recreation intent exceeds its recovery bound.");
            // `CreateNew` fails if the temp file appeared meanwhile; `Flush(true)` pushes bytes to
            // disk before `Move`, so "active.json" only ever appears fully written.
            using (var file=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(bytes,0,bytes.Length);file.Flush(true);}
            File.Move(tmp,path);
        }
        private static bool Matches(RecreationCommit saved,Intent evidence)
        {
            // Later phases defer to `Covers`. Phase 1 needs the same character and epoch and
            // either a later receipt sequence (saved 3 covers evidence 2) or the same sequence, id
            // and `beforeHash`.
            if (evidence.phase>=2) return saved.Covers(evidence.Commit);
            return saved.Valid&&saved.character==evidence.character&&saved.epoch==evidence.epoch&&(saved.sequence>evidence.sequence||(saved.sequence==evidence.sequence&&saved.id==evidence.id&&saved.beforeHash==evidence.beforeHash));
        }
        private static bool OwnerReady(Player player, Container source)
        { return ServerCharacterOperations.LocalAuthority(player)||ServerCharacterOperations.Ready(player)||(source!=null&&PrivateRunicChest.NativeActionAdmitted(source)&&ServerCharacterOperations.LocalCheckpointed(player)); }
        /// <summary>
        /// Returns true when there is no evidence, or after every file has been read and matched.
        /// Files are deleted only after all of them pass, so one mismatch keeps the whole set.
        /// </summary>
        private static bool Retire(Player player, Container source)
        {
            if (!OwnerReady(player,source)) return false;
            var files=Family(PathFor(player)).Where(File.Exists).ToArray();
            if (files.Length==0) return true;
            var saved=Receipt(player); if (saved==null) return false;
            var evidence=files.Select(file=>Read(file,player.GetPlayerID())).ToArray();
            if (evidence.Any(record=>!Matches(saved,record))) return false;
            foreach (var file in files) File.Delete(file);
            return true;
        }
        internal static bool Blocked(Player player) { return Blocked(player,null); }
        private static bool Blocked(Player player, Container source)
        {
            // These two checks ignore the files, so a failed owner stays blocked even if `Retire`
            // would succeed.
            if (_active||ReferenceEquals(_failedOwner,player)) return true;
            return !Retire(player,source);
        }
        private static string OtherWork(Player player, Container source)
        {
            // Returns the first conflicting reason, or an empty string when nothing conflicts.
            if (!OwnerReady(player,source)) return "Your Beyond character checkpoint is still pending.";
            if (!CharacterSave.Checkpointed) return "Your Beyond character checkpoint is still pending.";
            if (Pov6IslandTransactions.InFlight) return "An island-service transaction is changing your inventory.";
            // An action admitted for this chest is not refused just because the chest itself
            // reports busy.
            bool runic=source!=null&&PrivateRunicChest.NativeActionAdmitted(source);
            if (PrivateRunicChest.Busy&&!runic) return "Your personal runic chest is changing an item.";
            if (PrivateBeyondAnvil.Busy) return "Your private anvil is changing an item.";
            return "";
        }
        private static string _refusedReason="";
        private static void Refusal(Player player,string reason)
        {
            // Logs only when the player or the reason differs from the last refusal; a success
            // resets both at the end of `TryUse`.
            if (ReferenceEquals(_refusedOwner,player)&&_refusedReason==reason) return;
            _refusedOwner=player; _refusedReason=reason;
            try { Debug.LogWarning("Beyond Recreation refused: "+reason); } catch {}
        }
        private static bool Owns(Inventory inventory,ItemDrop.ItemData item)
        { return inventory.GetAllItems().Any(value=>ReferenceEquals(value,item)); }
        // Recreation may only clone the item already named; apart from the
        // loot and gear metadata, everything saved must survive untouched.
        private static void ValidateCandidate(ItemDrop.ItemData original,ItemDrop.ItemData candidate)
        {
            // A shared object or dictionary would let the later copy alias the candidate's data.
            if (ReferenceEquals(original,candidate)||object.ReferenceEquals(original.m_customData,candidate.m_customData))
                throw new System.InvalidOperationException("Recreation did not produce detached item data.");
            var preserved=candidate.Clone();
            // A fresh dictionary is assigned instead of editing the clone's, so the candidate's
            // own data stays untouched. Any remaining pack difference means something outside
            // custom data changed.
            preserved.m_customData=new Dictionary<string,string>(original.m_customData,System.StringComparer.Ordinal);
            if (Pack(original)!=Pack(preserved))
                throw new System.InvalidOperationException("Recreation would change item identity or invested property; no item was changed.");
            // Ordinal union of both key sets. A missing key reads as null, so adding or removing
            // any key other than the two loot and gear keys also fails.
            foreach(string key in original.m_customData.Keys.Union(candidate.m_customData.Keys,System.StringComparer.Ordinal))
            {
                original.m_customData.TryGetValue(key,out string before);
                candidate.m_customData.TryGetValue(key,out string after);
                if(before!=after&&key!="pt.loot"&&key!="pt.gear")
                    throw new System.InvalidOperationException("Recreation would change protected item metadata; no item was changed.");
            }
        }

        internal static bool TryUse(Player player,Inventory inventory,ItemDrop.ItemData rune,ItemDrop.ItemData target,out string message)
        { return TryUse(player,inventory,rune,target,null,null,out message); }
        /// <summary>
        /// The default message is kept when the chest, callback or admission check fails before the
        /// shared path runs.
        /// </summary>
        internal static bool TryUseFromChest(Player player,Container source,Inventory inventory,ItemDrop.ItemData rune,ItemDrop.ItemData target,System.Func<bool> consume,out string message)
        {
            message="The personal runic chest cannot apply Recreation now.";
            return source!=null&&consume!=null&&PrivateRunicChest.NativeActionAdmitted(source)&&TryUse(player,inventory,rune,target,source,consume,out message);
        }
        private static bool TryUse(Player player,Inventory inventory,ItemDrop.ItemData rune,ItemDrop.ItemData target,Container source,System.Func<bool> consume,out string message)
        {
            message="Recreation is unavailable.";
            // Returns false with the default message while the marketplace ledger is mutating.
            if (MarketplaceLedger.Mutating) return false;
            try
            {
                // Requires the live local player whose profile ID matches, that player's own
                // inventory, a distinct rune with a positive stack, and a target stack of exactly
                // 1. The rune must be owned unless it comes from a chest.
                if (player==null||player!=Player.m_localPlayer||player.IsDead()||player.IsTeleporting()
                    ||Game.instance==null||SaveSystem.HasSessionFlag(SaveSystemSessionFlags.WaitingForContainerReceipt)
                    ||Game.instance.GetPlayerProfile()?.GetPlayerID()!=player.GetPlayerID()||inventory!=player.GetInventory()
                    ||ReferenceEquals(rune,target)||!RecreationRune.IsRune(rune)||rune.m_stack<1||target.m_stack!=1
                    ||(source==null&&!Owns(inventory,rune))||!Owns(inventory,target))
                    return false;
                if (Blocked(player,source)) { message="An earlier recreation needs recovery. Its item and rune evidence was kept."; Refusal(player,message); return false; }
                string why=OtherWork(player,source); if (why.Length!=0) { message=why; Refusal(player,message); return false; }
                if(!RecreationItemFactory.CanRecreate(target,out message))return false;
                // Snapshots taken before the factory runs, used to detect any change made by the
                // factory or by inventory callbacks.
                var beforeItem=Pack(target);var beforeRune=Pack(rune);int runeStack=rune.m_stack;
                long inventoryRunes=inventory.GetAllItems().Where(RecreationRune.IsRune).Sum(item=>(long)item.m_stack);
                _active=true;
                try
                {
                    if(!RecreationItemFactory.TryCreate(target,out var candidate,out string failure))
                    {message=failure;return false;}
                    ValidateCandidate(target,candidate);
                    string candidatePack=Pack(candidate);
                    // Re-checks ownership and the snapshots, because `TryCreate` ran in between.
                    if((source==null&&!Owns(inventory,rune))||!Owns(inventory,target)||Pack(target)!=beforeItem||Pack(rune)!=beforeRune)
                    {message="The selected item or rune changed. Select it again.";return false;}
                    try
                    {
                        // Copied into a new dictionary so the target never shares the candidate's
                        // instance; the affix cache is then invalidated.
                        target.m_customData=new Dictionary<string,string>(candidate.m_customData,System.StringComparer.Ordinal);
                        PassiveTree.ItemAffixes.Invalidate(target);
                        if(!(consume!=null?consume():inventory.RemoveItem(rune,1)))throw new System.InvalidOperationException("Rune consumption did not complete.");
                        // Chest mode relies on `consume`. Otherwise a stack of 1 must leave the
                        // inventory, and a larger stack must stay with exactly one fewer, e.g. 5
                        // becomes 4.
                        bool runeDone=source!=null||(runeStack==1?!Owns(inventory,rune):Owns(inventory,rune)&&rune.m_stack==runeStack-1);
                        // The inventory rune total must fall by one (7 to 6) without a chest and
                        // stay unchanged with one, since chest runes are not in the inventory.
                        if(!Owns(inventory,target)||Pack(target)!=candidatePack||!runeDone
                            ||inventory.GetAllItems().Where(RecreationRune.IsRune).Sum(item=>(long)item.m_stack)!=inventoryRunes-(source==null?1:0))
                            throw new System.InvalidOperationException("Native inventory callbacks changed the promised recreation result.");
                    }
                    catch
                    {
                        // Chest failures rethrow here and in the outer catch, leaving handling to
                        // the chest caller with no evidence file.
                        if(source!=null)throw;
                        _failedOwner=player;
                        // Fresh GUIDs, sequence 1 and an empty inventory snapshot. The target may
                        // already hold the new data, so both the original and result packs are
                        // kept.
                        try{Intent failed=new Intent{phase=3,character=player.GetPlayerID(),sequence=1,epoch=System.Guid.NewGuid().ToString("N"),id=System.Guid.NewGuid().ToString("N"),beforeHash=Hash(""),original=beforeItem,rune=beforeRune,result=candidatePack,resultHash=Hash(candidatePack)};
                            // An evidence write failure is only logged, so the original exception
                            // still propagates.
                            WriteFailure(PathFor(player),failed);}catch(System.Exception evidence){Debug.LogWarning("Beyond Recreation could not retain mutation evidence: "+evidence);}
                        throw;
                    }
                    message="Item recreated. Its new roll replaces the old one.";
                    _refusedOwner=null; _refusedReason="";
                    return true;
                }
                finally{_active=false;}
            }
            catch(System.Exception error)
            {
                if(source!=null)throw;
                // The message says recovery is needed whenever this player is marked failed.
                message=ReferenceEquals(_failedOwner,player)?"Recreation needs recovery after an inventory error. No roll was repeated. "+error.GetBaseException().Message:"Recreation could not complete. "+error.GetBaseException().Message;
                Debug.LogWarning("Beyond Rune of Recreation: "+error);return false;
            }
        }
    }
}
