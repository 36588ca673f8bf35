/*
 * Refills a newly spawned managed creature to its maximum health once FreshSpawnHealthRules
 * accepts that the maximum has settled, and drops the refill as soon as the creature takes damage
 * or pays a health cost. BeginNew arms a tracker on the owning client, stores a snapshot of the
 * creature's ZDO identity and sets the Handled and Pending flags. CompleteConfiguration then
 * enables LateUpdate, which waits for settlement, applies enemy difficulty and sets health to
 * maximum. The Harmony patches and the OnDamaged handler call Cancel. IsSettling lets other code
 * ask whether a configured refill is still live.
 */
using Beyond.Core;
using Beyond.Plugin.Integration;
using HarmonyLib;
using UnityEngine;

namespace Beyond.Plugin.World;

internal sealed class FreshSpawnHealth : MonoBehaviour
{
    /// <summary>
    /// Pending is a flag stored on the ZDO. It is cleared by Cancel, by a successful refill, and
    /// directly by the damage patch.
    /// </summary>
    private const string Pending = "mellarel.beyond.freshHealthPending";
    /// <summary>
    /// Handled is set on arming and never cleared here, so a later BeginNew passes true to CanArm.
    /// </summary>
    private const string Handled = "mellarel.beyond.birthHealthHandled";
    private Character _character;
    private ZNetView _view;
    /// <summary>
    /// _armed is set by BeginNew and _configured by CompleteConfiguration. LateUpdate acts only
    /// when both are true, and Cancel resets both.
    /// </summary>
    private bool _armed;
    private bool _configured;
    private double _born;
    /// <summary>
    /// _frame is the frame of arming. _maximumFrame is the last frame in which SetMaxHealth ran
    /// while the tracker was armed. MaximumSettled compares the two.
    /// </summary>
    private int _frame;
    private int _maximumFrame;
    /// <summary>
    /// The fields from here to _id are a snapshot taken at arming. Exact compares them against the
    /// live ZDO, so a ZDO that changed owner, run or realm no longer counts as this spawn.
    /// </summary>
    private string _run = "";
    private string _realm = "";
    private string _catalogue = "";
    private int _generation;
    private int _floor;
    private int _prefab;
    private long _authority;
    private ZDOID _id;
    private bool _initializeMaximum;
    private float _rawMaximum;

    [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
    private static class MaximumChanged
    {
        /// <summary>
        /// Each SetMaxHealth call on an armed tracker moves _maximumFrame forward, which pushes
        /// settlement back.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            var tracker = __instance.GetComponent<FreshSpawnHealth>();
            if (tracker != null && tracker._armed)
                tracker._maximumFrame = Time.frameCount;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseHealth))]
    private static class CancelOnHealthCost
    {
        private static void Prefix(Character __instance, float hp)
        {
            // A zero or negative cost leaves the refill alone.
            if (hp > 0f)
                __instance.GetComponent<FreshSpawnHealth>()?.Cancel();
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class CancelOnDamage
    {
        /// <summary>
        /// Running last lets this prefix see, through __runOriginal, whether an earlier prefix
        /// skipped the damage. Skipped or zero-damage hits keep the refill.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null || hit.GetTotalDamage() <= 0f) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var z = view.GetZDO();
            if (!z.GetBool(Pending, false) || !PovAdapter.IsManagedCreature(z)) return;
            // Pending is cleared on the ZDO even when this instance carries no tracker component.
            z.Set(Pending, false);
            __instance.GetComponent<FreshSpawnHealth>()?.Cancel();
        }
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        // The component stays disabled until CompleteConfiguration, so LateUpdate does nothing for
        // a tracker that was only added.
        enabled = false;
    }

    public static FreshSpawnHealth BeginNew(Character creature)
    {
        var view = creature.GetComponent<ZNetView>();
        if (creature.IsPlayer() || creature.IsDead() || view == null || !view.IsValid()) return null;
        var z = view.GetZDO();
        string id = z.GetString("mellarel.beyond.run", "");
        int floor = z.GetInt("mellarel.beyond.floor", -1);
        // For a shared realm prefab, the creature counts as managed only when ZNet exists and
        // SharedRealmCreatures.Owned accepts the ZDO.
        bool managed = PovAdapter.IsManagedCreature(z) &&
            (!SharedRealmCreatures.Is(z.GetPrefab()) || ZNet.instance != null &&
                SharedRealmCreatures.Owned(z));
        if (!FreshSpawnHealthRules.CanArm(view.IsOwner(), managed,
                z.GetBool(Handled, false), id, floor)) return null;
        // An existing tracker is reused and its state is overwritten.
        var tracker = creature.GetComponent<FreshSpawnHealth>() ?? creature.gameObject.AddComponent<FreshSpawnHealth>();
        tracker._armed = true;
        tracker._configured = false;
        tracker._born = Time.unscaledTimeAsDouble;
        tracker._frame = Time.frameCount;
        tracker._maximumFrame = Time.frameCount;
        tracker._id = z.m_uid;
        tracker._prefab = z.GetPrefab();
        tracker._authority = z.GetOwner();
        tracker._floor = floor;
        tracker._run = id;
        tracker._generation = z.GetInt("mellarel.beyond.realmGeneration", -1);
        tracker._realm = z.GetString("mellarel.beyond.realm", "");
        tracker._catalogue = z.GetString("mellarel.beyond.realmCatalogue", "");
        // The handler is removed before it is added, so re-arming never subscribes it twice.
        creature.m_onDamaged -= tracker.OnDamaged;
        creature.m_onDamaged += tracker.OnDamaged;
        z.Set(Handled, true);
        z.Set(Pending, true);
        return tracker;
    }

    public void CompleteConfiguration(bool initializeMaximum = false)
    {
        if (!_armed)
            return;
        if (!Eligible())
        {
            Cancel();
            return;
        }
        _initializeMaximum = initializeMaximum;
        if (initializeMaximum)
            _rawMaximum = _character.GetMaxHealthBase() * _character.GetLevel();
        _configured = true;
        enabled = true;
    }

    public static bool IsSettling(ZDO z)
    {
        if (!z.GetBool(Pending, false) || ZNetScene.instance == null) return false;
        var go = ZNetScene.instance.FindInstance(z.m_uid);
        var tracker = go != null ? go.GetComponent<FreshSpawnHealth>() : null;
        // Returns true only when the ZDO is pending and its loaded instance has a configured
        // tracker that still passes Eligible.
        return tracker != null && tracker._configured && tracker.Eligible();
    }

    private bool Exact(ZDO z) =>
        z.m_uid == _id && z.GetPrefab() == _prefab && z.GetOwner() == _authority &&
        z.GetString("mellarel.beyond.run", "") == _run &&
        z.GetInt("mellarel.beyond.floor", -1) == _floor &&
        z.GetString("mellarel.beyond.realm", "") == _realm &&
        z.GetString("mellarel.beyond.realmCatalogue", "") == _catalogue &&
        z.GetInt("mellarel.beyond.realmGeneration", -1) == _generation &&
        PovAdapter.IsManagedCreature(z);

    private bool Eligible()
    {
        // The creature is also dropped when Exact fails, when too much time has passed per
        // CanFinish, or when its health fails LivingHealth.
        if (_view == null || !_view.IsValid() || _character == null || _character.IsDead()) return false;
        var z = _view.GetZDO();
        return FreshSpawnHealthRules.CanFinish(
                _armed,
                _view.IsOwner(),
                z.GetBool(Pending, false),
                Exact(z),
                Time.unscaledTimeAsDouble - _born) &&
            FreshSpawnHealthRules.LivingHealth(
                _character.GetHealth(),
                _character.GetMaxHealth());
    }

    private void LateUpdate()
    {
        if (!_armed || !_configured)
        {
            enabled = false;
            return;
        }
        if (!Eligible())
        {
            Cancel();
            return;
        }
        if (!FreshSpawnHealthRules.MaximumSettled(
                Time.frameCount, _frame, _maximumFrame))
            return;
        try
        {
            // The raw maximum is applied in a frame of its own, and the method returns afterwards.
            // If that call goes through SetMaxHealth, the patch moves _maximumFrame, and the next
            // LateUpdate waits for settlement again.
            if (_initializeMaximum)
            {
                PovSpawnHealth.InitializeMaximum(_character, _rawMaximum);
                _initializeMaximum = false;
                return;
            }
            PassiveTree.EnemyDifficulty.Ensure(_character);
            // Eligibility and settlement are checked again because Ensure runs between the first
            // checks and the refill.
            if (!Eligible())
            {
                Cancel();
                return;
            }
            if (!FreshSpawnHealthRules.MaximumSettled(
                    Time.frameCount, _frame, _maximumFrame))
                return;
            // The refill is the final step. Cancel then disarms the tracker and clears Pending.
            _character.SetHealth(_character.GetMaxHealth());
            Cancel();
        }
        catch
        {
            // A tracker that throws is disarmed before the exception is rethrown, so it cannot
            // fail again each frame.
            Cancel();
            throw;
        }
    }

    private void OnDamaged(float amount, Character attacker)
    {
        if (amount > 0f) Cancel();
    }

    public void Cancel()
    {
        // Pending is cleared only by the owner, and only while the ZDO still matches the snapshot.
        if (_view != null && _view.IsValid() && _view.IsOwner() && Exact(_view.GetZDO()))
            _view.GetZDO().Set(Pending, false);
        if (_character != null) _character.m_onDamaged -= OnDamaged;
        _armed = false;
        _configured = false;
        enabled = false;
    }

    /// <summary>
    /// Destroying the creature releases the Pending flag and the damage subscription.
    /// </summary>
    private void OnDestroy() => Cancel();
}
