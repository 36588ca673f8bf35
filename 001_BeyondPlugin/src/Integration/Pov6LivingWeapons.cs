/*
 * Keeps Living Steel summoned weapons from losing real item durability while the local player is
 * confined in a trial whose client reports no durability loss. Targets checks the ascendancies
 * assembly's slot layout and method signatures by reflection. The class-level Transpiler rewrites
 * each listed method so its m_durability loads and stores go through Read and Write, which keep a
 * LivingWeaponDurability per item in Virtual. Prefix calls Prepare to bind or reset the session
 * for the current player, world and visit, and Postfix dismisses blades whose virtual durability
 * is exhausted. Leaving the trial dismisses virtual blades and clears state, and Retired remembers
 * dismissed blade ids so later native Broken calls for them are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Harmony takes the patched methods from TargetMethods, and the same Prefix, Postfix and
/// Transpiler apply to every target; each method's expected behaviour is looked up in Targets.
/// </summary>
[HarmonyPatch]
internal static class Pov6LivingWeapons {
    /// <summary>
    /// Virtual durability per summoned item, compared by reference through ItemIdentity, so two
    /// distinct items with equal contents never share state. Entries live until Clear, or until a
    /// Tick postfix finds the item neither carried nor in a slot.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, LivingWeaponDurability> Virtual = new(new ItemIdentity());
    /// <summary>
    /// Network ids of blades dismissed while their item had virtual state; RetiredBreak skips the
    /// native Broken call for these ids as long as the session stored in the _retired fields still
    /// matches.
    /// </summary>
    private static readonly HashSet<ZDOID> Retired = new();
    /// <summary>
    /// Reference equality with the runtime identity hash, ignoring any Equals or GetHashCode
    /// overrides on ItemData.
    /// </summary>
    private sealed class ItemIdentity : IEqualityComparer<ItemDrop.ItemData> {
        public bool Equals(ItemDrop.ItemData left, ItemDrop.ItemData right) => ReferenceEquals(left, right);
        public int GetHashCode(ItemDrop.ItemData item) => RuntimeHelpers.GetHashCode(item);
    }
    /// <summary>
    /// Reads and Writes are the exact counts of m_durability loads and stores the Transpiler must
    /// find in Method, and any other count aborts patching. Normalize selects the normalization
    /// helpers and stops Prefix from calling Prepare.
    /// </summary>
    private sealed class Target {
        internal MethodInfo Method;
        internal int Reads, Writes;
        internal bool Normalize;
    }
    /// <summary>
    /// Built once by Targets and reused by TargetFor, TargetMethods and the nested patch classes.
    /// </summary>
    private static List<Target> _targets;
    /// <summary>
    /// Slot fields LastH and LastK; when both are absent the layout is treated as mirrored
    /// durability, with a fixed ratio of 1 and no blade health capture in StateFor.
    /// </summary>
    private static FieldInfo _lastHealth, _healthPerDurability;
    private static bool _mirroredDurability;
    private static MethodInfo _animateDelay = null;
    private static MethodInfo _reviveCooldown = null;
    /// <summary>
    /// Session the virtual state belongs to; Prepare clears everything when the local player,
    /// network, scene, world id or player id no longer match these.
    /// </summary>
    private static Player _owner;
    private static ZNet _network;
    private static ZNetScene _scene;
    private static long _character, _world;
    /// <summary>
    /// Cache key for the two NativeReturnVisit readers, so they are rebuilt only when player, world
    /// or character change.
    /// </summary>
    private static Player _returnVisitOwner;
    private static long _returnVisitWorld, _returnVisitCharacter;
    private static NativeReturnVisit _numberedVisit, _legacyVisit;
    /// <summary>
    /// Visit identity the current Virtual entries were created under; a different value in Prepare
    /// triggers Leave.
    /// </summary>
    private static string _visit = "";
    /// <summary>
    /// Last prefix and run passed to VisitIdentity and the string built from them.
    /// </summary>
    private static string _identityPrefix = "", _identityRun = "", _identityText = "";
    /// <summary>
    /// _active means a session is bound and durability is virtual. _forced is set during Leave so
    /// Prepare does nothing and StateFor makes no new state. _stopping makes Postfix and
    /// RepairProtectedSummons return at once while StopExhausted runs.
    /// </summary>
    private static bool _active, _forced, _stopping;
    /// <summary>
    /// Session snapshot taken by Retire; Retired applies only while RetiredSession finds it
    /// matching the current player, network, scene, character and world.
    /// </summary>
    private static Player _retiredOwner;
    private static ZNet _retiredNetwork;
    private static ZNetScene _retiredScene;
    private static long _retiredCharacter, _retiredWorld;
    // The closure type carries MendTick's lexical ordinal, so it must come from the exact current local.
    private static MethodInfo MendHelper(Type master, MethodInfo tick) {
        MethodInfo[] readers = typeof(PatchProcessor).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(method => method.Name == "GetOriginalInstructions" && !method.ContainsGenericParameters && method.ReturnType == typeof(List<CodeInstruction>) && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType.FullName == "System.Reflection.MethodBase" && method.GetParameters()[1].ParameterType.FullName == "System.Reflection.Emit.ILGenerator").ToArray();
        if (readers.Length != 1 || readers[0].Invoke(null, new object[] { tick, null }) is not List<CodeInstruction> instructions) throw new MissingMethodException("Unsupported Harmony original-instruction reader contract.");
        MethodInfo[] helpers = instructions.Where(instruction => instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo method && method.DeclaringType == master && method.Name.StartsWith("<MendTick>g__Mend|", StringComparison.Ordinal)).Select(instruction => (MethodInfo)instruction.operand).ToArray();
        MethodInfo[] unique = helpers.Distinct().ToArray();
        // Two calls to one helper pass; a single call, or calls to two different helpers, throw.
        if (helpers.Length != 2 || unique.Length != 1) throw new MissingMethodException("Unsupported Living Steel native MendTick helper linkage.");
        MethodInfo helper = unique[0];
        ParameterInfo[] parameters = helper.GetParameters();
        if (!helper.IsStatic || helper.ContainsGenericParameters || helper.ReturnType != typeof(void) || !helper.IsDefined(typeof(CompilerGeneratedAttribute), false) || parameters.Length != 3 || parameters[0].ParameterType != typeof(ItemDrop.ItemData) || parameters[1].ParameterType != typeof(Vector3) || !parameters[2].ParameterType.IsByRef) throw new MissingMethodException("Unsupported Living Steel native Mend helper signature.");
        Type closure = parameters[2].ParameterType.GetElementType();
        if (closure.DeclaringType != master || !closure.IsNestedPrivate || !closure.IsValueType || closure.ContainsGenericParameters || !closure.IsDefined(typeof(CompilerGeneratedAttribute), false) || tick.GetMethodBody() is not MethodBody methodBody || methodBody.LocalVariables.Count(local => local.LocalType == closure) != 1) throw new InvalidOperationException("Unsupported Living Steel native Mend closure identity.");
        FieldInfo[] fields = closure.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        var expected = new[] { ("rate", typeof(float)), ("put", typeof(float)), ("n", typeof(int)), ("at", typeof(Vector3)), ("full", typeof(bool)) };
        if (fields.Length != expected.Length || expected.Any(pair => !fields.Any(field => field.Name == pair.Item1 && field.FieldType == pair.Item2 && !field.IsInitOnly))) throw new MissingFieldException("Unsupported Living Steel native Mend closure fields.");
        return helper;
    }
    /// <summary>
    /// Resolves and checks the patch targets once; Field and the inline checks throw on any
    /// mismatch, so patching stops instead of rewriting an unexpected method. It also fills
    /// _lastHealth, _healthPerDurability, _mirroredDurability, _animateDelay and _reviveCooldown,
    /// which StateFor, StopExhausted and Leave depend on, so it has to run before them.
    /// </summary>
    private static List<Target> Targets() {
        if (_targets != null) return _targets;
        System.Reflection.Assembly assembly = Pov6Compatibility.Require("Living Steel durability", "ascendancies");
        Type host = assembly.GetType("PassiveTree.ForgeHost", true), master = assembly.GetType("PassiveTree.ForgeMaster", true), slot = assembly.GetType("PassiveTree.ForgeHost+Slot", true);
        // Requires a public, writable instance field of the given type declared on the slot type.
        void Field(string name, Type type) {
            var field = slot.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field == null || field.FieldType != type || field.IsInitOnly) throw new MissingFieldException("Unsupported Living Steel slot field: " + name);
        }
        // The types found by name must be the very types this plugin was compiled against, since
        // later code uses PassiveTree.ForgeHost.Slot directly.
        if (host != typeof(PassiveTree.ForgeHost) || master != typeof(PassiveTree.ForgeMaster) || slot != typeof(PassiveTree.ForgeHost.Slot)) throw new InvalidOperationException("Unsupported Living Steel slot identity.");
        MethodInfo tick = Pov6Compatibility.StaticMethod(master, "MendTick", typeof(void), typeof(Player));
        MethodInfo helper = MendHelper(master, tick);
        Field("Item", typeof(ItemDrop.ItemData));
        Field("Blade", typeof(Character));
        _lastHealth = slot.GetField("LastH", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        _healthPerDurability = slot.GetField("LastK", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        // Mirrored only if both are missing; if just one exists, the Field checks below throw for
        // the other.
        _mirroredDurability = _lastHealth == null && _healthPerDurability == null;
        if (!_mirroredDurability) {
            Field("LastH", typeof(float));
            Field("LastK", typeof(float));
        }
        Field("ReadyAt", typeof(float));
        Field("Broken", typeof(bool));
        Field("ReviveAt", typeof(float));
        Field("Id", typeof(ZDOID));
        Field("Index", typeof(int));
        FieldInfo slots = host.GetField("Slots", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // Slots must be a readonly static Slot array, which SlotFor, Prepare, Leave and
        // StopExhausted iterate.
        if (slots?.FieldType != typeof(PassiveTree.ForgeHost.Slot[]) || !slots.IsInitOnly) throw new MissingFieldException("Unsupported Living Steel slots.");
        // Eligible and Dismiss are only checked here; they are called directly through the
        // compiled reference.
        Pov6Compatibility.StaticMethod(host, "Eligible", typeof(bool), typeof(ItemDrop.ItemData));
        Pov6Compatibility.StaticMethod(host, "Dismiss", typeof(void), slot, typeof(PassiveTree.ForgeMasterFx.Cue?));
        // T maps a string key to a float; Leave and StopExhausted use it for the animate and
        // revive delays.
        _animateDelay = Pov6Compatibility.StaticMethod(host, "T", typeof(float), typeof(string));
        _reviveCooldown = Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.Cooldowns", true), "Of", typeof(float), typeof(float), typeof(PassiveTree.Subject));
        // The counts follow the layout: OnBladeHit, for example, must show one durability load in
        // mirrored mode and two otherwise, while Copy and MendTick must contain none.
        _targets = new List<Target> {
            new Target { Method = Pov6Compatibility.StaticMethod(host, "Tick", typeof(void), typeof(Player)), Reads = 2 },
            new Target { Method = Pov6Compatibility.StaticMethod(host, "OnBladeHit", typeof(void), typeof(Character), typeof(HitData), typeof(Character)), Reads = _mirroredDurability ? 1 : 2, Writes = 1 },
            new Target { Method = Pov6Compatibility.StaticMethod(host, "Copy", typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData), typeof(long)) },
            new Target { Method = tick },
            new Target { Method = helper, Reads = 4, Writes = 1 },
            new Target { Method = Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.ForgeMaster+KeepShare", true), "Postfix", typeof(void), typeof(ItemDrop.ItemData), typeof(int), typeof(float)), Reads = 1, Writes = 1, Normalize = true },
        };
        // Mirrored layout adds these slot methods, plus the incoming-hit pair below only if
        // WearFromHit or HitOutcome exists.
        if (_mirroredDurability) {
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Mirror", typeof(void), slot), Reads = 1 });
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Holds", typeof(float), slot), Reads = 1 });
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Keep", typeof(void), typeof(Player), slot), Reads = 1 });
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Break", typeof(void), typeof(Player), slot), Writes = 1 });
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.ForgeHost+Catch", true), "Prefix", typeof(void), typeof(Character), typeof(HitData)), Reads = 1, Writes = 1 });
            Type outcome = assembly.GetType("PassiveTree.ForgeHost+HitOutcome");
            MethodInfo wear = HarmonyLib.AccessTools.DeclaredMethod(host, "WearFromHit", new[] { typeof(Character), typeof(HitData) });
            if (outcome != null || wear != null) {
                // Both must exist together, and the enum must be int-based with names exactly
                // None, Landed, Evaded in that order.
                if (outcome == null || !outcome.IsEnum || Enum.GetUnderlyingType(outcome) != typeof(int) || string.Join(",", Enum.GetNames(outcome)) != "None,Landed,Evaded") throw new InvalidOperationException("Unsupported Living Steel incoming-hit outcome contract.");
                _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "WearFromHit", outcome, typeof(Character), typeof(HitData)), Reads = 1, Writes = 1 });
                // Immune.Prefix expects zero durability accesses, so the rewrite leaves it
                // unchanged and it only gets Prepare and the Postfix call to StopExhausted.
                _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.ForgeHost+Immune", true), "Prefix", typeof(bool), typeof(Character), typeof(HitData)) });
            }
        } else {
            // Non-mirrored layout: Sync and Broken are the remaining durability call sites, and
            // Broken is also patched by RetiredBreak.
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Sync", typeof(void), slot), Reads = 2, Writes = 1 });
            _targets.Add(new Target { Method = Pov6Compatibility.StaticMethod(host, "Broken", typeof(void), typeof(int), typeof(ZDOID)), Writes = 1 });
        }
        return _targets;
    }
    private static IEnumerable<MethodBase> TargetMethods() => Targets().Select(target => (MethodBase)target.Method);
    /// <summary>
    /// Matches by method equality against the cached list; an unknown method throws.
    /// </summary>
    private static Target TargetFor(MethodBase method) {
        foreach (Target target in Targets()) if (target.Method == method) return target;
        throw new InvalidOperationException("Unsupported Living Steel callback target.");
    }
    /// <summary>
    /// Normalization targets skip Prepare, so they neither bind nor end a session.
    /// </summary>
    private static void Prefix(MethodBase __originalMethod) { if (!TargetFor(__originalMethod).Normalize) Prepare(); }
    /// <summary>
    /// Only host methods named Tick, OnBladeHit, Sync, Keep, Break or Broken, and Prefix methods of
    /// types nested in ForgeHost, lead to StopExhausted; MendTick, Mend, Copy and the KeepShare
    /// postfix return early. Only after Tick are entries dropped whose item is neither carried nor
    /// in any slot, and ToArray lets them be removed while looping.
    /// </summary>
    private static void Postfix(MethodBase __originalMethod) {
        if (_forced || !_active || _stopping) return;
        bool native = __originalMethod.DeclaringType == typeof(PassiveTree.ForgeHost) && __originalMethod.Name is "Tick" or "OnBladeHit" or "Sync" or "Keep" or "Break" or "Broken";
        if (!native && !(__originalMethod.DeclaringType?.DeclaringType == typeof(PassiveTree.ForgeHost) && __originalMethod.Name == "Prefix")) return;
        StopExhausted();
        if (__originalMethod.DeclaringType != typeof(PassiveTree.ForgeHost) || __originalMethod.Name != "Tick") return;
        foreach (ItemDrop.ItemData item in Virtual.Keys.ToArray()) if (!Carried(item) && SlotFor(item) == null) Virtual.Remove(item);
    }
    [HarmonyPriority(Priority.Last)]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
        Target target = TargetFor(original);
        FieldInfo durability = HarmonyLib.AccessTools.DeclaredField(typeof(ItemDrop.ItemData), "m_durability");
        MethodInfo staleRead = HarmonyLib.AccessTools.DeclaredMethod(typeof(Pov6LivingWeapons), target.Normalize ? "ReadNormalization" : "Read"),
            staleWrite = HarmonyLib.AccessTools.DeclaredMethod(typeof(Pov6LivingWeapons), target.Normalize ? "WriteNormalization" : "Write");
        if (durability == null || durability.FieldType != typeof(float) || durability.IsStatic || staleRead == null || staleWrite == null) throw new MissingMemberException("Unsupported Living Steel durability field contract.");
        MethodInfo clone = HarmonyLib.AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), "Clone", Type.EmptyTypes);
        var output = new List<CodeInstruction>();
        int reads = 0, writes = 0, clones = 0;
        foreach (CodeInstruction instruction in instructions) {
            // Counted only so the Copy check below can demand exactly one Clone call.
            if (clone != null && instruction.Calls(clone)) clones++;
            if (instruction.opcode == OpCodes.Ldfld && durability.Equals(instruction.operand)) { instruction.opcode = OpCodes.Call; instruction.operand = staleRead; reads++; }
            else if (instruction.opcode == OpCodes.Stfld && durability.Equals(instruction.operand)) { writes++;
                // The original instruction is reused as ldarg.2, so labels and blocks attached to
                // it stay on the first emitted instruction.
                if (target.Normalize) { instruction.opcode = OpCodes.Ldarg_2; instruction.operand = null; output.Add(instruction); output.Add(new CodeInstruction(OpCodes.Call, staleWrite)); continue; }
                instruction.opcode = OpCodes.Call; instruction.operand = staleWrite; }
            output.Add(instruction);
        }
        // For example, a target with Reads 2 and Writes 1 whose IL has two loads and no store
        // throws, naming the method and both counts.
        if (reads != target.Reads || writes != target.Writes) throw new InvalidOperationException("Unsupported Living Steel durability call site: " + original.DeclaringType?.FullName + "." + original.Name + ", expected " + target.Reads + " reads/" + target.Writes + " writes, found " + reads + "/" + writes + ".");
        // Copy must call an instance Clone() returning ItemData exactly once, which BladeCopy
        // relies on to get a fresh item back.
        if (original.DeclaringType == typeof(PassiveTree.ForgeHost) && original.Name == "Copy" && (clone == null || clone.IsStatic || clone.ReturnType != typeof(ItemDrop.ItemData) || clones != 1)) throw new InvalidOperationException("Unsupported Living Steel detached weapon clone contract.");
        return output;
    }
    /// <summary>
    /// Binds the session to the current local player. A change of player, network, scene, world id
    /// or player id drops all state through Clear; being outside a confined no-durability-loss
    /// trial, or lacking any game singleton, goes through Leave. When the visit identity changes,
    /// the old session is left before the new one is bound, and each carried slot item then gets
    /// its state created here. An exception from Visit propagates out of the target's prefix.
    /// </summary>
    private static void Prepare() {
        if (_forced) return;
        Player player = Player.m_localPlayer;
        ZNet network = ZNet.instance;
        ZNetScene scene = ZNetScene.instance;
        if (_owner != null && (_owner != player || _network != network || _scene != scene || network == null || _world != network.GetWorldUID() || _character != player.GetPlayerID())) Clear();
        Beyond.Plugin.Runtime.TrialClient trial = BeyondPlugin.Instance?.Runtime?.Client;
        if (player == null || network == null || scene == null || trial?.NoDurabilityLoss != true || !trial.IsConfined(player)) { Leave(); return; }
        string visit = Visit(player);
        // Leave clears _owner and the visit fields, so the assignments below start a fresh
        // session.
        if (_owner != null && _visit != visit) Leave();
        _owner = player; _network = network; _scene = scene; _character = player.GetPlayerID(); _world = network.GetWorldUID(); _visit = visit; _active = true;
        foreach (PassiveTree.ForgeHost.Slot slot in PassiveTree.ForgeHost.Slots) if (slot.Item != null && Carried(slot.Item)) StateFor(slot.Item);
    }
    /// <summary>
    /// Returns the run identity of the current visit: a chain marker's run, else a rift marker's
    /// run, else the return marker in the player's custom data under the numbered key, then the
    /// legacy key. With none of these it throws before the session is bound.
    /// </summary>
    private static string Visit(Player player) {
        if (VisitChainMarker.TryRead(player, out VisitChainMarker.Record chain)) return VisitIdentity("chain:", chain.Run);
        if (RiftVisitMarker.TryRead(player, out RiftVisitMarker.Record rift, out _)) return VisitIdentity("rift:", rift.Run);
        long world = ZNet.instance.GetWorldUID(), character = player.GetPlayerID();
        if (_returnVisitOwner != player || _returnVisitWorld != world || _returnVisitCharacter != character) {
            _returnVisitOwner = player; _returnVisitWorld = world; _returnVisitCharacter = character;
            // The world id is formatted with the invariant culture, so the keys are the same under
            // any locale.
            string identity = world.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _numberedVisit = new NativeReturnVisit("mellarel.beyond.return." + identity);
            _legacyVisit = new NativeReturnVisit("mellarel.beyond.realm.return." + identity);
        }
        string nativeVisit = _numberedVisit.Read(player) ?? _legacyVisit.Read(player);
        if (nativeVisit != null) return nativeVisit;
        throw new InvalidOperationException("Living Steel requires the current native Beyond visit evidence; owned weapons are retained.");
    }
    /// <summary>
    /// Caches the concatenation, so repeated calls with the same prefix and run return the same
    /// string; prefix chain: with run X gives chain:X.
    /// </summary>
    private static string VisitIdentity(string prefix, string run) {
        if (_identityPrefix == prefix && _identityRun == run) return _identityText;
        _identityPrefix = prefix; _identityRun = run;
        return _identityText = prefix + run;
    }
    /// <summary>
    /// Parses the return marker JSON stored under one custom data key and caches the result against
    /// the raw string, so it is parsed again only when the stored text changes.
    /// </summary>
    private sealed class NativeReturnVisit {
        private readonly string _key;
        private string _raw;
        private string _identity;
        internal NativeReturnVisit(string key) => _key = key;
        internal string Read(Player player) {
            // A missing key clears the cache and gives null.
            if (!player.m_customData.TryGetValue(_key, out string raw)) { _raw = _identity = null; return null; }
            if (_raw == raw) return _identity;
            _raw = raw; _identity = null;
            // Text over 2048 characters, or a run that is not a non-empty N-format GUID, yields
            // null; an ArgumentException while parsing also yields null, and that null stays
            // cached for the same raw text.
            if (raw != null && raw.Length <= 2048) try {
                Runtime.ReturnMarker marker = UnityEngine.JsonUtility.FromJson<Runtime.ReturnMarker>(raw);
                if (marker != null && Guid.TryParseExact(marker.run, "N", out Guid run) && run != Guid.Empty) _identity = _key + ":" + marker.run;
            } catch (ArgumentException) { }
            return _identity;
        }
    }
    /// <summary>
    /// Reference scan of the owner's inventory; false when no session is bound.
    /// </summary>
    private static bool Carried(ItemDrop.ItemData item) {
        if (_owner == null) return false;
        foreach (ItemDrop.ItemData carried in _owner.GetInventory().GetAllItems()) if (ReferenceEquals(carried, item)) return true;
        return false;
    }
    /// <summary>
    /// Returns the item's virtual state, creating it on first use. Null means the native field is
    /// used as is: no active or forced session, or the item is in no slot. An existing entry is
    /// returned even during Leave, but a new one is made only outside Leave for a carried, eligible
    /// item.
    /// </summary>
    private static LivingWeaponDurability StateFor(ItemDrop.ItemData item) {
        if (!_active && !_forced) return null;
        PassiveTree.ForgeHost.Slot slot = SlotFor(item);
        if (slot == null) return null;
        if (Virtual.TryGetValue(item, out LivingWeaponDurability state)) return state;
        if (_forced || !Carried(item) || !PassiveTree.ForgeHost.Eligible(item)) return null;
        float maximum = item.GetMaxDurability();
        float? health = null;
        // A live blade's Blade component and network view must name this player, this slot index
        // and this slot's id, or it throws.
        if (slot.Alive) {
            PassiveTree.ForgeHost.Blade blade = slot.Blade.GetComponent<PassiveTree.ForgeHost.Blade>();
            ZNetView view = slot.Blade.GetComponent<ZNetView>();
            if (blade == null || view == null || !view.IsValid() || blade.Keeper != _character || blade.SlotIndex != slot.Index || view.GetZDO().m_uid != slot.Id) throw new InvalidOperationException("Living Steel blade ownership differs from its native inventory slot; owned weapons are retained.");
            // Blade health is taken only in the non-mirrored layout and only when LastH is not
            // negative; it is written back to LastH once the state is stored.
            if (!_mirroredDurability && (float)_lastHealth.GetValue(slot) >= 0f) health = slot.Blade.GetHealth();
        }
        // The ratio argument is the slot's LastK, or 1 in the mirrored layout.
        state = new LivingWeaponDurability(item.m_durability, maximum, health, _mirroredDurability ? 1f : (float)_healthPerDurability.GetValue(slot));
        Virtual.Add(item, state);
        if (health.HasValue) _lastHealth.SetValue(slot, health.Value);
        return state;
    }
    private static PassiveTree.ForgeHost.Slot SlotFor(ItemDrop.ItemData item) => PassiveTree.ForgeHost.Slots.FirstOrDefault(candidate => ReferenceEquals(candidate.Item, item));
    /// <summary>
    /// Stands in for ldfld m_durability in targets. Without a state it returns the field unchanged;
    /// otherwise the state computes the value from the current field and the live maximum
    /// durability.
    /// </summary>
    private static float Read(ItemDrop.ItemData item) {
        LivingWeaponDurability state = StateFor(item);
        if (state == null) return item.m_durability;
        float maximum = item.GetMaxDurability();
        return state.Read(item.m_durability, maximum);
    }
    /// <summary>
    /// Stands in for stfld m_durability in targets; without a state the field is written as usual.
    /// A value below the state's Value counts as spending, anything else as a write: with Value 80,
    /// a store of 75 goes to Spend(75) and 100 to Write(100), and the native field is left alone.
    /// </summary>
    private static void Write(ItemDrop.ItemData item, float value) {
        LivingWeaponDurability state = StateFor(item);
        if (state == null) { item.m_durability = value; return; }
        if (value < state.Value) state.Spend(value);
        else state.Write(value);
    }
    /// <summary>
    /// Dismisses each slot whose virtual state is exhausted and that still has a live blade or a
    /// network id. A slot not yet broken is marked now, with ReviveAt raised to at least now plus
    /// the cooldown: at Time.time 100 and cooldown 30, ReviveAt 120 becomes 130 while 140 stays.
    /// _stopping is reset in finally even when the cooldown check throws.
    /// </summary>
    private static void StopExhausted() {
        _stopping = true;
        try {
            foreach (PassiveTree.ForgeHost.Slot slot in PassiveTree.ForgeHost.Slots) if (slot.Item != null && Virtual.TryGetValue(slot.Item, out LivingWeaponDurability state) && state.Exhausted && (slot.Alive || slot.Id != ZDOID.None)) {
                if (!slot.Broken) {
                    float animate = (float)_animateDelay.Invoke(null, new object[] { "forge.revive-seconds" });
                    // The revive seconds pass through Cooldowns.Of with a native subject; a
                    // non-finite or negative result aborts.
                    float cooldown = (float)_reviveCooldown.Invoke(null, new object[] { animate, PassiveTree.Subject.Native });
                    if (!float.IsFinite(cooldown) || cooldown < 0f) throw new InvalidOperationException("Unsupported Living Steel revival delay.");
                    slot.Broken = true;
                    slot.ReviveAt = Mathf.Max(slot.ReviveAt, Time.time + cooldown);
                }
                PassiveTree.ForgeHost.Dismiss(slot, null);
            }
        } finally {
            _stopping = false;
        }
    }
    /// <summary>
    /// Refills each carried item's virtual state to its maximum, only for the bound owner while
    /// still confined in a no-durability-loss trial and outside Leave and StopExhausted. Read runs
    /// first so the state is synchronised with the current field before the write.
    /// </summary>
    internal static void RepairProtectedSummons(Player player) {
        if (!_active || _forced || _stopping || player == null || player != _owner) return;
        Beyond.Plugin.Runtime.TrialClient trial = BeyondPlugin.Instance?.Runtime?.Client;
        if (trial?.NoDurabilityLoss != true || !trial.IsConfined(player)) return;
        foreach (KeyValuePair<ItemDrop.ItemData, LivingWeaponDurability> pair in Virtual)
            if (Carried(pair.Key)) {
                float maximum = pair.Key.GetMaxDurability();
                pair.Value.Read(pair.Key.m_durability, maximum);
                pair.Value.Write(maximum);
            }
    }
    /// <summary>
    /// Syncs the state with the field using the state's stored maximum, but returns the raw field,
    /// so the KeepShare postfix sees the real durability.
    /// </summary>
    private static float ReadNormalization(ItemDrop.ItemData item) {
        if (Virtual.TryGetValue(item, out LivingWeaponDurability state)) state.Read(item.m_durability, state.Maximum);
        return item.m_durability;
    }
    /// <summary>
    /// The maximum comes from the target's third argument via ldarg.2; unlike Write, both the state
    /// and the field are updated.
    /// </summary>
    private static void WriteNormalization(ItemDrop.ItemData item, float value, float maximum) {
        if (Virtual.TryGetValue(item, out LivingWeaponDurability state)) state.Normalize(value, maximum);
        item.m_durability = value;
    }
    /// <summary>
    /// Dismisses each slot whose item has virtual state, pushes its ReadyAt to at least now plus
    /// the animate delay, then clears all state. _forced makes the Prepare in DismissedBlade return
    /// at once, while Virtual is still filled so DismissedBlade records the dismissed ids in
    /// Retired. An invalid delay throws before Clear, with _forced still reset.
    /// </summary>
    private static void Leave() {
        if (_owner == null) { Clear(); return; }
        _forced = true;
        try {
            float animateDelay = (float)_animateDelay.Invoke(null, new object[] { "forge.animate-delay" });
            if (!float.IsFinite(animateDelay) || animateDelay < 0f) throw new InvalidOperationException("Unsupported Living Steel animation delay.");
            foreach (PassiveTree.ForgeHost.Slot slot in PassiveTree.ForgeHost.Slots) if (slot.Item != null && Virtual.ContainsKey(slot.Item)) { PassiveTree.ForgeHost.Dismiss(slot, null); slot.ReadyAt = Mathf.Max(slot.ReadyAt, Time.time + animateDelay); }
            Clear();
        } finally { _forced = false; }
    }
    /// <summary>
    /// Resets session state and visit caches, but not Retired or its snapshot.
    /// </summary>
    private static void Clear() { Virtual.Clear(); _active = false; _owner = null; _network = null; _scene = null; _character = _world = 0L; _visit = ""; _identityText = _identityRun = _identityPrefix = ""; _returnVisitOwner = null; _returnVisitWorld = _returnVisitCharacter = 0L; _legacyVisit = null; _numberedVisit = null; }
    /// <summary>
    /// True only when the snapshot taken by Retire matches the current local player, network,
    /// scene, player id and world id.
    /// </summary>
    private static bool RetiredSession() => _retiredOwner != null && _retiredOwner == Player.m_localPlayer && _retiredNetwork == ZNet.instance && _retiredScene == ZNetScene.instance && ZNet.instance != null && Player.m_localPlayer != null && _retiredCharacter == Player.m_localPlayer.GetPlayerID() && _retiredWorld == ZNet.instance.GetWorldUID();
    /// <summary>
    /// Ignores ZDOID.None and calls with no bound owner; a set recorded under another session is
    /// emptied before the snapshot is replaced.
    /// </summary>
    private static void Retire(ZDOID id) {
        if (id == ZDOID.None || _owner == null) return;
        if (!RetiredSession()) Retired.Clear();
        _retiredOwner = _owner; _retiredNetwork = _network; _retiredScene = _scene; _retiredCharacter = _character; _retiredWorld = _world;
        Retired.Add(id);
    }
    /// <summary>
    /// After Copy(item, player id) for this session's player and an item with virtual state, the
    /// result must be a new item sharing the drop prefab but not the prefab's own item data, or it
    /// throws. The copy then gets the virtual durability reading instead of the native field value.
    /// </summary>
    [HarmonyPatch]
    private static class BladeCopy {
        private static MethodBase TargetMethod() => Targets().First(target => target.Method.Name == "Copy").Method;
        private static void Postfix(ItemDrop.ItemData __0, long __1, ItemDrop.ItemData __result) {
            if (__0 == null || __result == null || _owner == null || __1 != _character || StateFor(__0) == null) return;
            if (ReferenceEquals(__result, __0) || !ReferenceEquals(__result.m_dropPrefab, __0.m_dropPrefab) || ReferenceEquals(__result, __0.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData)) throw new InvalidOperationException("Living Steel did not create a detached blade weapon; owned items are retained.");
            __result.m_durability = Read(__0);
        }
    }
    /// <summary>
    /// Prefix binds the session and records the slot's id at entry when its item has virtual state;
    /// Postfix retires that id after the native dismissal, and items without state pass ZDOID.None,
    /// which Retire ignores.
    /// </summary>
    [HarmonyPatch]
    private static class DismissedBlade {
        private static MethodBase TargetMethod() {
            Pov6Compatibility.Require("Living Steel dismissal", "ascendancies");
            return Pov6Compatibility.StaticMethod(typeof(PassiveTree.ForgeHost), "Dismiss", typeof(void), typeof(PassiveTree.ForgeHost.Slot), typeof(PassiveTree.ForgeMasterFx.Cue?));
        }
        private static void Prefix(PassiveTree.ForgeHost.Slot __0, out ZDOID __state) { Prepare(); __state = __0.Item != null && Virtual.ContainsKey(__0.Item) ? __0.Id : ZDOID.None; }
        private static void Postfix(ZDOID __state) => Retire(__state);
    }
    [HarmonyPatch]
    private static class RetiredBreak {
        private static bool Prepare() { Targets(); return !_mirroredDurability; }
        private static MethodBase TargetMethod() => Targets().First(target => target.Method.Name == "Broken").Method;
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(ZDOID __1) {
            if (Retired.Count == 0) return true;
            if (!RetiredSession()) { Retired.Clear(); return true; }
            return !Retired.Contains(__1);
        }
        /// <summary>
        /// Skips when neither active nor forced, or for an out-of-range index. A slot whose item
        /// has virtual state, is broken and has no id left gets the passed id retired, so a repeat
        /// Broken for it is skipped.
        /// </summary>
        private static void Postfix(int __0, ZDOID __1) {
            if (!_active && !_forced || __0 < 0 || __0 >= PassiveTree.ForgeHost.Slots.Length) return;
            PassiveTree.ForgeHost.Slot slot = PassiveTree.ForgeHost.Slots[__0];
            if (slot.Item != null && Virtual.ContainsKey(slot.Item) && slot.Broken && slot.Id == ZDOID.None) Retire(__1);
        }
    }
    /// <summary>
    /// Before the ascendancies module's scene-end postfix runs, drops all virtual state, the
    /// Retired set and its session snapshot.
    /// </summary>
    [HarmonyPatch]
    private static class SceneEnd {
        private static MethodBase TargetMethod() {
            System.Reflection.Assembly assembly = Pov6Compatibility.Require("Living Steel scene cleanup", "ascendancies");
            return Pov6Compatibility.StaticMethod(assembly.GetType("PassiveTree.ForgeHost+SceneEnd", true), "Postfix", typeof(void));
        }
        private static void Prefix() { Clear(); Retired.Clear(); _retiredOwner = null; _retiredNetwork = null; _retiredScene = null; _retiredCharacter = _retiredWorld = 0L; }
    }
}
