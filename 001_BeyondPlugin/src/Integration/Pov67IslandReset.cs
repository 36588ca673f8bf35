/*
 * Drives a server-side, multi-frame rebuild of the hub's tagged island services, doing one small
 * unit of work per Step call. The first call loads persisted reset evidence and the next nine scan
 * the 3x3 zone sectors around the hub. After that the state reports Ready, selects legacy
 * compatibility with Epoch 0, or waits for authorization and an idle refuge. An authorized reset
 * archives the legacy directory, records intent, archives and destroys each queued epoch-0 record,
 * rescans once and marks the reset complete. Any exception is latched in _fatal, which halts all
 * further steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using PassiveTree;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Beyond.Plugin.Integration;
internal sealed class Pov67IslandReset
{
	private Pov67IslandArchive _archive;

	private int _sector;

	private bool _loaded;

	private bool _completed;

	private bool _intent;

	private bool _secondPass;

	private bool _legacyEvidence;

	private bool _sawLegacy;

	private bool _resetBegun;

	private bool _sawCurrent;

	private float _nextAuthorization;

	private bool _authorized;

	/// <summary>
	/// Epoch-0 records awaiting destruction, deduplicated through _seen and capped at 32 distinct
	/// ids per census.
	/// </summary>
	private readonly Queue<ZDOID> _old = new Queue<ZDOID>();

	private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();

	/// <summary>
	/// Record whose destroy was already issued, so calls made while it still exists don't archive
	/// or destroy it twice.
	/// </summary>
	private ZDOID _destroying = ZDOID.None;

	private string _fatal = "";

	internal bool Ready { get; private set; }

	/// <summary>
	/// 67 for the rebuilt layout; set to 0 when legacy compatibility keeps the old services.
	/// </summary>
	internal int Epoch { get; private set; } = 67;

	internal string Error { get; private set; } = "Preparing the island service rebuild.";

	internal void Step(bool idle, string idleReason)
	{
		// Only the server advances, and it stops advancing after Ready or a latched fatal error.
		if (!Ready && !(_fatal.Length > 0) && !((Object)ZNet.instance == (Object)null) && ZNet.instance.IsServer() && !(ZDOMan.instance == null) && !((Object)ZNetScene.instance == (Object)null))
		{
			try
			{
				if (!_loaded)
				{
					_completed = Pov6IslandTransactions.ResetWasCompleted();
					_resetBegun = Pov6IslandTransactions.HasResetEvidence();
					string legacyWorldDirectory = Pov6IslandTransactions.LegacyWorldDirectory;
					// Legacy evidence is any entry other than a subdirectory named epochs
					// (compared case-insensitively). A plain file named epochs still counts.
					_legacyEvidence = Directory.Exists(legacyWorldDirectory) && Directory.EnumerateFileSystemEntries(legacyWorldDirectory).Any((string path) => !string.Equals(Path.GetFileName(path), "epochs", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(path));
					_loaded = true;
					return;
				}
				if (_sector < 9)
				{
					Vector2s zone = ZoneSystem.GetZone(global::Beyond.Plugin.World.SharedTraderHubSpace.Center);
					// Maps _sector 0..8 onto offsets -1..1 in x and y around the hub zone; for
					// example, _sector 5 gives (+1, 0).
					Vector2s sector = new Vector2s((short)(zone.x + _sector % 3 - 1), (short)(zone.y + _sector / 3 - 1));
					List<ZDO> objects = new List<ZDO>();
					ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, false), objects, null);
					_sector++;
					foreach (ZDO item in objects)
					{
						string service = item.GetString("mellarel.beyond.pov6.island.service", "");
						if (service.Length == 0 || !global::Beyond.Plugin.World.SharedTraderHubSpace.Contains(item.GetPosition()))
						{
							continue;
						}
						if (service == "privateanvil")
						{
							// Private anvils are never queued; they are only checked for supported
							// access metadata.
							if (!Pov6IslandServices.IsPrivateAnvilAccess(item))
							{
								throw new InvalidOperationException("Private workshop access metadata is unsupported; its native record was preserved.");
							}
							continue;
						}
						// Anchors are matched by prefab hash alone, and other services by their
						// own match rule.
						bool matches = service == "anchor" ? (item.GetPrefab() == "PoV_HallMapShop".GetStableHashCode()) : Pov6IslandServices.Matches(item, service);
						int epoch = item.GetInt("mellarel.beyond.pov6.island.epoch");
						if (!matches || item.GetInt("mellarel.beyond.pov6.island.schema") != 1 || (epoch != 0 && epoch != 67))
						{
							throw new InvalidOperationException("Island reset found an unsupported privately tagged record; nothing ambiguous was removed.");
						}
						if (epoch == 67)
						{
							_sawCurrent = true;
						}
						else if (_seen.Add(item.m_uid))
						{
							_sawLegacy = true;
							// A 33rd distinct legacy record aborts the whole reset.
							if (_seen.Count > 32)
							{
								throw new InvalidOperationException("Island reset exceeds its exact-owned service bound.");
							}
							_old.Enqueue(item.m_uid);
						}
					}
					return;
				}
				// A completed reset with no legacy record in the census needs no work and keeps
				// Epoch 67.
				if (_completed && !_sawLegacy && _old.Count == 0)
				{
					Ready = true;
					Error = "";
					return;
				}
				if (_old.Count > 0 || _legacyEvidence)
				{
					// Authorization is queried at most once per second, and the cached result is
					// used in between.
					if (Time.unscaledTime >= _nextAuthorization)
					{
						_authorized = Pov6IslandTransactions.ResetAuthorized(false);
						_nextAuthorization = Time.unscaledTime + 1f;
					}
					if (!_authorized)
					{
						// Without authorization, either the compatibility rule accepts the world
						// as it is or the step keeps waiting and reports why.
						if (!Pov6IslandIdentityRules.LegacyCompatibility(_old.Count > 0 || _legacyEvidence, _authorized, _completed, _resetBegun, _sawCurrent))
						{
							Error = "This world's interrupted island reset needs its original owner authorization. Existing evidence remains intact.";
							return;
						}
						Epoch = 0;
						Ready = true;
						Error = "";
						Debug.Log((object)"Beyond island legacy compatibility selected; native services, property, stock and claims retained without a destructive reset.");
						return;
					}
				}
				if (!idle)
				{
					// The caller decides idleness, and its reason is shown when one is given.
					Error = ((idleReason.Length > 0) ? idleReason : "The island rebuild waits for an empty refuge with no arriving visitors.");
					return;
				}
				if (!Pov6IslandServices.ResetIdle(_old, out var reason))
				{
					Error = reason;
					return;
				}
				Error = "Archiving the island's old services and contents before rebuilding.";
				if (!_intent)
				{
					if (_archive == null)
					{
						_archive = new Pov67IslandArchive(Pov6IslandTransactions.LegacyWorldDirectory, Pov6IslandTransactions.ResetDirectory, ZNet.instance.GetWorldUID());
					}
					// Archive work is spread across calls. Intent is recorded only after the
					// archive reports done, so nothing is destroyed before its manifest exists.
					if (_archive.Step())
					{
						Pov6IslandTransactions.ResetIntent(_archive.ManifestPath);
						_intent = true;
					}
				}
				else if (_old.Count > 0)
				{
					ZDOID zdoid = _old.Peek();
					ZDO zdo = ZDOMan.instance.GetZDO(zdoid);
					// A record that is already gone, including one destroyed here, is dequeued and
					// the destroy marker is cleared.
					if (zdo == null || !zdo.IsValid())
					{
						_old.Dequeue();
						_destroying = ZDOID.None;
					}
					else
					{
						string service = zdo.GetString("mellarel.beyond.pov6.island.service", "");
						// Revalidates position, schema, epoch and service identity since the
						// census; any change aborts.
						if (!global::Beyond.Plugin.World.SharedTraderHubSpace.Contains(zdo.GetPosition()) || zdo.GetInt("mellarel.beyond.pov6.island.schema") != 1 || zdo.GetInt("mellarel.beyond.pov6.island.epoch") != 0 || ((!(service == "anchor")) ? (!Pov6IslandServices.Matches(zdo, service)) : (zdo.GetPrefab() != "PoV_HallMapShop".GetStableHashCode())))
						{
							throw new InvalidOperationException("Island reset identity changed during its empty census; originals retained.");
						}
						if (_destroying != zdoid)
						{
							// Checked again right before each destruction with recordUse set,
							// unlike the polling check above.
							if (!Pov6IslandTransactions.ResetAuthorized(recordUse: true))
							{
								Error = "The island reset's owner authorization is missing; old contents remain intact.";
							}
							else
							{
								Pov6IslandTransactions.ArchiveResetActor(zdo);
								// Takes ownership for this session before destroying the record.
								zdo.SetOwner(ZDOMan.GetSessionID());
								ZDOMan.instance.DestroyZDO(zdo);
								_destroying = zdoid;
							}
						}
					}
				}
				else if (!_secondPass)
				{
					// A second full census runs after the queue drains. Any records it finds are
					// queued and destroyed through the same path, because _intent stays set.
					_secondPass = true;
					_sector = 0;
					_seen.Clear();
				}
				else
				{
					// Reached only when the second census left the queue empty.
					Pov6IslandTransactions.CompleteReset();
					_completed = true;
					Ready = true;
					Error = "";
				}
			}
			catch (Exception ex)
			{
				_fatal = (Error = ex.GetBaseException().Message);
				Debug.LogWarning((object)("Beyond island rebuild paused; originals retained: " + Error));
			}
		}
	}
}
