/*
 * Builds a throwaway Rift layout for the local host to inspect, in phases that outside code
 * drives: Prepare starts RiftPlanner on a worker task, Tick collects the plan and steps
 * RiftNativeScene construction within a per-call time budget, and Cancel releases everything. The
 * fields hold the planning task, scene, viewer and capture camera across calls, and Tick does
 * nothing while both the task and the scene are null. Once the scene is ready, Tick opens the room
 * viewer on request, or advances an image export that Export set up, writing one PNG per call
 * until EndCapture frees the camera and render texture. Any exception inside Tick is logged and
 * followed by Cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Beyond.Plugin.World;
using BepInEx.Logging;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;

namespace Beyond.Plugin.Runtime;

/// <summary>Disposable, unoccupied scene for inspecting a generated Rift layout.</summary>
/// <remarks>
/// It belongs to no player. Planning runs on a worker and construction is paced per frame on the
/// local host. Any unexpected failure releases the disposable scene.
/// </remarks>
internal sealed class RiftConstructionService : IDisposable
{
    private readonly ManualLogSource _log;
    /// <summary>
    /// The ZNetScene captured at Prepare; Tick cancels as soon as ZNetScene.instance differs from
    /// it, so a world reload drops the scene.
    /// </summary>
    private ZNetScene? _world;
    private RiftNativeScene? _scene;
    /// <summary>
    /// Non-null from Prepare until Tick consumes the result; a failed plan arrives as a null Plan
    /// together with the planner's error text.
    /// </summary>
    private Task<(Beyond.Core.RiftPlan? Plan, string Error)>? _planning;
    private CancellationTokenSource? _cancel;
    private bool _catalogue;
    /// <summary>
    /// Unscaled time before which no progress message is shown again; reset to 0 when construction
    /// starts so the first message appears at once.
    /// </summary>
    private float _nextNotice;
    /// <summary>
    /// Index of the next capture frame, or -1 when no export is running; Tick calls CaptureNext
    /// only while this is 0 or more.
    /// </summary>
    private int _capture = -1;
    private CaptureFrame[] _captureFrames = Array.Empty<CaptureFrame>();
    private bool _indoorCapture;
    private string _captureDirectory = "";
    private Camera? _camera;
    private RenderTexture? _target;
    private GameObject? _reviewRoot;
    private RiftRoomViewer? _viewer;
    private bool _wantViewer;
    /// <summary>
    /// The player who prepared the scene; Tick cancels if the local player is no longer this one.
    /// </summary>
    private Player? _inspectionOwner;

    internal RiftConstructionService(ManualLogSource log) => _log = log;
    /// <summary>
    /// Reports planning while the worker task is held, otherwise the scene's own status.
    /// </summary>
    internal string Status => _planning != null ? "Planning native room assembly on worker..."
        : _scene?.Status ?? "No generated room scene prepared.";

    /// <summary>Starts generation and scene planning off Valheim's frame thread.</summary>
    internal string Prepare(uint seed, int rank, bool catalogue = false)
    {
        // Generation requires a local player, a server-side ZNet and a loaded ZNetScene, so only
        // the local host can prepare.
        if (Player.m_localPlayer == null || ZNet.instance?.IsServer() != true || ZNetScene.instance == null) return "Use devcommands as the local host in a loaded world.";
        if (!AtlasAccess.CanEdit(Player.m_localPlayer, true, out string owner)) return owner;
        // Only one scene or planning task may exist; a second Prepare is refused until Cancel
        // clears both.
        if (_scene != null || _planning != null) return "A room scene already exists. Use beyond_rift_cancel before preparing another; " + Status;
        AtlasSnapshot snapshot = AtlasCharacterSave.Get(Player.m_localPlayer).Allocation;
        if (snapshot.IsLegacy) return "Finish the automatic old-tree Atlas point refund before preparing a new Rift.";
        var request = new RiftRequest(seed, rank, snapshot);
        _world = ZNetScene.instance; _catalogue = catalogue;
        _inspectionOwner = Player.m_localPlayer; _wantViewer = true; _cancel = new CancellationTokenSource();
        CancellationToken token = _cancel.Token;
        // The token reaches both Task.Run and the planner; the lambda returns the plan or null
        // plus the error, and it does not touch Unity objects.
        _planning = Task.Run(() => (RiftPlanner.TryGenerate(request, out RiftPlan plan, out string error, token) ? plan : null, error), token);
        return "Preparing native " + (catalogue ? RiftRoomCatalogue.All.Count + "-room catalogue" : "random layout") + ". Close the console; the live room viewer opens when ready. Use beyond_rift_status for progress.";
    }

    /// <summary>Completes planning and paced scene construction, then opens the room viewer when requested.</summary>
    internal void Tick(double preparationBudgetMilliseconds = 1.5)
    {
        if (_scene == null && _planning == null) return;
        // A changed or missing ZNetScene means the world was unloaded or replaced, so the scene is
        // abandoned.
        if (ZNetScene.instance == null || ZNetScene.instance != _world) { Cancel(); return; }
        if (_inspectionOwner != Player.m_localPlayer || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Cancel(); return; }
        try
        {
            if (_planning != null)
            {
                // Polls without blocking the frame; the result is read on a later Tick once the
                // worker has finished.
                if (!_planning.IsCompleted) return;
                (RiftPlan? plan, string error) result = _planning.GetAwaiter().GetResult();
                // Planning state is cleared before a failed plan throws, so the Cancel in the
                // catch block sees no pending task.
                _planning = null; _cancel?.Dispose(); _cancel = null;
                if (result.plan == null) throw new InvalidOperationException(result.error);
                _scene = new RiftNativeScene(result.plan, _catalogue);
                _nextNotice = 0f;
                _log.LogInfo("Rift native construction: " + result.plan.ContentHash + "; unoccupied inspection only.");
            }
            if (_scene == null) return;
            // Stopwatch ticks are converted to milliseconds as ticks * 1000 / Frequency to compare
            // against the budget.
            long start = Stopwatch.GetTimestamp();
            if (!_scene.Ready && preparationBudgetMilliseconds > 0d)
            {
                // Runs at most 8 steps per Tick and stops early on Ready or on the budget; with
                // the default 1.5 ms and steps of 0.4 ms each, the loop breaks after the fourth
                // step at 1.6 ms.
                for (int step = 0; step < 8; step++)
                {
                    _scene.Step();
                    if (_scene.Failed) throw new InvalidOperationException(_scene.Status);
                    if (_scene.Ready || (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency >= preparationBudgetMilliseconds) break;
                }
                // Progress messages are limited to one every 3 seconds of unscaled time while the
                // scene is not ready.
                if (Time.unscaledTime >= _nextNotice)
                {
                    _nextNotice = Time.unscaledTime + 3f;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Format("Rift construction: {0}", Status), 0, null);
                }
            }
            // An export only advances once construction is complete.
            if (_capture >= 0 && _scene.Ready) CaptureNext();
            // Opening the tree window closes the viewer, and CloseViewer clears _wantViewer, so
            // the viewer stays closed until Review asks again.
            if (_viewer != null && TreeWindow.IsOpen) CloseViewer();
            // The viewer opens only when no other menu or tree window is showing and the player
            // may still edit the Atlas; otherwise the request waits for a later Tick.
            if (_wantViewer && _scene.Ready && !MenuInput.OtherUi && !TreeWindow.IsOpen && AtlasAccess.CanEdit(Player.m_localPlayer, true, out _))
            {
                _wantViewer = false; _viewer = new RiftRoomViewer(_scene, CloseViewer);
            }
            _viewer?.Tick();
        }
        catch (Exception ex)
        {
            // Logs the full exception, then shows the innermost message; Cancel may still keep the
            // scene if a player is inside its bounds.
            _log.LogError("Rift inspection construction failed; no players were admitted: " + ex);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Format("Rift construction failed: {0}", ex.GetBaseException().Message));
            Cancel();
        }
    }

    /// <summary>
    /// Disposes the viewer and drops any pending open request.
    /// </summary>
    private void CloseViewer() { _viewer?.Dispose(); _viewer = null; _wantViewer = false; }

    /// <summary>Requests the live room viewer without moving the player.</summary>
    internal string Review()
    {
        // While planning or construction is still under way, the request is recorded so Tick opens
        // the viewer when the scene is ready.
        if (_scene?.Ready != true) { if (_scene != null || _planning != null) _wantViewer = true; return "Room viewer will open after preparation; close the console. " + Status; }
        if (_viewer != null) return "The room viewer is already open; close the console to use it.";
        _wantViewer = true;
        return "Close the console to see the live rooms. Drag to orbit/pan; use Previous/Next or arrow keys. Your character stays in place.";
    }

    /// <summary>Captures room views through an off-screen camera, one per frame, then releases that camera.</summary>
    internal string Export(bool indoor = false)
    {
        // Export requires a ready scene and refuses while a capture is already running.
        if (_scene?.Ready != true) return "Prepare a complete scene first. " + Status;
        if (_capture >= 0) return "Native room images are already being captured.";
        List<CaptureFrame> frames = new List<CaptureFrame>();
        for (int room = 0; room < _scene.RoomCount; room++)
        {
            string prefab = _scene.RoomName(room);
            RiftRoomBlueprint blueprint = _scene.RoomBlueprint(room);
            // Indoor views are limited to the three pilot rooms.
            bool axialPath = prefab.EndsWith("BroadRamp", StringComparison.Ordinal) ||
                prefab.EndsWith("BrokenArchive", StringComparison.Ordinal) ||
                prefab.EndsWith("DoglegPassage", StringComparison.Ordinal);
            // In indoor mode, rooms without one of the three suffixes above produce no frames.
            if (indoor && !axialPath) continue;
            // Room index padded to two digits, e.g. room 3 of "Beyond_Rift_Room_BroadRamp" gives
            // "03-Beyond_Rift_Room_BroadRamp".
            string name = room.ToString("D2", CultureInfo.InvariantCulture) + "-" + prefab;
            // Indoor mode adds one frame per review view, named from the prefab with the
            // "Beyond_Rift_Room_" prefix length removed; e.g. room 3, openings 5, view "North
            // door" gives "03-BroadRamp-s05-North_door.png". Camera and target are view offsets
            // mapped into the room by RoomPoint.
            if (indoor)
                foreach (RiftRoomReviewView view in RiftRoomReviewViews.Build(blueprint))
                    frames.Add(new CaptureFrame
                    {
                        Room = room, Prefab = prefab, Blueprint = blueprint.Identity, View = view.Name,
                        Sockets = blueprint.Openings.ToString(),
                        Name = room.ToString("D2", CultureInfo.InvariantCulture) + "-" + prefab.Substring("Beyond_Rift_Room_".Length) +
                            "-s" + ((int)blueprint.Openings).ToString("D2", CultureInfo.InvariantCulture) +
                            "-" + view.Name.Replace(' ', '_') + ".png",
                        Position = _scene.RoomPoint(room, new Vector3(view.X, view.Y, view.Z)),
                        Target = _scene.RoomPoint(room, new Vector3(view.TargetX, view.TargetY, view.TargetZ))
                    });
            else
            {
                // Outdoor mode adds one frame per room, with the camera 8 left, 2.2 up and 10 back
                // from the room centre, aimed 2 units above it.
                Vector3 focus = _scene.RoomCentre(room);
                frames.Add(new CaptureFrame
                {
                    Room = room,
                    Name = name + ".png",
                    Position = focus + new Vector3(-8f, 2.2f, -10f),
                    Target = focus + Vector3.up * 2f
                });
            }
        }
        // Only indoor mode can end up with no frames; it returns before any camera or directory is
        // created.
        if (frames.Count == 0) return "No indoor pilot room is present in this scene. Prepare beyond_rift_catalogue for all three pilots.";
        // The viewer is closed so it does not run alongside the off-screen capture.
        CloseViewer();
        _captureFrames = frames.ToArray();
        _indoorCapture = indoor;
        // Indoor exports get a fresh folder named from the UTC time plus 8 hash characters.
        // Room-image exports use only the plan hash, so exporting the same plan again writes into
        // the same folder.
        _captureDirectory = Path.Combine(BeyondDataPaths.Root, "room-reviews", indoor ? "i-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + "-" + _scene.Plan.ContentHash.Substring(0, 8) : (_scene.IsCatalogue ? "catalogue-" : "run-") + _scene.Plan.ContentHash.Substring(0, 16));
        Directory.CreateDirectory(_captureDirectory);
        _reviewRoot = new GameObject("Beyond room-review camera");
        _camera = _reviewRoot.AddComponent<Camera>();
        // The camera stays disabled and renders only when CaptureNext asks the scene to draw
        // through it.
        _camera.enabled = false; _camera.fieldOfView = indoor ? 54 : 62; _camera.nearClipPlane = indoor ? 0.08f : 0.1f;
        _camera.farClipPlane = indoor ? 210 : 180;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.025f, 0.035f, 0.05f);
        // Only the static_solid layer is drawn, against a solid dark background.
        _camera.cullingMask = LayerMask.GetMask("static_solid");
        // Indoor captures use 1280x720 and room images 960x600, each with a 24-bit depth buffer.
        _target = new RenderTexture(indoor ? 1280 : 960, indoor ? 720 : 600, 24);
        _target.Create(); _camera.targetTexture = _target;
        // Setting the index to 0 is what makes Tick start calling CaptureNext.
        _capture = 0;
        return "Capturing " + _captureFrames.Length + " native-asset " + (indoor ? "roof-on pilot views" : "room images") + " outside the shared profile: " + _captureDirectory + ". Debug rendering/readback can pause a frame; no player travel occurs.";
    }

    /// <summary>
    /// Renders and saves one frame per call, and finishes the export when the index passes the last
    /// frame.
    /// </summary>
    private void CaptureNext()
    {
        // Formats a position with round-trip "R" precision and invariant culture for the sidecar
        // text.
        string Point(Vector3 p) => p.x.ToString("R", CultureInfo.InvariantCulture) + "," +
            p.y.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture);
        // Returns quietly if the scene or capture resources are gone.
        if (_scene == null || _camera == null || _target == null) return;
        if (_capture >= _captureFrames.Length)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, L.Format("Rift room images saved: {0}", _captureDirectory));
            _log.LogInfo("Native Rift inspection images: " + _captureDirectory);
            EndCapture(); return;
        }
        CaptureFrame frame = _captureFrames[_capture];
        _camera.transform.position = frame.Position;
        _camera.transform.LookAt(frame.Target);
        // The scene draws the frame's room through the disabled camera into _target.
        _scene.RenderReview(_camera, frame.Room, false);
        // The active render texture is swapped to _target for ReadPixels and restored in the
        // finally block.
        RenderTexture? previous = RenderTexture.active;
        Texture2D? image = null;
        try
        {
            RenderTexture.active = _target;
            image = new Texture2D(_target.width, _target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, _target.width, _target.height), 0, 0);
            image.Apply();
            string path = Path.Combine(_captureDirectory, frame.Name);
            File.WriteAllBytes(path, image.EncodeToPNG());
            // Indoor captures also write a .txt file beside each PNG that records the plan, the
            // prefab, the view and the camera placement.
            if (_indoorCapture) File.WriteAllLines(Path.ChangeExtension(path, ".txt"), new[] {
                "Beyond indoor native review",
                "image=" + frame.Name,
                "pluginVersion=0.128.1",
                "assembly=" + typeof(BeyondPlugin).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                "assemblyModule=" + typeof(BeyondPlugin).Assembly.ManifestModule.ModuleVersionId.ToString(),
                "externalProfileStore=" + BeyondDataPaths.Root,
                "plan=" + _scene.Plan.ContentHash,
                "prefab=" + frame.Prefab,
                "sockets=" + frame.Sockets,
                "blueprint=" + frame.Blueprint,
                "view=" + frame.View,
                "roof=on",
                "lighting=existing-native-review-palette",
                "cameraWorld=" + Point(frame.Position),
                "targetWorld=" + Point(frame.Target),
                "fieldOfView=54",
                "resolution=1280x720",
                "capturedUtc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                "evidence=Camera inspection only; walking, combat and owner acceptance remain separate."
            });
            // The index advances only after the files were written; a thrown error reaches Tick's
            // catch block instead.
            _capture++;
        }
        finally
        {
            // Restoring the previous target and destroying the temporary Texture2D also happen
            // when reading or writing fails.
            RenderTexture.active = previous;
            if (image != null) UnityEngine.Object.Destroy(image);
        }
    }

    /// <summary>
    /// Ends the scene's review mode, resets capture state and destroys the camera object and the
    /// render texture; it is safe to call when no capture ran.
    /// </summary>
    private void EndCapture()
    {
        _scene?.EndReview();
        _capture = -1; _captureFrames = Array.Empty<CaptureFrame>(); _indoorCapture = false;
        if (_reviewRoot != null) UnityEngine.Object.Destroy(_reviewRoot);
        _reviewRoot = null; _camera = null;
        if (_target != null) { _target.Release(); UnityEngine.Object.Destroy(_target); }
        _target = null;
    }

    /// <summary>Stops preparation and releases the unoccupied room inspection prototype.</summary>
    internal string Cancel()
    {
        // While the scene belongs to the current world, any player within 60 units vertically of
        // the inspection origin and 600 units horizontally of the world origin blocks release, and
        // the scene is kept.
        if (_scene != null && ZNetScene.instance == _world)
        {
            foreach (Player? player in Player.GetAllPlayers())
                if (player != null && Math.Abs(player.transform.position.y - RiftNativeScene.InspectionOrigin.y) < 60f &&
                    Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), Vector2.zero) < 600f)
                    return "Inspection support retained: a player is inside its bounds. Return outdoors before cancellation.";
        }
        // Closes the viewer and capture first, then cancels the worker token and drops the task
        // without waiting for it, and finally disposes the scene.
        CloseViewer(); EndCapture(); _cancel?.Cancel(); _cancel?.Dispose(); _cancel = null; _planning = null;
        _inspectionOwner = null; _scene?.Dispose(); _scene = null; _world = null;
        return "Unoccupied Rift inspection scene released. No saved world/player content was removed.";
    }

    /// <summary>
    /// Disposal goes through the same player-bounds check, so it can leave the scene in place.
    /// </summary>
    public void Dispose() => Cancel();

    /// <summary>
    /// One planned image; Prefab, Blueprint, View and Sockets are filled only for indoor frames and
    /// used only in the sidecar text.
    /// </summary>
    private sealed class CaptureFrame
    {
        internal int Room;
        internal Vector3 Position;
        internal Vector3 Target;
        internal string Name = "";
        internal string Prefab = "", Blueprint = "", View = "", Sockets = "";
    }
}
