using System.Runtime.CompilerServices;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.ElvoLin;
using Talnodor.TopDown.Talnodor;
using TalvoVia;

namespace Galtarex.Tests.ClientLibs;

/// <summary>The client layers in a real window (run under <c>xvfb-run -a</c>). Windows share the engine's
/// active game, so windowed tests run one at a time in the "Window" collection.</summary>
[Collection("Window")]
public sealed class ClientRenderingTests
{
    private const uint Width = 320, Height = 240;
    private const float PixelsPerMetre = 32f;

    private static string RepositoryRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));

    [Fact]
    public void SnapshotPainterDrawsThePlayerAndTheAgentOverTheFloor()
    {
        // One seated player and one crow of the other team, six metres apart, from the simulation stand-in.
        Assert.True(GameContentLoader.TryLoadPhase1Content(Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1"), out var message), message);
        using var core = new HeadlessSimulationCore(7, 50, false, SimulationRuntimeProfile.Arena);
        core.EnqueueInput(new HostSeatPlayerCommand(1, 1, "first", 0, 0, 1));
        core.Step();
        var seated = core.Systems.Snapshot.BuildSnapshot(false, false).Players.Single();
        core.EnqueueInput(new SpawnCreatureCommand(2, 0, 41, 1, seated.X + 6f, seated.Y, DirectionDegrees: 180, 2));
        core.Step();
        var snapshot = core.Systems.Snapshot.BuildSnapshot(false, false);
        var player = snapshot.Players.Single();
        var agent = snapshot.Agents.Single();
        var timeline = new SnapshotTimeline();
        timeline.Publish(snapshot, 0f);

        var middle = new Vector2f((player.X + agent.X) / 2f, (player.Y + agent.Z) / 2f);
        var bounds = new SurfaceRect(middle.X - 10f, middle.Y - 8f, 20f, 16f);
        var painter = new RigUnitPainter([new RigDefinition("humanoid", "humanoid.json", "humanoid.contract.json", "galtarex_humanoid")],
            contentRoot: RepositoryRoot());
        Assert.NotNull(painter.DefaultRig);
        // Teams as the client seats them: challengers 0, the master's creatures 1.
        var actors = new SnapshotActorLayer(() => new SnapshotScene(snapshot, timeline, bounds, ControlledPlayerId: player.PlayerId), painter,
            new UnitPresentationProfile { FriendlyTeam = 0, HostileTeam = 1 });
        var capture = new SceneCapture();
        var rooms = new Rooms(
            (new AldetoArenaSurface(() => null, () => snapshot, () => bounds, () => "limestone", PixelsPerMetre), 1000),
            (new Drawing(game => actors.Draw(game)), 0),
            (new Drawing(game => { if (capture.Scene is not null) game.ExitAfter(); }), -1));

        var game = new global::TalvoVia.Game(rooms, Width, Height, "client layers") { PostProcess = capture };
        game.Camera.Position = middle * PixelsPerMetre;
        game.LoadRoom("arena");
        game.Run();

        Assert.NotNull(capture.Scene);
        string folder = Directory.CreateTempSubdirectory("client-layers-").FullName, file = Path.Combine(folder, "scene.bmp");
        Assert.True(capture.Scene.SaveToFile(file));
        capture.Scene.Dispose();
        var origin = middle * PixelsPerMetre - new Vector2f(Width / 2f, Height / 2f);
        var pixels = File.ReadAllBytes(file);
        Directory.Delete(folder, true);
        Color At(float x, float z) => BitmapPixel(pixels, (int)(x * PixelsPerMetre - origin.X), (int)(z * PixelsPerMetre - origin.Y));
        // The floor between them is the limestone ground; each body is painted over it.
        var floor = At(middle.X, middle.Y);
        Assert.Equal(new Color(103, 105, 91), floor);
        Assert.NotEqual(floor, At(player.X, player.Y));
        Assert.NotEqual(floor, At(agent.X, agent.Z));
        // Both were posed through the humanoid rig and painted as figures, neither as a fallback disc.
        Assert.Equal(2, actors.Diagnostics.Visible);
        Assert.True(actors.Diagnostics.Posed >= 2);
        Assert.Equal(0, actors.Diagnostics.Fallback);
    }

    [Fact]
    public void FollowCameraKeepsTheTargetInView()
    {
        var game = new global::TalvoVia.Game(new Rooms(), Width, Height, "follow camera");
        var camera = game.Camera;
        camera.Size = new Vector2f(1024f, 832f);
        var follow = new FollowCamera();
        var target = camera.Position;
        // A runner at 230 px/s for three seconds stays on screen every frame.
        for (int frame = 0; frame < 180; frame++)
        {
            target += new Vector2f(200f, 120f) / 60f;
            follow.Update(camera, target, 1f / 60f);
            Assert.True(camera.WorldView.Contains(target.X, target.Y));
        }
        // A teleport far away leaves the camera at most its 400 units of lag behind, still in view.
        target += new Vector2f(5000f, -3000f);
        follow.Update(camera, target, 1f / 60f);
        var lag = camera.Position - target;
        Assert.True(MathF.Sqrt(lag.X * lag.X + lag.Y * lag.Y) <= 400.5f);
        Assert.True(camera.WorldView.Contains(target.X, target.Y));
        game.ExitAfter();
        game.Run();
    }

    [Fact]
    public void SkillEffectLayerHoldsASustainedEffectOnlyOncePerCast()
    {
        // A warrior raises Guard Stance, held on the caster, and falls at tick 10 while the cast is still shown.
        Assert.True(GameContentLoader.TryLoadPhase1Content(Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1"), out var message), message);
        using var core = new HeadlessSimulationCore(7, 50, false, SimulationRuntimeProfile.Arena);
        core.EnqueueInput(new HostSeatPlayerCommand(1, 1, "first", 0, 0, 1));
        core.EnqueueInput(new SelectClassInputCommand(1, 1, "Warrior", 2));
        core.EnqueueInput(new CastSkillInputCommand(2, 1, 1, 0f, 0f, 3));
        core.EnqueueInput(new HostDamageCommand(10, 1, 0, 1000f, CombatCore.Damage.DamageType.Normal, 4));
        var timeline = new SnapshotTimeline();
        using var layer = new SkillEffectLayer();
        var game = new global::TalvoVia.Game(new Rooms(), Width, Height, "skill effects");
        var casts = SkillCastStateSnapshot.Empty;
        int held = 0;
        for (int tick = 1; tick <= 30; tick++)
        {
            core.Step();
            var s = core.Systems.Snapshot.BuildSnapshot(false, false);
            // The cast stays as announced (active), as the client's cast section carries it.
            if (casts.Casts.Count == 0) casts = s.SkillCastState;
            timeline.Publish(s.WithVisibilityFilter(s.Players, s.Towers, s.Agents, s.Projectiles, s.AgentPaths, s.TowerDebris, s.Npcs,
                s.WorldPickups, s.GoldDrops, s.LootContainers, s.BuildEnvironment, casts, s.ProjectileImpacts, s.WorldObjectRemovals, s.StormLinkState), tick / 50f);
            timeline.CaptureFrame(tick / 50f);
            layer.Draw(game, timeline);
            if (tick == 9) held = layer.Played; // The hold has started; the caster still stands.
        }
        // The hold ended with its caster and is not started again on the frames after.
        Assert.Equal(1, held);
        Assert.Equal(held, layer.Played);
        game.ExitAfter();
        game.Run();
    }

    /// <summary>One pixel of an uncompressed 24/32-bit BMP (rows stored bottom-up, BGR order).</summary>
    private static Color BitmapPixel(byte[] file, int x, int y)
    {
        int offset = BitConverter.ToInt32(file, 10), width = BitConverter.ToInt32(file, 18), height = BitConverter.ToInt32(file, 22);
        int bytes = BitConverter.ToInt16(file, 28) / 8, stride = (width * bytes + 3) / 4 * 4;
        int at = offset + (height - 1 - y) * stride + x * bytes;
        return new Color(file[at + 2], file[at + 1], file[at]);
    }

    /// <summary>Keeps the engine's scene texture of the first composed frame.</summary>
    private sealed class SceneCapture : Bloom
    {
        public Image? Scene { get; private set; }

        public override void Apply(RenderTarget output, Texture scene)
        {
            Scene ??= scene.CopyToImage();
            using var sprite = new Sprite(scene);
            output.Draw(sprite);
        }
    }

    private sealed class Drawing(Action<global::TalvoVia.Game> draw) : GameObject("", false)
    {
        public override void Draw() => draw(Engine);
    }

    private sealed class Rooms(params (GameObject Instance, short Depth)[] instances) : RoomData
    {
        public override IReadOnlyList<string> GetRooms() => ["arena"];

        public override void SetDesign(string roomName)
        {
            foreach (var (instance, depth) in instances) PutInstance(instance, depth);
        }
    }
}
