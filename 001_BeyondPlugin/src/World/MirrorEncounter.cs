/*
 * Runs an encounter in which each living player within 32 units of the host gets one reflection
 * built from a snapshot of that player's character. Begin checks and records the participants and
 * the host's own snapshot. Tick, called repeatedly, requests missing snapshots from clients over
 * one routed RPC channel, spawns one reflection per participant, then counts survivors until all
 * are defeated or the encounter ends. Receive serves both roles: clients answer requests with a
 * cached reply, and the host stores replies on matching members. All of this static state is reset
 * when the network instance changes and by Clear; a second class reroutes native damage calls so
 * mirror hits skip scenery.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Beyond.Core;

namespace Beyond.Plugin.World;

/// <summary>One reflection per nearby living participant, built from that participant's captured snapshot.
/// No progression or item rewards are given.</summary>
internal static class MirrorEncounter
{
  /// <summary>
  /// Resolve accepts a participant only while its owner peer, player id and player ZDO id all still
  /// match. Build stays null until a snapshot arrives, Born marks a spawned reflection, and
  /// NextRequest spaces snapshot requests 2 seconds apart.
  /// </summary>
  private sealed class Member
  {
    internal long Peer;
    internal long Character;
    internal ZDOID Player;
    internal MirrorSnapshot Build;
    internal bool Born;
    internal double NextRequest;
  }

  private static readonly List<Member> Members = new();
  /// <summary>
  /// ZDO ids of spawned reflections in spawn order. They are read to count survivors, limit
  /// attackers and destroy reflections in Clear.
  /// </summary>
  private static readonly List<ZDOID> Actors = new();
  /// <summary>
  /// Empty means no encounter. Otherwise it holds a Guid in "N" form that ties packets and spawned
  /// ZDOs to this encounter.
  /// </summary>
  private static string _token = "";
  private static string _status = "No mirror encounter.";
  private const string Channel = "mellarel.beyond.mirror.v2";
  private static ZRoutedRpc _rpc;
  private static ZNet _world;
  private static long _clientWorld;
  private static Vector3 _centre;
  /// <summary>
  /// _started is set by Begin and _nextBirth spaces spawns. _emptySince is 0 while someone lives;
  /// otherwise it holds the time no participant was last seen alive.
  /// </summary>
  private static double _started, _nextBirth, _emptySince;
  private static bool _fighting;
  /// <summary>
  /// Client-side reply cache: replies go out at most once per second, and a cached reply lives 20
  /// seconds.
  /// </summary>
  private static double _nextClientReply, _clientExpires;
  private static string _clientToken = "", _clientReply = "";

  internal static string Status => _status;
  internal static bool Active => _token.Length != 0;
  internal static bool Host => ZNet.instance != null && ZNet.instance.IsServer();

  internal static void Tick()
  {
    // A new or vanished ZNet instance means a different session, so encounter state and the client
    // cache are dropped first.
    if (_world != ZNet.instance)
    {
      Members.Clear(); Actors.Clear(); _token = ""; _fighting = false;
      _world = ZNet.instance; _rpc = null; _clientToken = _clientReply = "";
      MirrorSnapshot.Forget();
    }
    if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
    if (_clientToken.Length > 0 && Time.timeAsDouble >= _clientExpires) _clientToken = _clientReply = "";
    // The handler is registered again whenever ZRoutedRpc is replaced, because the registration
    // belongs to that instance.
    if (_rpc != ZRoutedRpc.instance)
    {
      _rpc = ZRoutedRpc.instance; _rpc.Register<ZPackage>(Channel, Receive);
    }
    if (!Host || !Active) return;
    var now = Time.timeAsDouble;
    // Hard limit of 600 seconds after Begin, whether or not fighting has started.
    if (now - _started > 600) { Clear("Mirror encounter expired."); return; }
    if (!_fighting)
    {
      // This is the same 20-second preparation window that Receive enforces for build replies.
      if (now - _started > 20)
      { Clear("Mirror preparation timed out. Every participating client needs the matching Beyond version and a supported combat weapon."); return; }
      var all = true;
      foreach (var member in Members)
      {
        // With living set to true, each participant must be present, alive, not teleporting and
        // within 32 units of the centre.
        if (!Resolve(member, true, out _))
        { Clear("Mirror preparation cancelled because a participant moved away, died or changed character."); return; }
        if (member.Build == null)
        {
          all = false;
          // Example: a request sent at now=3 sets NextRequest to 5, so a lost reply is asked for
          // again every 2 seconds. The host's member already got its build in Begin, so it is
          // never requested.
          if (now >= member.NextRequest)
          {
            member.NextRequest = now + 2;
            Send(member.Peer, new() { world = World, kind = "request", token = _token, character = member.Character, centre = _centre });
          }
        }
      }
      // Fighting begins only when every member has a build, and the first spawn comes 1 second
      // later.
      if (!all) return;
      _fighting = true; _nextBirth = now + 1;
      _status = "Mirrors are forming: " + Members.Count + ".";
      BeyondPlugin.Instance?.LoggerForWorld("Mirror build snapshot frozen for " + Members.Count + " participants; token=" + _token);
    }

    var living = false;
    // One living participant is enough to keep the encounter running.
    foreach (var member in Members) if (Resolve(member, true, out _)) { living = true; break; }
    if (!living)
    {
      // Example: if everyone is dead at t=100, _emptySince becomes 100 and the encounter clears on
      // the first tick after t=105. Anyone living resets it to 0.
      if (_emptySince == 0) _emptySince = now;
      if (now - _emptySince > 5) Clear("No living mirror participants remain.");
      return;
    }
    _emptySince = 0;
    if (now < _nextBirth) return;
    // At most one reflection spawns per call, at least 0.35 seconds apart, so four members need
    // about 1.05 seconds after the first spawn.
    _nextBirth = now + 0.35;
    for (var index = 0; index < Members.Count; index++)
    {
      var member = Members[index];
      if (member.Born) continue;
      // The slot index sets the angle so reflections ring the centre. One failed placement ends
      // the whole encounter.
      if (!FindPosition(index, out var point))
      { Clear("Mirror formation needs clear, supported outdoor ground. Nothing was taken from your inventory."); return; }
      // Born is set only after Spawn returns. An exception clears the encounter, and either way
      // this tick stops here.
      try { Spawn(member, point, index); member.Born = true; }
      catch (Exception exception) { Clear("Mirror formation stopped: " + exception.GetBaseException().Message); }
      return;
    }
    // Reached only once every member is born. A reflection survives while its ZDO exists with
    // health above 0; a missing ZDO counts as defeated.
    var survivors = 0;
    foreach (var id in Actors)
    {
      var z = ZDOMan.instance?.GetZDO(id);
      if (z != null && z.GetFloat(ZDOVars.s_health, 0) > 0) survivors++;
    }
    _status = survivors + " / " + Members.Count + " reflections remain. No progression or item rewards.";
    if (survivors == 0) Clear("All reflections defeated.");
  }

  /// <summary>
  /// Host-only. Any failed check throws InvalidOperationException with a message for the user.
  /// Encounter fields are written only after every check and the host capture succeed, so a failure
  /// leaves the current state untouched.
  /// </summary>
  internal static void Begin(Player host)
  {
    if (!Host || host != Player.m_localPlayer || host.IsDead() || host.InInterior() || host.IsTeleporting())
      throw new InvalidOperationException("Start mirrors as the living local host on open outdoor test ground.");
    if (Active) throw new InvalidOperationException("Finish or clear the current mirror encounter first.");
    if (Beyond.Plugin.Integration.StarLevelCompatibility.BlockReason.Length > 0)
      throw new InvalidOperationException(Beyond.Plugin.Integration.StarLevelCompatibility.BlockReason);
    MirrorCreatures.Register();
    EnemyPrefabRegistry.Require("Beyond_PlayerReflection");

    var nearby = new List<Member>();
    foreach (var player in Player.GetAllPlayers())
    {
      if (player == null || player.IsDead() || player.IsTeleporting() || player.InInterior()) continue;
      var delta = player.transform.position - host.transform.position;
      // 1024 is 32 squared, so only players within 32 units of the host count.
      if (delta.sqrMagnitude > 1024) continue;
      var view = player.GetComponent<ZNetView>();
      if (view == null || !view.IsValid()) throw new InvalidOperationException("A nearby player's native identity is not ready.");
      var peer = view.GetZDO().GetOwner();
      // For a remote player, the owning peer's character id must point at this body. The host's
      // own body skips this check because it has no peer entry.
      if (peer != ZNet.GetUID() && ZNet.instance.GetPeer(peer)?.m_characterID != view.GetZDO().m_uid)
        throw new InvalidOperationException("A nearby player's native peer identity is not ready.");
      // Two players sharing a peer, player id or ZDO id abort the start instead of guessing which
      // is which.
      foreach (var member in nearby)
        if (member.Peer == peer || member.Character == player.GetPlayerID() || member.Player == view.GetZDO().m_uid)
          throw new InvalidOperationException("Nearby player identities are ambiguous; no mirrors were created.");
      nearby.Add(new Member { Peer = peer, Character = player.GetPlayerID(), Player = view.GetZDO().m_uid });
    }
    // This cross-checks from the peer side: every connected, living peer in range must already be
    // in nearby. The position comes from the character ZDO, or from the peer's reference position
    // when there is no ZDO.
    foreach (var connected in ZNet.instance.GetPeers())
    {
      var z = ZDOMan.instance?.GetZDO(connected.m_characterID);
      var live = z?.GetPosition() ?? connected.m_refPos;
      if (!Finite(live) || (live - host.transform.position).sqrMagnitude > 1024) continue;
      if (!connected.IsReady() || z == null || z.GetLong(ZDOVars.s_playerID) == 0)
        throw new InvalidOperationException("A nearby player's native peer/character state is still loading. Wait before starting mirrors.");
      // The default of 1 treats missing health as alive; only peers with health at or below 0 are
      // skipped.
      if (z.GetFloat(ZDOVars.s_health, 1) <= 0) continue;
      var represented = false;
      foreach (var member in nearby)
        if (member.Peer == connected.m_uid && member.Player == z.m_uid && member.Character == z.GetLong(ZDOVars.s_playerID)) { represented = true; break; }
      if (!represented)
        throw new InvalidOperationException("A nearby living player's body is not ready for its reflection. Wait before starting mirrors.");
    }
    // The 1–16 range matches the bound Eligible applies to the slot count stored on reflections.
    if (nearby.Count is < 1 or > 16) throw new InvalidOperationException("A mirror encounter needs 1–16 living nearby participants.");
    var build = MirrorSnapshot.Capture(host);
    Members.Clear(); Members.AddRange(nearby); Actors.Clear();
    _centre = host.transform.position; _token = Guid.NewGuid().ToString("N");
    _started = Time.timeAsDouble; _emptySince = 0; _fighting = false;
    foreach (var member in Members) if (member.Peer == ZNet.GetUID()) member.Build = build;
    _status = "Preparing " + Members.Count + " player reflections.";
  }

  private static long World => ZNet.instance?.GetWorldUID() ?? 0;

  /// <summary>
  /// Finds the participant's Player through the scene by ZDO id and checks that player id, ZDO
  /// owner and, for remote peers, the peer's character id still match. It returns false when the
  /// player isn't loaded. With living set, the player must also be alive, not teleporting and
  /// within 32 units of _centre.
  /// </summary>
  private static bool Resolve(Member member, bool living, out Player player)
  {
    player = ZNetScene.instance?.FindInstance(member.Player)?.GetComponent<Player>();
    if (player == null || player.GetPlayerID() != member.Character || player.GetComponent<ZNetView>().GetZDO().GetOwner() != member.Peer ||
        (member.Peer != ZNet.GetUID() && ZNet.instance.GetPeer(member.Peer)?.m_characterID != member.Player)) return false;
    return !living || (!player.IsDead() && !player.IsTeleporting() && (player.transform.position - _centre).sqrMagnitude <= 1024);
  }

  private static void Send(long peer, MirrorPacket packet)
  {
    var json = Beyond.Plugin.Runtime.ProtocolJson.Write(packet);
    // JSON longer than 12000 characters throws instead of sending; Receive drops strings past the
    // same bound.
    if (json.Length > 12000) throw new InvalidOperationException("Mirror snapshot exceeds its bounded packet size.");
    var package = new ZPackage(); package.Write(json);
    ZRoutedRpc.instance.InvokeRoutedRPC(peer, Channel, package);
  }

  /// <summary>
  /// The host accepts packets only from itself or a known peer, and clients only from the server
  /// peer. Any exception while parsing or handling is logged as a warning and the packet is
  /// dropped.
  /// </summary>
  private static void Receive(long sender, ZPackage package)
  {
    if (ZNet.instance == null || package.Size() > 14000 || (Host ? sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender) == null : sender != ZNet.instance.GetServerPeer()?.m_uid)) return;
    try
    {
      var json = package.ReadString(); if (json.Length > 12000) return;
      var packet = Beyond.Plugin.Runtime.ProtocolJson.Read<MirrorPacket>(json);
      // Rejected: a version other than 2, another world, a token that isn't an "N" Guid, a null
      // error or one over 256 characters, and any kind other than request or build.
      if (packet == null || packet.version != 2 || packet.world != World || !Guid.TryParseExact(packet.token, "N", out _) || packet.error == null || packet.error.Length > 256 || packet.kind is not ("request" or "build")) return;
      if (packet.kind == "request")
      {
        // On the host, only requests it sent to itself are answered.
        if (Host && sender != ZNet.GetUID()) return;
        var local = Player.m_localPlayer;
        // A client answers only for its own owned, living character within 32 units of the given
        // centre, and at most once per second.
        if (local == null || local.GetPlayerID() != packet.character || !local.IsOwner() || local.IsDead() ||
            !Finite(packet.centre) || (local.transform.position - packet.centre).sqrMagnitude > 1024 ||
            Time.timeAsDouble < _nextClientReply) return;
        _nextClientReply = Time.timeAsDouble + 1;
        // A reply is built once per token and world and then resent unchanged, so repeat requests
        // get the same snapshot. A capture failure becomes an error text cut to 256 characters,
        // and the host turns that into a cancellation.
        if (_clientToken != packet.token || _clientWorld != packet.world)
        {
          var response = new MirrorPacket { kind = "build", token = packet.token, world = packet.world, character = packet.character };
          try { MirrorCreatures.Register(); EnemyPrefabRegistry.Require("Beyond_PlayerReflection"); response.build = MirrorSnapshot.Capture(local); }
          catch (Exception exception) { response.error = exception.GetBaseException().Message; if (response.error.Length > 256) response.error = response.error[..256]; }
          _clientToken = packet.token; _clientWorld = packet.world;
          _clientReply = Beyond.Plugin.Runtime.ProtocolJson.Write(response);
          _clientExpires = Time.timeAsDouble + 20;
        }
        var reply = new ZPackage(); reply.Write(_clientReply);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Channel, reply);
        return;
      }
      // Build replies count only on the host, while preparing the same token, within 20 seconds of
      // Begin.
      if (!Host || !Active || _fighting || packet.token != _token || Time.timeAsDouble - _started > 20) return;
      // The reply must match a member by sender peer and player id that has no build yet and still
      // resolves. A second reply after a build is stored finds no match and is ignored.
      foreach (var member in Members)
        if (member.Peer == sender && member.Character == packet.character && member.Build == null && Resolve(member, true, out _))
        {
          if (packet.error.Length > 0) { Clear("A mirror build is unavailable: " + packet.error); return; }
          if (packet.build == null || packet.build.character != member.Character || !packet.build.Valid()) return;
          // If the weapon lookup or validation throws, the catch logs it and Build stays null, so
          // Tick asks again.
          MirrorCreatures.ValidateWeapon(PrefabManagerItem(packet.build.weapon)); member.Build = packet.build;
          return;
        }
    }
    catch (Exception exception) { BeyondPlugin.Instance?.WarnForWorld("Rejected mirror packet: " + exception.GetBaseException().Message); }
  }

  /// <summary>
  /// Returns the prefab's ItemDrop item data, or throws when the prefab or its ItemDrop is absent.
  /// </summary>
  private static ItemDrop.ItemData PrefabManagerItem(string name)
  {
    var item = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
    return item ?? throw new InvalidOperationException("Missing mirror weapon: " + name);
  }

  private static bool Finite(Vector3 p) =>
    MirrorCombatRules.Finite(p.x) && MirrorCombatRules.Finite(p.y) && MirrorCombatRules.Finite(p.z);

  /// <summary>
  /// Tries up to 12 points for the slot. The angle is index*360/count plus 11 degrees per attempt,
  /// and the radius is 10 plus 0.5 per attempt; for example, slot 1 of 4 on attempt 2 gives 112
  /// degrees at radius 11. It casts 16 down from 8 above and needs a normal y of at least 0.8
  /// (slopes up to about 37 degrees). A 0.42-radius capsule from 0.55 to 1.5 above the hit must
  /// also be empty.
  /// </summary>
  private static bool FindPosition(int index, out Vector3 point)
  {
    // Nothing on the ship hull, detail, item or trigger layers may decide native placement.
    var mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    for (var attempt = 0; attempt < 12; attempt++)
    {
      var angle = (index * 360f / Members.Count + attempt * 11) * Mathf.Deg2Rad;
      var horizontal = _centre + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (10 + attempt * 0.5f) + Vector3.up * 8;
      if (Physics.Raycast(horizontal, Vector3.down, out var hit, 16, mask, QueryTriggerInteraction.Ignore) &&
          hit.normal.y >= 0.8f)
      {
        point = hit.point + Vector3.up * 0.08f;
        if (!Physics.CheckCapsule(point + Vector3.up * 0.55f, point + Vector3.up * 1.5f, 0.42f, mask, QueryTriggerInteraction.Ignore))
          return true;
      }
    }
    point = default; return false;
  }

  /// <summary>
  /// Spawns the reflection facing the centre and stores everything about its encounter in its ZDO:
  /// token, world, centre, source player, JSON build, slot and count, plus each member's player id,
  /// peer and ZDO id under indexed keys. Prepare is called only after these values are written. The
  /// id joins Actors before any write.
  /// </summary>
  private static void Spawn(Member member, Vector3 point, int index)
  {
    var prefab = EnemyPrefabRegistry.Require("Beyond_PlayerReflection");
    var instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.LookRotation(_centre - point));
    var z = instance.GetComponent<ZNetView>().GetZDO();
    Actors.Add(z.m_uid);
    z.Set("mellarel.beyond.mirror.token", _token);
    z.Set("mellarel.beyond.mirror.world", World);
    z.Set("mellarel.beyond.mirror.centre", _centre);
    z.Set("mellarel.beyond.mirror.source", member.Character);
    z.Set("mellarel.beyond.mirror.build", Beyond.Plugin.Runtime.ProtocolJson.Write(member.Build));
    z.Set("mellarel.beyond.mirror.slot", index); z.Set("mellarel.beyond.mirror.count", Members.Count);
    z.Set("mellarel.beyond.mirror.created", DateTime.UtcNow.Ticks);
    for (var slot = 0; slot < Members.Count; slot++)
    {
      z.Set("mellarel.beyond.mirror.party" + slot, Members[slot].Character);
      z.Set("mellarel.beyond.mirror.peer" + slot, Members[slot].Peer);
      z.Set("mellarel.beyond.mirror.player" + slot, Members[slot].Player);
    }
    instance.GetComponent<MirrorAgent>().Prepare();
  }

  /// <summary>
  /// Reads a reflection's ZDO to decide whether a player belongs to its encounter. The player must
  /// be alive, not teleporting, ghosted or debug-flying, in the same world and within 32 units of
  /// the stored centre, and the ZDO must hold a valid token. The player must match one slot by
  /// player id, ZDO id and owning peer; on the host, that peer's character id must also point at
  /// the body.
  /// </summary>
  internal static bool Eligible(Player player, ZDO z)
  {
    if (player == null || player.IsDead() || player.IsTeleporting() || player.InGhostMode() || player.IsDebugFlying() ||
        z.GetLong("mellarel.beyond.mirror.world") != World ||
        !Guid.TryParseExact(z.GetString("mellarel.beyond.mirror.token"), "N", out _) ||
        (player.transform.position - z.GetVec3("mellarel.beyond.mirror.centre", Vector3.zero)).sqrMagnitude > 1024)
      return false;
    var count = z.GetInt("mellarel.beyond.mirror.count"); if (count is < 1 or > 16) return false;
    var view = player.GetComponent<ZNetView>();
    if (view == null || !view.IsValid()) return false;
    for (var i = 0; i < count; i++)
    {
      var peer = z.GetLong("mellarel.beyond.mirror.peer" + i);
      if (z.GetLong("mellarel.beyond.mirror.party" + i) == player.GetPlayerID() &&
          z.GetZDOID("mellarel.beyond.mirror.player" + i) == view.GetZDO().m_uid &&
          view.GetZDO().GetOwner() == peer)
        return !Host || peer == ZNet.GetUID() || ZNet.instance.GetPeer(peer)?.m_characterID == view.GetZDO().m_uid;
    }
    return false;
  }

  /// <summary>
  /// Counts other loaded reflections that are Committed. Example: with one other committed it
  /// returns true, with two it returns false. Actors is filled only by the host's Spawn, so on a
  /// client the count is always 0.
  /// </summary>
  internal static bool AttackSlot(MirrorAgent applicant)
  {
    var active = 0;
    foreach (var id in Actors)
    {
      var mirror = ZNetScene.instance?.FindInstance(id)?.GetComponent<MirrorAgent>();
      if (mirror != null && mirror != applicant && mirror.Committed) active++;
    }
    return active < 2;
  }

  /// <summary>
  /// On the host, each existing reflection carrying the current token is taken over by this
  /// session. A loaded one has its projectiles cleared and is destroyed through the scene;
  /// otherwise its ZDO is destroyed directly. The encounter state is then reset and the reason
  /// becomes the status and log entry.
  /// </summary>
  internal static void Clear(string reason = "Mirror encounter cleared.")
  {
    if (Host)
      foreach (var id in Actors)
      {
        var z = ZDOMan.instance?.GetZDO(id);
        if (z == null || !MirrorCreatures.IsPrefab(z.GetPrefab()) || z.GetString("mellarel.beyond.mirror.token") != _token) continue;
        z.SetOwner(ZDOMan.GetSessionID());
        var instance = ZNetScene.instance?.FindInstance(id);
        if (instance != null && ZNetScene.instance != null)
        { instance.GetComponent<MirrorAgent>()?.ClearProjectiles(); ZNetScene.instance.Destroy(instance); }
        else ZDOMan.instance?.DestroyZDO(z);
      }
    Members.Clear(); Actors.Clear(); _token = ""; _fighting = false; _status = reason;
    BeyondPlugin.Instance?.LoggerForWorld(reason);
  }
}

/// <summary>Keeps melee, area and projectile hits from player reflections off scenery
/// while leaving every other hit unchanged.</summary>
[HarmonyPatch]
internal static class MirrorSceneryProtection
{
  /// <summary>
  /// The area-attack hit check is the one nested method whose name starts with the given prefix. No
  /// match or more than one match throws, so patching fails instead of landing on the wrong method.
  /// </summary>
  private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.DeclaredMethod(typeof(Attack), "DoMeleeAttack") ??
      throw new MissingMethodException("Attack.DoMeleeAttack");
    MethodInfo? areaAttack = null;
    foreach (var method in typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
    {
      if (!method.Name.StartsWith("<DoAreaAttack>g__checkHits|", StringComparison.Ordinal)) continue;
      if (areaAttack != null) throw new InvalidOperationException("Ambiguous native area-attack dispatch.");
      areaAttack = method;
    }
    yield return areaAttack ?? throw new MissingMethodException("Attack area-attack dispatch helper");
    yield return AccessTools.DeclaredMethod(typeof(Projectile), "OnHit") ??
      throw new MissingMethodException("Projectile.OnHit");
    yield return AccessTools.DeclaredMethod(typeof(Projectile), "DoAOE") ??
      throw new MissingMethodException("Projectile.DoAOE");
  }

  /// <summary>
  /// Stands in for IDestructible.Damage, with source being the patched method's own instance. A hit
  /// from a mirror creature or mirror projectile reaches the target only if the target is a
  /// Character or has one among its parents; all other hits pass unchanged.
  /// </summary>
  private static void Dispatch(IDestructible target, HitData hit, object source)
  {
    var mirrorHit = MirrorCreatures.Is(hit.GetAttacker()) || (source is Projectile projectile && MirrorCreatures.MirrorShot(projectile)); var mirrorCreature = target is Character || (target as UnityEngine.Component)?.GetComponentInParent<Character>() != null;
    if (!mirrorHit || mirrorCreature) target.Damage(hit);
  }

  private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
    System.Collections.Generic.IEnumerable<CodeInstruction> input)
  {
    // Each patched method must contain exactly one Damage call; any other count throws while
    // patching.
    var original = AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage));
    var replacement = AccessTools.Method(typeof(MirrorSceneryProtection), nameof(Dispatch));
    var replaced = 0;
    foreach (var instruction in input)
    {
      if (instruction.Calls(original))
      {
        // Keep labels on the original guarded branch and pass the receiver after (target,hit) arguments.
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
        // The stack already holds target and hit, plus the newly loaded instance, so the virtual
        // interface call becomes a static call to Dispatch.
        instruction.opcode = OpCodes.Call; instruction.operand = replacement;
        replaced++;
      }
      yield return instruction;
    }
    if (replaced != 1) throw new InvalidOperationException("Unsupported native destructible dispatch; player reflections cannot safely damage scenery.");
  }
}
