/*
 * Keeps a freshly spawned managed creature at full health once its maximum health has stopped
 * changing, and drops that goal if the creature takes damage or spends health first. BeginNew
 * attaches an armed guard, records the creature's network identity and realm fields, and sets the
 * Handled and Pending flags on the ZDO. CompleteConfiguration then either publishes the maximum at
 * once or defers it, and enables the component. LateUpdate waits for MaximumSettled, applies any
 * deferred maximum, ensures difficulty, and fills health before cancelling. Harmony patches record
 * maximum changes or cancel, and Cancel clears Pending only while the ZDO still matches the
 * recorded identity.
 */
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World
{
    internal sealed class FreshSpawnHealth : MonoBehaviour
    {
        private const string Pending = "mellarel.beyond.freshHealthPending";
        /// <summary>
        /// Handled is only ever set to true in this class, so it stays set on the ZDO after the
        /// guard finishes or cancels.
        /// </summary>
        private const string Handled = "mellarel.beyond.birthHealthHandled";
        private Character _character;
        private ZNetView _view;
        private bool _armed;
        private bool _configured;
        /// <summary>
        /// Unscaled time at arming; Eligible passes the time elapsed since then to CanFinish.
        /// </summary>
        private double _born;
        private int _frame;
        /// <summary>
        /// _frame is the arming frame, and _maximumFrame is moved forward by the SetMaxHealth
        /// postfix; MaximumSettled compares both with the current frame.
        /// </summary>
        private int _maximumFrame;
        private int _generation;
        private int _floor;
        private int _prefab;
        private long _authority;
        private ZDOID _id;
        private bool _pendingTrialMaximum;
        /// <summary>
        /// Base maximum times level, kept until LateUpdate publishes it.
        /// </summary>
        private float _trialRawMaximum;
        private string _run = "";
        private string _realm = "";
        private string _catalogue = "";
        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            // Stays disabled until CompleteConfiguration succeeds, so LateUpdate does not run for
            // a guard that is unconfigured.
            enabled = false;
        }
        public static FreshSpawnHealth BeginNew(Character creature)
        {
            // Players, dead creatures and creatures without a valid network view are never armed.
            var realm = creature.GetComponent<ZNetView>(); if (creature.IsPlayer() || creature.IsDead() || realm == null || !realm.IsValid()) return null;
            var z = realm.GetZDO();
            var run = z.GetString("mellarel.beyond.run", ""); var floor = z.GetInt("mellarel.beyond.floor", -1);
            // Prefabs listed in SharedRealmCreatures also need a running ZNet and Owned to be
            // true; other managed creatures qualify on IsManagedCreature alone.
            var ownedShared = Beyond.Plugin.Integration.PovAdapter.IsManagedCreature(z)
                && (!SharedRealmCreatures.Is(z.GetPrefab()) || ZNet.instance != null && SharedRealmCreatures.Owned(z));
            if (!Beyond.Core.FreshSpawnHealthRules.CanArm(realm.IsOwner(), ownedShared, z.GetBool(Handled, false),
                run, floor)) return null;
            // An existing guard is reused, so arming again overwrites every recorded field.
            var guard = creature.GetComponent<FreshSpawnHealth>() ?? creature.gameObject.AddComponent<FreshSpawnHealth>();
            guard._armed = true; guard._configured = false; guard._born = Time.unscaledTimeAsDouble;
            guard._frame = Time.frameCount; guard._maximumFrame = Time.frameCount;
            guard._id = z.m_uid; guard._prefab = z.GetPrefab(); guard._authority = z.GetOwner();
            guard._floor = floor; guard._run = run; guard._generation = z.GetInt("mellarel.beyond.realmGeneration", -1);
            guard._realm = z.GetString("mellarel.beyond.realm", ""); guard._catalogue = z.GetString("mellarel.beyond.realmCatalogue", "");
            // Removing the handler before adding it keeps a reused guard from being subscribed
            // twice.
            creature.m_onDamaged -= guard.OnDamaged; creature.m_onDamaged += guard.OnDamaged;
            z.Set(Handled, true); z.Set(Pending, true);
            return guard;
        }
        public void CompleteConfiguration(bool initializeMaximum = false)
        {
            if (_configured) throw new System.InvalidOperationException("A fresh birth cannot complete configuration twice.");
            // A guard that lost eligibility is cancelled; it only throws when the caller asked for
            // the maximum to be set up.
            if (!_armed || !Eligible()) {
                Cancel();
                if (initializeMaximum) throw new System.InvalidOperationException("The exact fresh birth was lost before maximum publication.");
                return;
            }
            try {
                // The raw maximum is base times level, so a base of 200 at level 3 gives 600,
                // published now or held for LateUpdate.
                if (Beyond.Plugin.Integration.FreshSpawnMaximumRules.PublishSynchronously(initializeMaximum, _floor))
                    Beyond.Plugin.Integration.PovSpawnHealth.InitializeMaximum(_character,
                        _character.GetMaxHealthBase() * _character.GetLevel());
                else if (initializeMaximum) {
                    _pendingTrialMaximum = true;
                    _trialRawMaximum = _character.GetMaxHealthBase() * _character.GetLevel();
                }
                // Publishing can change the creature, so eligibility is checked again before the
                // guard is marked configured.
                if (!Eligible()) throw new System.InvalidOperationException("The exact fresh birth changed during maximum publication.");
                _configured = true; enabled = true;
            } catch { Cancel(); throw; }
        }
        internal bool AllowsMaximumPublication => _armed && Eligible();
        /// <summary>
        /// True only while Pending is set and the loaded instance has a configured guard that is
        /// still eligible.
        /// </summary>
        public static bool IsSettling(ZDO z)
        {
            if (!z.GetBool(Pending, false) || ZNetScene.instance == null) return false;
            var creature = ZNetScene.instance.FindInstance(z.m_uid);
            var guard = creature != null ? creature.GetComponent<FreshSpawnHealth>() : null;
            return guard != null && guard._configured && guard.Eligible();
        }
        /// <summary>
        /// Any change of owner, prefab, run, floor, realm, catalogue or generation makes the
        /// recorded identity stale.
        /// </summary>
        private bool Exact(ZDO z) => z.m_uid == _id && z.GetPrefab() == _prefab && z.GetOwner() == _authority
            && z.GetString("mellarel.beyond.run", "") == _run && z.GetInt("mellarel.beyond.floor", -1) == _floor
            && z.GetString("mellarel.beyond.realm", "") == _realm && z.GetString("mellarel.beyond.realmCatalogue", "") == _catalogue
            && z.GetInt("mellarel.beyond.realmGeneration", -1) == _generation && Beyond.Plugin.Integration.PovAdapter.IsManagedCreature(z);
        private bool Eligible()
        {
            if (_view == null || !_view.IsValid() || _character == null || _character.IsDead()) return false;
            var z = _view.GetZDO();
            return Beyond.Core.FreshSpawnHealthRules.CanFinish(_armed, _view.IsOwner(),
                       z.GetBool(Pending, false), Exact(z), Time.unscaledTimeAsDouble - _born)
                && Beyond.Core.FreshSpawnHealthRules.LivingHealth(_character.GetHealth(), _character.GetMaxHealth());
        }
        private void LateUpdate()
        {
            // Also covers a guard whose component was enabled while it was not armed or
            // configured.
            if (!_armed || !_configured) { enabled = false; return; }
            if (!Eligible()) { Cancel(); return; }
            if (!Beyond.Core.FreshSpawnHealthRules.MaximumSettled(Time.frameCount, _frame, _maximumFrame)) return;
            try {
                // A deferred maximum gets its own frame; filling health waits for a later
                // LateUpdate and a new settle check.
                if (_pendingTrialMaximum) {
                    Beyond.Plugin.Integration.PovSpawnHealth.InitializeMaximum(_character, _trialRawMaximum);
                    _pendingTrialMaximum = false; return;
                }
                // Ensure may change the creature, so eligibility and settling are checked again
                // before health is filled.
                PassiveTree.EnemyDifficulty.Ensure(_character);
                if (!Eligible()) { Cancel(); return; }
                if (!Beyond.Core.FreshSpawnHealthRules.MaximumSettled(Time.frameCount, _frame, _maximumFrame)) return;
                // Cancelling after the fill clears Pending and disarms the guard, so the fill
                // happens at most once per arming.
                _character.SetHealth(_character.GetMaxHealth()); Cancel();
            } catch { Cancel(); throw; }
        }
        private void OnDamaged(float amount, Character attacker) { if (amount > 0f) Cancel(); }
        /// <summary>
        /// Each maximum change on an armed guard moves _maximumFrame, so the settle check starts
        /// again.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetMaxHealth")] private static class MaximumChanged {
            private static void Postfix(Character __instance) { var guard = __instance.GetComponent<FreshSpawnHealth>();
                if (guard != null && guard._armed) guard._maximumFrame = Time.frameCount; }
        }
        [HarmonyPatch(typeof(Character), "UseHealth")] private static class CancelOnHealthCost {
            private static void Prefix(Character __instance, float hp) { if (hp > 0f) __instance.GetComponent<FreshSpawnHealth>()?.Cancel(); }
        }
        [HarmonyPatch(typeof(Character), "RPC_Damage")] private static class CancelOnDamage {
            /// <summary>
            /// Runs after other prefixes and does nothing if one of them already skipped the
            /// original damage handler.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, bool __runOriginal) {
                if (!__runOriginal || hit == null || hit.GetTotalDamage() <= 0f) return;
                var realm = __instance.GetComponent<ZNetView>(); if (realm == null || !realm.IsValid() || !realm.IsOwner()) return;
                var z = realm.GetZDO();
                if (!z.GetBool(Pending, false) || !Beyond.Plugin.Integration.PovAdapter.IsManagedCreature(z)) return;
                // Pending is cleared on the owner's ZDO even when no guard component exists on
                // this instance.
                z.Set(Pending, false); __instance.GetComponent<FreshSpawnHealth>()?.Cancel();
            }
        }
        public void Cancel()
        {
            // Only the owner, with a matching identity, clears Pending, so a guard that has gone
            // stale leaves the flag for the current owner.
            if (_view != null && _view.IsValid() && _view.IsOwner() && Exact(_view.GetZDO()))
                _view.GetZDO().Set(Pending, false);
            if (_character != null) _character.m_onDamaged -= OnDamaged;
            _armed = false; _configured = false; enabled = false;
        }
        /// <summary>
        /// Unhooks the damage handler and clears Pending when the creature object is destroyed.
        /// </summary>
        private void OnDestroy() { Cancel(); }
    }
}
