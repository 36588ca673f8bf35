/*
 * Lazily yields the ordered actions that build a rift scene, and the caller must run each action
 * before advancing, because later enumeration reads results that earlier actions stored. A quest
 * preview replaces the whole plan. Otherwise the plan waits for any session, generates a blueprint
 * per room, loads and installs the needed sources, and builds each room. It then builds each
 * link's connector, recording passage openings and vaults shared by both rooms, and finally adds
 * screen steps and trailing no-op steps.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using BepInEx.Configuration;
using Beyond.Core;
using Beyond.Plugin.Landscape;
using Beyond.Plugin.World.RiftNativeEnvironment;

namespace Beyond.Plugin.World;

internal sealed partial class RiftNativeScene : IDisposable
{
    private IEnumerable<Action> PlanStepsAsync()
    {
        // Any positive preview value yields only the quest steps, and no rooms or links are built.
        if (Plan.Request.QuestPreview > 0)
        {
            foreach (Action step in QuestSteps())
                yield return step;
            yield break;
        }
        if (_session is not null)
        {
            // The same empty action is yielded repeatedly, so each advance by the caller rechecks
            // Ready.
            Action waitForSession = () => { };
            while (!_session.Ready)
                yield return waitForSession;
        }
        var blueprints = new Dictionary<int, RiftRoomBlueprint>();
        // Starts from the connector sources. Templates shared by several rooms collapse to one
        // ordinal entry.
        var required = new HashSet<string>(RiftConnectorLayout.NativeSources, StringComparer.Ordinal);
        foreach (var room in _layout)
        {
            // Each action stores the room's blueprint under room.Index and adds its template asset
            // to the required set.
            yield return () =>
            {
                RiftRoomBlueprint current = RiftRoomBlueprintGenerator.Generate(
                    Request.Center, Request.Module, Seed, Generation,
                    room.One, room.Two, Plan.RoomCell(room));
                blueprints[room.Index] = current;
                required.Add(current.Template.Asset);
            };
        }
        // Loading happens only when this scene owns its sources. Sorting ordinally keeps the load
        // order the same whatever the hash set's order.
        if (_ownsSources)
            foreach (Action step in _assets.LoadSteps(required.OrderBy(
                source => source, StringComparer.Ordinal)))
                yield return step;
        // All install steps run inside this single yielded action.
        yield return () =>
        {
            foreach (Action step in InstallBakedSourcesSteps(blueprints))
                step();
        };
        foreach (RiftRoom room in _layout)
        {
            // This lookup happens during enumeration, so it works only if the generation actions
            // above have already run.
            RiftRoomBlueprint blueprint = blueprints[room.Index];
            var model = new Room { Blueprint = blueprint };
            // link.A and link.B later index _rooms as well as _layout, which relies on rooms being
            // added in layout order.
            yield return () => _rooms.Add(model);
            if (_session is not null)
                foreach (Action step in CloneRoomSteps(model, _session.Module(room.Prefab), 0))
                    yield return step;
            else
                foreach (Action step in RoomSteps(model))
                    yield return step;
            foreach (Action step in AquaticSteps(model, room.Index, null))
                yield return step;
            yield return () => { };
        }
        foreach (RiftLink link in _links)
        {
            RiftRoom a = _layout[link.A];
            // Horizontal vector from room A to room B, with Y fixed at zero.
            var direction = new Vector3(_layout[link.B].X - a.X, 0f,
                _layout[link.B].Z - a.Z);
            int reservedA = RiftRoomCatalogue.ByPrefab[a.Prefab].ReservedHalfExtent;
            // Mirrors B's reserved extent from 72; a half extent of 20 gives 52.
            int reservedB = 72 - RiftRoomCatalogue.ByPrefab[_layout[link.B].Prefab].ReservedHalfExtent;
            // The taller door wins, so heights 4 and 6 give a passage height of 6.
            var passageHeight = Math.Max(_rooms[link.A].Blueprint.DoorHeight,
                _rooms[link.B].Blueprint.DoorHeight);
            RiftConnectorLayout layout = RiftConnectorLayout.Create(
                _rooms[link.A].Blueprint.Natural != null,
                _rooms[link.B].Blueprint.Natural != null,
                reservedA, reservedB, passageHeight,
                RiftOutdoorDressing.StyleFor(_rooms[link.A].Blueprint.Template.NaturalIndex) == RiftOutdoorStyle.Volcanic,
                RiftOutdoorDressing.StyleFor(_rooms[link.B].Blueprint.Template.NaturalIndex) == RiftOutdoorStyle.Volcanic,
                _rooms[link.A].Blueprint.Template.NaturalIndex,
                _rooms[link.B].Blueprint.Template.NaturalIndex);
            var model = new Room { Connector = layout };
            yield return () => { };
            if (_session is not null)
                foreach (Action step in CloneRoomSteps(model, _session.Module(layout.Key), 1))
                    yield return step;
            else
                foreach (Action step in ConnectorSteps(model, layout))
                    yield return step;
            // Junction surfaces are added only for bridge and tunnel styles. Their stone host is
            // room B when the connector starts outdoors, otherwise room A.
            if (layout.Style is RiftConnectorStyle.NaturalBridge or
                RiftConnectorStyle.CavernTunnel)
            {
                RiftRoomBlueprint stoneHost = layout.StartOutdoor ?
                    _rooms[link.B].Blueprint : _rooms[link.A].Blueprint;
                foreach (RiftStoneRoomSurface connector in RiftConnectorJunction.Build(
                    layout, stoneHost.DoorWidth, stoneHost.DoorHeight))
                    foreach (Action step in NaturalSourceSteps(model, connector,
                        RiftSnowCover.ConnectorSurfaces(layout, connector)))
                        yield return step;
            }
            yield return () =>
            {
                _linkedNaturalWalls ??= new Dictionary<string, RiftNativeDefinition>(StringComparer.Ordinal);
                // A link from 2 to 5 at height 6 gives "2:5:6", so a vault is made at most once
                // per key.
                string passageKey = link.A.ToString() + ":" + link.B + ":" + passageHeight;
                // Both blueprints are replaced with copies whose passage toward the other room
                // uses the shared height. B's direction is taken from B toward A.
                if (link.A >= 0)
                    _rooms[link.A] = _rooms[link.A] with
                    {
                        Blueprint = RiftRoomBlueprintGenerator.WithPassageHeight(
                            _rooms[link.A].Blueprint, RiftOutdoorSurface.PassageDirection(
                                new RiftRoomCell(a.One, a.Two), new RiftRoomCell(_layout[link.B].One,
                                    _layout[link.B].Two)), passageHeight,
                            RiftRoomBlueprintGenerator.NaturalSeed(Seed, Generation,
                                a.One, a.Two), true)
                    };
                if (link.B >= 0)
                    _rooms[link.B] = _rooms[link.B] with
                    {
                        Blueprint = RiftRoomBlueprintGenerator.WithPassageHeight(
                            _rooms[link.B].Blueprint, RiftOutdoorSurface.PassageDirection(
                        new RiftRoomCell(_layout[link.B].One, _layout[link.B].Two),
                        new RiftRoomCell(a.One, a.Two)), passageHeight,
                        RiftRoomBlueprintGenerator.NaturalSeed(Seed, Generation,
                            _layout[link.B].One, _layout[link.B].Two), true)
                    };
                RiftGeneratorElement generator = _assets.Catalogue.Generator;
                var passage = new RiftPassageOpening(
                    new Vector2(model.Connector!.Center.X, model.Connector.Center.Z),
                    new Vector2(direction.x, direction.z), passageHeight,
                    generator.PlacedPassageDoorHalfWidth, model.Connector.Style == RiftConnectorStyle.ChamberWidth ?
                        generator.ConnectorHalfWidth : generator.NaturalBridgeHalfWidth);
                // The same opening object is appended to both rooms' arrays, creating an array
                // when a room has none.
                _passages[link.A] = (_passages.TryGetValue(link.A, out RiftPassageOpening[]? items) ?
                    items : Array.Empty<RiftPassageOpening>()).Append(passage).ToArray();
                _passages[link.B] = (_passages.TryGetValue(link.B, out items) ?
                    items : Array.Empty<RiftPassageOpening>()).Append(passage).ToArray();
                if ((_rooms[link.A].Blueprint.Natural != null ||
                    _rooms[link.B].Blueprint.Natural != null) &&
                    !_linkedNaturalWalls.ContainsKey(passageKey) &&
                    model.Connector.Style == RiftConnectorStyle.NaturalBridge)
                {
                    // Single finds the opening just appended by matching its Door reference, and
                    // it throws if there is no match or more than one.
                    RiftPassageOpening linkedPassage = _passages[link.A].Single(item =>
                        ReferenceEquals(item.Door, passage.Door));
                    RiftNaturalWallGenerator.Vault vault = RiftNaturalWallGenerator.Create(
                        Seed, Generation, a.One, a.Two, linkedPassage);
                    RiftNativeDefinition vaultDefinition = RiftRoomBakedAssets.MaskedNaturalVaultDefinition(
                        vault.Body, RiftRoomBakedAssets.PrimitiveLayer((int)vault.Layer, false));
                    // A vault is stored only if it produced meshes. Snow for the vault is merged
                    // in when the registry enables it, otherwise an empty definition is merged.
                    if (vaultDefinition.Meshes?.Length > 0)
                        _linkedNaturalWalls[passageKey] = RiftNativeDefinition.Merge(new[]
                        {
                            vaultDefinition,
                            RiftSnowConfiguration.Enabled(Plan.Request.Registry) ?
                                RiftNativeSnow.Primitive(this,
                                    RiftRoomBakedAssets.PrimitiveLayer((int)vault.Layer, false), vault.Body) : new RiftNativeDefinition()
                        });
                }
            };
        }
        // Catalogue scenes skip screen steps.
        if (!IsCatalogue)
            foreach (Action step in ScreenSteps(blueprints, null, -1))
                yield return step;
        yield return () => { };
        // One trailing empty step per built room, after a single separating one.
        foreach (Room room in _rooms)
            yield return () => { };
    }
}
