/*
 * Drives FenviZo helpers and cutscenes inside a stepped Host and checks the results through
 * session flags, player state, tracked entities and captured output lines. Each test builds its
 * own map, so the captured lines start empty, and it then steps enough frames for the behaviour to
 * run.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.FenviZo;
using FenviZoExample;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using static FenviZoTests.Play;

namespace FenviZoTests;

public class RuleTests {
    [Fact]
    public void FlagsAreScopedToTheRoomAndCutscenesPlayOncePerRoomAndFlag() {
        // Two hundred frames let the event fire in a-00; b-00 sits at x 400, beside the 320-wide
        // first room.
        Host host = Map(Room("a-00", Event("UnderstandingEvent")) + "," + Room("b-00", x: 400)).Frames(200);
        Level level = host.Level;
        // A room-scoped flag is stored as the name, two underscores, then the room name.
        Assert.True(level.Session.GetFlag(UnderstandingCutscene.CutsceneFlag + "__a-00"));
        level.TeleportTo(host.Player, "b-00", Player.IntroTypes.None);
        // After teleporting, the level check reads the b-00 key, so the flag set in a-00 reads
        // false.
        Assert.False(FenviZo.CheckLevelFlag(level, UnderstandingCutscene.CutsceneFlag));
        level.TeleportTo(host.Player, "a-00", Player.IntroTypes.None);
        host.Frames(5);
        Assert.Equal(1, Count("added UnderstandingCutscene"));

        // Three of these four calls add a cutscene, taking the count from 1 to 4, and Once ends up
        // recorded under a-00.
        foreach (string flag in new[] { "Once", "Once", null, null }) {
            FenviZo.AddCutscene(level, new UnderstandingCutscene(), flag);
            host.Frames(1);
        }
        Assert.Equal(4, Count("added UnderstandingCutscene"));
        Assert.True(level.Session.GetFlag("Once__a-00"));
    }

    [Fact]
    public void DummifyLocksTheStateUntilCleanup() {
        Host host = Map(Room("a-00")).Frames(1);
        Player player = host.Player;
        player.Speed = new Vector2(50, 0);
        FenviZo.CutsceneDummify(player);
        // The assignment has no effect because dummify locked the machine in StDummy, and dummify
        // also zeroed the speed.
        player.StateMachine.State = Player.StNormal;
        Assert.Equal(Player.StDummy, player.StateMachine.State);
        Assert.Equal(Vector2.Zero, player.Speed);
        player.X = 12.7f;
        // Cleanup unlocks the machine, returns the player to StNormal, sets the given flag and
        // takes X from 12.7 to 12.
        FenviZo.CutsceneCleanup(host.Level, player, "Done");
        Assert.Equal(Player.StNormal, player.StateMachine.State);
        Assert.False(player.StateMachine.Locked);
        Assert.Equal(12f, player.X);
        Assert.True(FenviZo.CheckLevelFlag(host.Level, "Done"));
    }

    [Fact]
    public void CrumbleCoversAnUnevenPictureAndSpreadsToEveryTile() {
        Host host = Map(Room("a-00")).Frames(1);
        HocNeFerisEnding ending = new HocNeFerisEnding();
        // A 100 by 50 texture cut into 24-pixel pieces needs 5 columns and 3 rows, so 15 pieces;
        // index 14, at column 4 and row 2, starts at (96, 48) and runs past the edge.
        var pieces = ending.SplitTextureIntoPieces(new MTexture("t", new Rectangle(0, 0, 100, 50)), 24, out int columns, out int rows);
        Assert.Equal((5, 3, 15), (columns, rows, pieces.Count));
        Assert.Equal(new Vector2(96, 48), pieces[14].position);
        host.Level.Add(ending);
        Coroutine crumble = new Coroutine(ending.DisintegrationRoutine(new MTexture("t", new Rectangle(0, 0, 100, 50))));
        ending.Add(crumble);
        host.Frames(60);
        Assert.True(crumble.Finished);
        // All 15 pieces must be broken once the routine has finished.
        Assert.Equal(15, host.Level.Tracker.GetEntities<HocNeFerisEnding.BrokenImagePiece>().Count(p => p.broken));
    }

    [Fact]
    public void TheOnlyCatsnugIsTheOneAndOnlyAndLeavesAMoonBerry() {
        Host host = Map(Room("a-00", """{ "name": "FenviZo/CatsnugCollectible", "id": 7, "x": 44, "y": 180, "identifier": "only" }""")).Frames(3);
        // With the identifier only, collecting shows this textbox and leaves a moon strawberry
        // whose ID reuses the room name and the entity id 7.
        Assert.Contains(Lines, l => l.EndsWith("mini textbox: I have found the one and only... catsnug!"));
        Strawberry berry = host.Level.Tracker.GetEntity<Strawberry>();
        Assert.True(berry.Moon);
        Assert.Equal(new EntityID("a-00", 7), berry.ID);
        host.Frames(70);
        Assert.Empty(host.Level.Tracker.GetEntities<CatsnugCollectible>());
    }

    [Fact]
    public void SkippingTheRememberedCutsceneSnapsTheCameraAndLeavesTheBoost() {
        // A 640-wide room lets the camera leave the origin, which the test checks after the skip.
        string room = Room("a-00", Event("FinaleRememberedCutsceneManager")).Replace("\"width\": 320", "\"width\": 640");
        Host host = Map(room, """ "input": [ { "frame": 300, "skip": true } ], """).Frames(302);
        Assert.Equal(host.Player.CameraTarget, host.Level.Camera.Position);
        Assert.NotEqual(Vector2.Zero, host.Level.Camera.Position);
        Assert.Single(host.Level.Tracker.GetEntities<BadelineBoost>());
        Assert.Empty(host.Level.Tracker.GetEntities<BadelineDummy>());
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
    }

    [Fact]
    public void SkippingTheKnockBackRestoresInvincibilityAndStillTeleports() {
        Host host = Map(Room("a-00", Event("BadelineBlocksChainEvent")) + "," + Room("c07r03", x: 400),
            """ "input": [ { "frame": 300, "skip": true } ], """).Frames(290);
        // At frame 290 the knock-back still holds invincibility; 12 frames later, past the skip at
        // 300, it is off, the player is in c07r03 and time runs at rate 1.
        Assert.True(SaveData.Instance.Assists.Invincible);
        host.Frames(12);
        Assert.False(SaveData.Instance.Assists.Invincible);
        Assert.Equal("c07r03", host.Level.Session.Level);
        Assert.Equal(1f, Engine.TimeRate);
    }

    [Fact]
    public void HelpersModuloDashStrawberryAndReflection() {
        Host host = Map(Room("a-00"), """ "save": { "strawberries": ["a-00:449"] }, """).Frames(1);
        // Mod keeps the result non-negative: -1 gives 3 and -5.5 gives 2.5.
        Assert.Equal(3f, FenviZo.Mod(-1f, 4f));
        Assert.Equal(2.5f, FenviZo.Mod(-5.5f, 4f));
        // The result follows the saved strawberry a-00:449 and turns false once strawberries are
        // cleared.
        Assert.True(FenviZo.CheckFWG());
        SaveData.Instance.Strawberries.Clear();
        Assert.False(FenviZo.CheckFWG());

        Vector2 heard = Vector2.Zero;
        Entity listener = new Entity();
        listener.Add(new DashListener { OnDash = dir => heard = dir });
        host.Level.Add(listener);
        // One frame lets the listener join the level before the upward dash is simulated.
        host.Frames(1);
        FenviZo.SimulateDash(host.Level, -Vector2.UnitY);
        Assert.Equal(-Vector2.UnitY, heard);
        Assert.Single(FenviZo.entitiesOfType<Player>(host.Level));

        HocNeFerisEnding ending = new HocNeFerisEnding();
        // The private textures field and GetTextures each yield four items, and an unknown field
        // name gives null.
        Assert.Equal(4, ((System.Collections.IList) FenviZo.getFieldValue(ending, "textures")).Count);
        Assert.Equal(4, ((System.Collections.IList) FenviZo.runMethod(ending, "GetTextures", [])).Count);
        Assert.Null(FenviZo.getField(ending, "missing"));
    }
}
