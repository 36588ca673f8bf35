/*
 * Installs Harmony patches that tie Balrog-specific fire behaviour into another plugin's assembly
 * and into the game's own code. Each installer runs at most once and patches only after SHA-256
 * digests of the target binaries match expected values. BalrogBurnCompatibility makes the breath
 * and weapon burn pools count as the native burning effect for classification, lookup, duration
 * scaling and cleansing. The other three classes each have one job: lower the fire value for hits
 * from Balrog attackers, route a gem's health-damage call through a share scaler, and shrink
 * healing for a burn penalty. On any failure, an installer logs a warning and tries to unpatch
 * whatever it had already applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Beyond.Core;
using Beyond.Plugin.World;

namespace Beyond.Plugin.Integration
{
    /// <summary>
    /// Holds the install state and the patch callbacks. The postfixes check Ready first, so they do
    /// nothing unless all seven patches went in.
    /// </summary>
    internal static class BalrogBurnCompatibility
    {
        /// <summary>
        /// Makes Install run once; later calls just return the cached Ready.
        /// </summary>
        private static bool _attempted;
        /// <summary>
        /// Bound to the dependency's ScaleAilment before that method is patched. ScalePool uses it
        /// to scale each pool under the pool's own hash. It is cleared when install fails.
        /// </summary>
        private static System.Action<SEMan, int, float> _scale;
        /// <summary>
        /// Limits ScalePool's warning to the first runtime failure, so a per-tick error does not
        /// flood the log.
        /// </summary>
        private static bool _runtimeWarned;
        internal static bool Ready { get; private set; }

        /// <summary>
        /// The order matters. It checks the dependency digest, then the native digest, then
        /// resolves every target with exact signatures, and only then patches. A failure at any
        /// point rolls back the patches recorded so far and leaves Ready false.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            // Throws instead of returning null, so a missing callback aborts the install rather
            // than passing null to HarmonyMethod.
            MethodInfo Callback(string method) =>
                AccessTools.DeclaredMethod(typeof(BalrogBurnCompatibility), method)
                ?? throw new MissingMethodException(method);
            if (_attempted) return Ready;
            _attempted = true;
            // Pairs are recorded before each Patch call, so the rollback also tries to remove a
            // patch whose application threw partway.
            var patches = new System.Collections.Generic.List<(MethodInfo Target, MethodInfo Callback)>();
            try
            {
                // Gets the dependency assembly; the expected digest is then looked up by that
                // plugin's installed version string, and an empty result stops the install.
                var assembly = Pov6Compatibility.Require("Isolated Balrog burns", "stats");
                var expected = PovBinaryCompatibility.AssemblyHash(
                    BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString());
                if (expected.Length == 0) throw new InvalidOperationException("Requires an inspected Path of Valheiman build.");
                Fingerprint(assembly, expected);
                // The game assembly's digest must be accepted by
                // NativeGameCompatibility.BurnClient as well; otherwise the burn bridge is not
                // installed.
                if (!NativeGameCompatibility.BurnClient(BinaryHash(typeof(Character).Assembly)))
                    throw new NotSupportedException("The native burn implementation has not been audited.");
                // Resolves a static void method with exact parameter types. GetType with
                // throwOnError true turns a missing type into an exception that the catch handles.
                MethodInfo M(string type, string method, Type[] args) => Pov6Compatibility.StaticMethod(
                    assembly.GetType(type, true), method, typeof(void), args);
                var add = M("PassiveTree.Effects+SEMan_AddStatusEffect", "Postfix",
                    new[] { typeof(SEMan), typeof(StatusEffect) });
                var spread = M("PassiveTree.AilmentOps+Residual", "Postfix",
                    new[] { typeof(SEMan), typeof(StatusEffect) });
                var ignited = M("PassiveTree.EventNet+Ignited", "Prefix",
                    new[] { typeof(SEMan), typeof(StatusEffect), typeof(bool).MakeByRefType() });
                var scale = M("PassiveTree.Effects", "ScaleAilment", new[] { typeof(SEMan), typeof(int), typeof(float) });
                var ground = M("PassiveTree.AilmentOps+Ground", "Postfix", new[] { typeof(Player) });
                // The Have and Remove postfixes take ref bool __result, so both native methods
                // must exist with these parameters and return bool.
                var have = AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.HaveStatusEffect),
                    new[] { typeof(int) });
                var remove = AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.RemoveStatusEffect),
                    new[] { typeof(int), typeof(bool) });
                if (have == null || remove == null || have.ReturnType != typeof(bool) ||
                    remove.ReturnType != typeof(bool)) throw new MissingMethodException("Native burn condition/cleanse ABI.");
                // Created before the loop patches ScaleAilment, so a signature mismatch fails here
                // with nothing patched yet.
                _scale = (Action<SEMan, int, float>)Delegate.CreateDelegate(
                    typeof(Action<SEMan, int, float>), scale);
                // The third tuple element picks the patch kind: true installs a transpiler (add,
                // spread, ignited, ground) and false installs a postfix (scale, have, remove).
                foreach (var patch in new[] {
                    (add, Callback(nameof(DefinitionName)), true),
                    (spread, Callback(nameof(DefinitionHash)), true),
                    (ignited, Callback(nameof(DefinitionHash)), true),
                    (scale, Callback(nameof(Scale)), false),
                    (ground, Callback(nameof(Ground)), true),
                    (have, Callback(nameof(Have)), false),
                    (remove, Callback(nameof(Remove)), false) })
                {
                    patches.Add((patch.Item1, patch.Item2));
                    var callback = new HarmonyMethod(patch.Item2);
                    if (patch.Item3)
                        harmony.Patch(patch.Item1, transpiler: callback);
                    else
                        harmony.Patch(patch.Item1, postfix: callback);
                }
                // Set only after all seven patches succeed. Until then, Scale, Have and Remove
                // return early.
                Ready = true;
                UnityEngine.Debug.Log("Beyond isolated Balrog burns prepared: doubled breath and " +
                    "ordinary weapon/nova pools, pinned PoV classification/cleanse bridges.");
            }
            catch (Exception error)
            {
                Ready = false;
                _scale = null;
                // Each unpatch has its own try, so one failed removal does not stop the rest from
                // being attempted.
                foreach (var patch in patches)
                {
                    try { harmony.Unpatch(patch.Target, patch.Callback); }
                    catch (Exception cleanup)
                    {
                        UnityEngine.Debug.LogWarning("Beyond Balrog-burn hook cleanup: " +
                            cleanup.GetBaseException().Message);
                    }
                }
                UnityEngine.Debug.LogWarning("Beyond isolated Balrog burns unavailable; native fire " +
                    "retained. " + error.GetBaseException().Message);
            }
            return Ready;
        }

        /// <summary>
        /// Compares the file digest of the assembly with the expected string and throws on any
        /// difference, including differences in letter case.
        /// </summary>
        private static void Fingerprint(Assembly assembly, string expected)
        {
            if (BinaryHash(assembly) != expected)
                throw new NotSupportedException("An inspected burn dependency differs: " + assembly.GetName().Name);
        }

        /// <summary>
        /// Hashes the assembly's file on disk, not its loaded image. BitConverter gives uppercase
        /// pairs such as "AB-01", and removing dashes yields "AB01".
        /// </summary>
        private static string BinaryHash(Assembly assembly)
        {
            using var stream = System.IO.File.OpenRead(assembly.Location);
            using var hash = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Finds a call to UnityEngine.Object.get_name directly followed by a static int
        /// GetStableHashCode(string) call. It replaces that pair with a single NameHash call, and
        /// exactly one such pair must exist. The stack shape is kept: the object goes in and an int
        /// comes out.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> DefinitionName(
            System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList();
            int replaced = 0;
            // Stops one short of the end so the lookahead at i + 1 stays in range.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (!(code[i].operand is MethodInfo getter) || getter.Name != "get_name" ||
                    getter.DeclaringType != typeof(UnityEngine.Object)) continue;
                if (!(code[i + 1].operand is MethodInfo call) || call.Name != "GetStableHashCode" ||
                    !call.IsStatic || call.ReturnType != typeof(int) ||
                    call.GetParameters().Length != 1 || call.GetParameters()[0].ParameterType != typeof(string))
                    continue;
                // Refuses to rewrite when the hash call carries an exception-block marker, because
                // that instruction is about to become a Nop.
                if (code[i + 1].blocks.Count != 0) throw new NotSupportedException("Burn definition hash has an exception boundary.");
                code[i].opcode = OpCodes.Call;
                code[i].operand = AccessTools.DeclaredMethod(typeof(BalrogBurnCompatibility), nameof(NameHash));
                // Turning the second call into a Nop, rather than removing it, keeps the list
                // length and any labels on that instruction in place.
                code[i + 1].opcode = OpCodes.Nop;
                code[i + 1].operand = null;
                replaced++;
            }
            // Zero matches or several matches both abort the install, so an unexpected shape of
            // the target method is never half-rewritten.
            if (replaced != 1) throw new NotSupportedException("Expected one PoV burn definition name hash.");
            return code;
        }

        /// <summary>
        /// Used for both the spread and the ignited targets. It redirects their single
        /// StatusEffect.NameHash call to EffectHash, which takes the same receiver as its one
        /// argument and returns the same int.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> DefinitionHash(
            System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList();
            int replaced = 0;
            var hash = AccessTools.DeclaredMethod(typeof(StatusEffect), nameof(StatusEffect.NameHash));
            foreach (var instruction in code)
            {
                // Equals handles null operands and non-method operands, so only calls to the exact
                // NameHash method match.
                if (!Equals(instruction.operand, hash)) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BalrogBurnCompatibility), nameof(EffectHash));
                replaced++;
            }
            if (replaced != 1) throw new NotSupportedException("Expected one PoV burn status hash.");
            return code;
        }

        /// <summary>
        /// Swaps the single instance call SEMan.GetStatusEffect(int) for the static
        /// ReadBurning(SEMan, int). The receiver and the hash already on the stack become its two
        /// arguments.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Ground(
            System.Collections.Generic.IEnumerable<CodeInstruction> input)
        {
            var code = input.ToList();
            int replaced = 0;
            var native = AccessTools.DeclaredMethod(typeof(SEMan), nameof(SEMan.GetStatusEffect), new[] { typeof(int) });
            foreach (var instruction in code)
            {
                if (!Equals(instruction.operand, native)) continue;
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(BalrogBurnCompatibility), nameof(ReadBurning));
                replaced++;
            }
            if (replaced != 1) throw new NotSupportedException("Expected one native pool lookup in PoV Ember trail.");
            return code;
        }

        /// <summary>
        /// True for an effect owned by either pool class.
        /// </summary>
        private static bool Attributed(StatusEffect effect) =>
            BalrogBreathBurn.IsOurs(effect) || BalrogFireBurn.IsOurs(effect);
        /// <summary>
        /// Pool effects report the native burning hash, so the dependency classifies them as native
        /// burning. Other effects keep the original name-hash result.
        /// </summary>
        private static int NameHash(StatusEffect effect) =>
            Attributed(effect) ? BalrogBreathBurn.NativeHash : effect.name.GetStableHashCode();
        private static int EffectHash(StatusEffect effect) =>
            Attributed(effect) ? BalrogBreathBurn.NativeHash : effect.NameHash();
        /// <summary>
        /// Any hash other than the native burning hash passes straight to the game. For the burning
        /// hash, it returns the breath pool if it still has budget, then the weapon pool if it has
        /// budget, and otherwise the native effect.
        /// </summary>
        private static StatusEffect ReadBurning(SEMan sem, int hash)
        {
            if (hash != BalrogBreathBurn.NativeHash) return sem.GetStatusEffect(hash);
            var breath = BalrogBreathBurn.Current(sem);
            if (breath != null && BalrogBreathBurn.HasBudget(breath)) return breath;
            var weapon = BalrogFireBurn.Current(sem);
            return weapon != null && BalrogFireBurn.HasBudget(weapon)
                ? (StatusEffect)weapon : sem.GetStatusEffect(hash);
        }

        /// <summary>
        /// Runs after the dependency scales native burning, and only for that hash. It then repeats
        /// the same factor for each active pool under the pool's own hash. Parameters bind by
        /// position: manager, hash, factor.
        /// </summary>
        private static void Scale(SEMan __0, int __1, float __2)
        {
            if (!Ready || __1 != BalrogBreathBurn.NativeHash) return;
            var breath = BalrogBreathBurn.Current(__0);
            var weapon = BalrogFireBurn.Current(__0);
            if (breath != null) ScalePool(__0, breath, BalrogBreathBurn.Hash, __2);
            if (weapon != null) ScalePool(__0, weapon, BalrogFireBurn.Hash, __2);
        }

        /// <summary>
        /// Snapshots the ttl and, for breath pools, the budget before scaling. If either value
        /// moved and the pool's duration is now zero or less, Rebudget is called. For example, a
        /// ttl going from 4 to 3 with GetDuration() at 0 triggers it.
        /// </summary>
        private static void ScalePool(SEMan sem, SE_Burning burn, int hash, float factor)
        {
            try
            {
                var breath = burn as BalrogBreathBurn;
                float before = burn.m_ttl, budget = breath == null ? 0f : BalrogBreathBurn.Budget(breath);
                _scale(sem, hash, factor);
                if (breath != null && burn.GetDuration() <= 0f && (before != burn.m_ttl || budget != BalrogBreathBurn.Budget(breath)))
                    BalrogBreathBurn.Rebudget(breath);
            }
            catch (Exception error)
            {
                // Logs only the first failure; later failures are swallowed silently and scaling
                // of that pool is skipped.
                if (_runtimeWarned) return;
                _runtimeWarned = true;
                UnityEngine.Debug.LogWarning("Beyond isolated Balrog burn duration compatibility: " +
                    error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Can only turn a false result into true, when the native lookup missed but a pool is
        /// active. A true result from the game is never changed.
        /// </summary>
        private static void Have(SEMan __instance, int __0, ref bool __result)
        {
            if (!Ready || __result || __0 != BalrogBreathBurn.NativeHash) return;
            if (BalrogBreathBurn.Current(__instance) != null || BalrogFireBurn.Current(__instance) != null) __result = true;
        }

        /// <summary>
        /// Removes each active pool with the same flag that was passed to the original call. It ORs
        /// into __result, so the call reports true if the native removal or any pool removal
        /// succeeded.
        /// </summary>
        private static void Remove(SEMan __instance, int __0, bool __1, ref bool __result)
        {
            if (!Ready || __0 != BalrogBreathBurn.NativeHash) return;
            if (BalrogBreathBurn.Current(__instance) != null)
                __result |= __instance.RemoveStatusEffect(BalrogBreathBurn.Hash, __1);
            if (BalrogFireBurn.Current(__instance) != null)
                __result |= __instance.RemoveStatusEffect(BalrogFireBurn.Hash, __1);
        }
    }


    /// <summary>
    /// Adds a prefix to the resistance layer method that lowers its float argument for fire damage
    /// dealt by Balrog attackers.
    /// </summary>
    internal static class BalrogFirePenetration
    {
        /// <summary>
        /// Subtracted from Layer's float argument; for example, 0.6 becomes 0.35.
        /// </summary>
        internal const float Amount = 0.25f;
        private static bool _attempted;
        /// <summary>
        /// Runs once. It checks the dependency digest, then builds Layer's exact signature from the
        /// nested Marked and Ledger types before patching.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_attempted) return;
            _attempted = true;
            MethodInfo target = null, callback = null;
            try
            {
                var assembly = Pov6Compatibility.Require("Balrog fire penetration", "stats");
                var expected = PovBinaryCompatibility.AssemblyHash(
                    BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString());
                if (expected.Length == 0) throw new InvalidOperationException("Requires an inspected Path of Valheiman build.");
                string actual;
                using (var stream = System.IO.File.OpenRead(assembly.Location))
                using (var hash = System.Security.Cryptography.SHA256.Create())
                    actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                // Any digest mismatch aborts the install before a type lookup or patch is
                // attempted.
                if (actual != expected) throw new NotSupportedException("The PoV binary differs from its inspected resistance layer.");
                var vanilla = assembly.GetType("PassiveTree.VanillaResists", true);
                var marked = vanilla.GetNestedType("Marked", BindingFlags.NonPublic | BindingFlags.Public)
                    ?? throw new MissingMemberException("VanillaResists.Marked");
                var ledger = vanilla.GetNestedType("Ledger", BindingFlags.NonPublic | BindingFlags.Public)
                    ?? throw new MissingMemberException("VanillaResists.Ledger");
                target = Pov6Compatibility.StaticMethod(vanilla, "Layer", typeof(void),
                    new[] { typeof(HitData), marked, ledger, typeof(HitData.DamageType), typeof(float) });
                callback = AccessTools.DeclaredMethod(typeof(BalrogFirePenetration), nameof(Fire));
                if (callback == null) throw new MissingMethodException("Balrog fire penetration callback.");
                harmony.Patch(target, prefix: new HarmonyMethod(callback));
            }
            catch (Exception error)
            {
                // Unpatches only when both methods were resolved, since Patch cannot have run
                // otherwise.
                if (target != null && callback != null)
                {
                    try { harmony.Unpatch(target, callback); }
                    catch (Exception cleanup) { UnityEngine.Debug.LogWarning("Beyond Balrog fire-penetration cleanup: " + cleanup.GetBaseException().Message); }
                }
                UnityEngine.Debug.LogWarning("Beyond Balrog 25% fire penetration unavailable; " +
                    "existing resistance rules retained. " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Harmony binds these by position: __0 is the hit, __3 is the damage type, and __4 is the
        /// float, taken by ref. The value is left unchanged unless the damage is fire, the hit is
        /// an EnemyHit, the fire damage is positive and finite, the value is finite, and the
        /// attacker is a Balrog.
        /// </summary>
        private static void Fire(HitData __0, HitData.DamageType __3, ref float __4)
        {
            if (__3 != HitData.DamageType.Fire || __0.m_hitType != HitData.HitType.EnemyHit ||
                __0.m_damage.m_fire <= 0f || float.IsInfinity(__0.m_damage.m_fire) ||
                float.IsNaN(__4) || float.IsInfinity(__4) ||
                !BalrogCreatures.Is(__0.GetAttacker())) return;
            __4 -= Amount;
        }
    }

    internal static class BalrogGemHealthResistance
    {
        /// <summary>
        /// Has the same shape as the dependency's HealthHit, so the rewritten call site needs no
        /// stack changes.
        /// </summary>
        private delegate HitData.DamageTypes HealthHitCall(Character target, HitData.DamageTypes original, float share);
        /// <summary>
        /// Bound to the HealthHit method itself, so HealthContribution can forward the scaled share
        /// to it.
        /// </summary>
        private static HealthHitCall _nativeHealthHit;
        /// <summary>
        /// Kept so the transpiler can match call sites against this exact method.
        /// </summary>
        private static MethodInfo _healthHitMethod;
        private static bool _attempted;
        internal static void Install(Harmony harmony)
        {
            if (_attempted) return;
            _attempted = true;
            MethodInfo target = null, callback = null;
            try
            {
                var pov = Pov6Compatibility.Require("Balrog Flesh Rend resistance", "gems");
                // Requires an exact plugin version string and the matching file digest before any
                // type is resolved.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos["treextr.pathofvalheiman"].Metadata.Version.ToString() != "6.0.16")
                    throw new NotSupportedException("Requires the inspected PoV 6.0.16 implementation.");
                using (var stream = System.IO.File.OpenRead(pov.Location))
                using (var hash = System.Security.Cryptography.SHA256.Create())
                    if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") != PovBinaryCompatibility.AssemblyHash("6.0.16"))
                        throw new NotSupportedException("PoV differs from its inspected Flesh Rend binary.");
                var runtime = pov.GetType("PassiveTree.Gems.GemRuntime", true);
                var node = pov.GetType("PassiveTree.Gems.Node", true);
                var gemEvent = pov.GetType("PassiveTree.Gems.GemEvent", true);
                target = Pov6Compatibility.StaticMethod(runtime, "Run", typeof(void),
                    new[] { node, gemEvent, typeof(Player) });
                var boss = pov.GetType("PassiveTree.BossSigilPowers", true);
                _healthHitMethod = Pov6Compatibility.StaticMethod(boss, "HealthHit", typeof(HitData.DamageTypes),
                    new[] { typeof(Character), typeof(HitData.DamageTypes), typeof(float) });
                // Rejects open generic methods, since the delegate binding and the call matching
                // assume closed signatures.
                if (target.ContainsGenericParameters || _healthHitMethod.ContainsGenericParameters)
                    throw new NotSupportedException("The inspected gem methods must be closed static contracts.");
                // A null target and the delegate type bind it as a static call.
                _nativeHealthHit = AccessTools.MethodDelegate<HealthHitCall>(_healthHitMethod, null, true);
                callback = AccessTools.DeclaredMethod(typeof(BalrogGemHealthResistance), nameof(Transpiler))
                    ?? throw new MissingMethodException("The scoped Flesh Rend adapter is unavailable.");
                // Harmony runs the transpiler during Patch, so _healthHitMethod must already be
                // assigned at this point.
                harmony.Patch(target, transpiler: new HarmonyMethod(callback));
                UnityEngine.Debug.Log("Beyond Balrog Flesh Rend resistance prepared: exact PoV 6.0.16 target-health component retains 25% after native boss reduction.");
            }
            catch (Exception error)
            {
                // A cleanup failure is appended to the same warning rather than logged on its own.
                var message = error.GetBaseException().Message;
                if (target != null && callback != null)
                {
                    try { harmony.Unpatch(target, callback); }
                    catch (Exception cleanup) { message += " Scoped cleanup: " + cleanup.GetBaseException().Message; }
                }
                UnityEngine.Debug.LogWarning("Beyond Balrog Flesh Rend resistance unavailable; native gem damage retained. " + message);
            }
        }

        /// <summary>
        /// Priority.Last makes this transpiler run after others on the same method, so it matches
        /// the HealthHit call in their output.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var resist = AccessTools.DeclaredMethod(typeof(BalrogGemHealthResistance),
                nameof(HealthContribution));
            if (_healthHitMethod == null || resist == null)
                throw new MissingMethodException("Flesh Rend component contracts were not inspected.");
            int replaced = 0;
            foreach (var instruction in code)
                if (instruction.Calls(_healthHitMethod))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = resist;
                    replaced++;
                }
            // Anything other than exactly one rewritten call makes Patch throw, which triggers
            // rollback.
            if (replaced != 1)
                throw new InvalidOperationException("Unsupported Flesh Rend component boundary; expected one HealthHit call, found " +
                    replaced + ".");
            return code;
        }

        /// <summary>
        /// Takes the same arguments as HealthHit. It rescales only the share, based on whether the
        /// target is a Balrog, and then calls the native method.
        /// </summary>
        private static HitData.DamageTypes HealthContribution(Character target, HitData.DamageTypes original,
            float share)
        {
            var scaled = BalrogGemHealthRules.ScaleShare(share, BalrogCreatures.Is(target));
            return _nativeHealthHit(target, original, scaled);
        }
    }
    /// <summary>
    /// Rewrites the native heal RPC so the incoming amount passes through Scale before it is added
    /// to health.
    /// </summary>
    internal static class BalrogRecoverySuppression
    {
        private static bool _attempted;
        private static bool _ready;
        /// <summary>
        /// The installing thread's id. Scale returns the amount unchanged on any other thread.
        /// </summary>
        private static int _thread;

        internal static void Install(Harmony harmony)
        {
            if (_attempted) return;
            _attempted = true;
            // Captured before the try, so the value is set even if the install later fails.
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            MethodInfo target = null, callback = null;
            try
            {
                string hash;
                using (var stream = System.IO.File.OpenRead(typeof(Character).Assembly.Location))
                using (var algorithm = System.Security.Cryptography.SHA256.Create())
                    hash = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
                // The game assembly's digest must equal one of two fixed values, or the patch is
                // not applied.
                if (hash != "9B7EEDA2705790B33BB66DD0F092D65EB24F73333B061648A186BD687F534CA4" &&
                    hash != "B885C68E7F4865BB398543D4A36246B68B547DED9A0FCB8D1CEFE5F762EA3BA0")
                    throw new NotSupportedException("The native healing implementation has not been audited.");
                target = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.RPC_Heal),
                    new[] { typeof(long), typeof(float), typeof(bool) });
                // The parameter-name checks pin argument positions: arg0 is this, arg1 is sender
                // and arg2 is hp. The transpiler loads and stores arg2 by that index.
                if (target == null || target.IsStatic || target.ReturnType != typeof(void) ||
                    target.GetParameters()[0].Name != "sender" ||
                    target.GetParameters()[1].Name != "hp" || target.GetParameters()[2].Name != "showText")
                    throw new MissingMethodException("Unsupported native owner-healing RPC signature.");
                callback = AccessTools.DeclaredMethod(typeof(BalrogRecoverySuppression), nameof(Transpiler));
                if (callback == null) throw new MissingMethodException(nameof(Transpiler));
                harmony.Patch(target, transpiler: new HarmonyMethod(callback));
                _ready = true;
            }
            catch (Exception error)
            {
                _ready = false;
                if (target != null && callback != null)
                {
                    try { harmony.Unpatch(target, callback); }
                    catch (Exception cleanup)
                    {
                        UnityEngine.Debug.LogWarning("Beyond Balrog healing-hook cleanup: " +
                            cleanup.GetBaseException().Message);
                    }
                }
                UnityEngine.Debug.LogWarning("Beyond Balrog burning healing reduction unavailable; " +
                    "ordinary healing retained. " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the amount unchanged when the hook is not ready, when called on another thread,
        /// or when the amount is non-finite or not positive. Otherwise
        /// BalrogRecoveryRules.HealAmount decides, given whether the victim has the burn recovery
        /// penalty.
        /// </summary>
        private static float Scale(Character victim, float health)
        {
            if (!_ready || System.Threading.Thread.CurrentThread.ManagedThreadId != _thread ||
                !float.IsFinite(health) || health <= 0f) return health;
            return BalrogRecoveryRules.HealAmount(health, BalrogBreathBurn.HasRecoveryPenalty(victim));
        }

        /// <summary>
        /// Looks for the sequence ldloc.0, ldarg.2, add, ldarg.0, GetMaxHealth, Mathf.Min, stloc.1
        /// right after a ret, which stores Min(loc0 + hp, max health) into loc1. It inserts code
        /// before that sequence that replaces hp with Scale(this, hp). For example, with loc0 50
        /// and hp 20 scaled to 10, loc1 becomes Min(60, max).
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var max = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.GetMaxHealth), Type.EmptyTypes);
            var min = AccessTools.DeclaredMethod(typeof(UnityEngine.Mathf), nameof(UnityEngine.Mathf.Min), new[] { typeof(float), typeof(float) });
            var set = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetHealth), new[] { typeof(float) });
            var scale = AccessTools.DeclaredMethod(typeof(BalrogRecoverySuppression), nameof(Scale));
            int insertion = -1, accepted = 0, sets = 0, inserted = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(set)) sets++;
                if (code[i].Calls(scale)) inserted++;
                // The bounds keep the i - 1 lookback and the six-instruction lookahead inside the
                // list.
                if (i >= 1 && i + 6 < code.Count &&
                    code[i - 1].opcode == OpCodes.Ret &&
                    code[i].opcode == OpCodes.Ldloc_0 && code[i + 1].opcode == OpCodes.Ldarg_2 &&
                    code[i + 2].opcode == OpCodes.Add && code[i + 3].opcode == OpCodes.Ldarg_0 &&
                    code[i + 4].Calls(max) && code[i + 5].Calls(min) &&
                    code[i + 6].opcode == OpCodes.Stloc_1)
                {
                    insertion = i; accepted++;
                }
            }
            // Requires exactly one match and exactly one SetHealth call. It also requires that
            // Scale is not already present, which prevents a second insertion, and that the first
            // matched instruction has no exception-block marker.
            if (accepted != 1 || sets != 1 || inserted != 0 || code[insertion].blocks.Count != 0)
                throw new NotSupportedException("Unsupported native accepted-healing calculation boundary.");

            // Moves the labels of the matched instruction to the inserted ldarg.0, so branches
            // that jumped to the calculation now run the scaling first.
            var owner = new CodeInstruction(OpCodes.Ldarg_0);
            owner.MoveLabelsFrom(code[insertion]);
            code.InsertRange(insertion, new[] {
                owner,
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, scale),
                new CodeInstruction(OpCodes.Starg_S, (byte)2)
            });
            return code;
        }
    }
}
