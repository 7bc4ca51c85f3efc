/*
 * Scenario tests for the mod's events, triggers and collectibles. Each test builds rooms from JSON
 * entity snippets with Map and Room, then runs the game for a set number of frames. It then checks
 * the level, the player, the save and session state, the logged lines and the draw calls. Frames
 * returns the host, so a single run can be checked at several points in time. Several expectations
 * rest on the stubs' behaviour, such as the flag name Switch.SetLevelFlag builds and the sound
 * names GlitchEffect plays.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.FenviZo;
using Celeste.Mod.ZalrotraHelper;
using FenviZoExample;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using static FenviZoTests.Play;

namespace FenviZoTests;

public class JobTests {
    [Fact]
    public void ModuleLoadsWithItsSaveDataAndSession() {
        // A single room is enough to load the module; the assertions look only at the registered
        // module, its save data and session types, and the log line format.
        Map(Room("a-00"));
        Assert.Contains(Everest.Modules, m => m == FenviZo.instance);
        Assert.IsType<ModSaveData>(FenviZo.SaveDataInstance);
        Assert.IsType<FenviZoSession>(FenviZo.Session);
        FenviZo.Log("hello");
        Assert.Contains("[0] log: hello", Lines);
    }

    /// <summary>
    /// Only a player named Someone with neither finale flag is sent to gbj. Either flag, or the
    /// name Tester, keeps the player in a-00.
    /// </summary>
    [Theory]
    [InlineData("Someone", false, false, "gbj")]
    [InlineData("Someone", true, false, "a-00")]
    [InlineData("Someone", false, true, "a-00")]
    [InlineData("Tester", false, false, "a-00")]
    public void AntiDebugTriggerTeleportsUnlessAFinaleFlagOrTester(string name, bool bronze, bool golden, string room) {
        // The trigger spans x 0 to 100 and y 100 to 184 of a-00, and three frames are all the test
        // waits before checking the room.
        string trigger = """{ "name": "ZalrotrasDSides/AntiDebugTrigger", "id": 1, "x": 0, "y": 100, "width": 100, "height": 84 }""";
        // bool.ToString gives True or False, so ToLower turns the flags into JSON literals. The $$
        // raw string keeps single braces literal and inserts values with double braces.
        Host host = Map(Room("a-00", trigger) + "," + Room("gbj", x: 400),
            $$"""
            "save": { "name": "{{name}}", "FenviZo": { "FinaleBronzeFlag": {{bronze.ToString().ToLower()}}, "FinaleGoldenFlag": {{golden.ToString().ToLower()}} } },
            """).Frames(3);
        Assert.Equal(room, host.Level.Session.Level);
    }

    /// <summary>
    /// A plain golden berry sets only the golden flag, and a shielded bronze one only the bronze
    /// flag. A shielded non-bronze one sets both. An ordinary strawberry sets neither and sends the
    /// player to end00 instead of gold00.
    /// </summary>
    [Theory]
    [InlineData("goldenBerry", false, false, true, "gold00")]
    [InlineData("ZalrotraHelper/ShieldedGoldenBerry", true, true, false, "gold00")]
    [InlineData("ZalrotraHelper/ShieldedGoldenBerry", false, true, true, "gold00")]
    [InlineData("strawberry", false, false, false, "end00")]
    public void FinaleChainBreaksOnTheSecondDashAndRecordsTheCarriedBerry(string berry, bool bronze, bool bronzeFlag, bool goldenFlag, string room) {
        // The chain hangs at x 70 from y 40 down 160 pixels to y 200, and berry 5 sits at (40,
        // 170).
        string entities = $$"""
            { "name": "ZalrotrasDSides/FinaleChain", "id": 1, "x": 70, "y": 40, "width": 8, "height": 160 },
            { "name": "{{berry}}", "id": 5, "x": 40, "y": 170, "bronze": {{bronze.ToString().ToLower()}} }
            """;
        // Berry 5 is carried from frame 0, and dashes to the right come at frames 20 and 40, so
        // the first 20 frames end before any dash.
        Host host = Map(Room("a-00", entities) + "," + Room("gold00", x: 400) + "," + Room("end00", x: 800),
            """ "input": [ { "frame": 0, "carry": 5 }, { "frame": 20, "dash": [1, 0] }, { "frame": 40, "dash": [1, 0] } ], """).Frames(20);
        FinaleChain chain = host.Level.Tracker.GetEntity<FinaleChain>();
        // With no dash yet, no link is hit and every drawn link is still at x 70.
        Assert.Equal(-1, chain.linkHitIndex);
        Assert.All(Draw.Calls.Where(c => c.Contains("chain_link")), c => Assert.Contains("at (70, ", c));
        host.Frames(10);
        // The first dash hits the link counted in 8-pixel steps from the chain top at y 40 down to
        // y 184: (184 - 40) / 8 = 144 / 8 = 18. So far only the first fusebox sound has played.
        Assert.Equal((184 - 40) / 8, chain.linkHitIndex);
        Assert.Equal((1, 0), (Count("fusebox_hit_1"), Count("fusebox_hit_2")));
        // By now the second dash has played the second fusebox sound once. The player has moved to
        // the room chosen by the berry, and time runs at rate 1 again.
        host.Frames(300);
        Assert.Equal(1, Count("fusebox_hit_2"));
        Assert.Equal(room, host.Level.Session.Level);
        Assert.Equal(bronzeFlag, FenviZo.SaveDataInstance.FinaleBronzeFlag);
        Assert.Equal(goldenFlag, FenviZo.SaveDataInstance.FinaleGoldenFlag);
        // Every golden or shielded berry is recorded for area 10 under EntityID a-00/5; the plain
        // strawberry is not.
        Assert.Equal(berry != "strawberry", SaveData.Instance.CheckStrawberry(new AreaKey(10), new EntityID("a-00", 5)));
        Assert.Equal(1f, Engine.TimeRate);
    }

    [Fact]
    public void FinalCutsceneUnfadesShowsFloweyAndCompletesTheChapter() {
        // Once 300 frames have run, no rectangle is drawn any more, so the fade overlay is gone;
        // completion must be reported exactly once.
        Host host = Map(Room("a-00", Event("FinalCutsceneEvent"))).Frames(300);
        Assert.Equal(1, Count("sprite decals/zalrotra/flowey plays idle"));
        Assert.DoesNotContain(Draw.Calls, c => c.Contains("rect"));
        Assert.True(host.Level.Completed);
        Assert.Equal(1, Count("area complete"));
    }

    [Fact]
    public void RememberedCutsceneLeavesAGlobalBoostAtTheRoomCentre() {
        Host host = Map(Room("a-00", Event("FinaleRememberedCutsceneManager"), x: 8)).Frames(600);
        BadelineBoost boost = host.Level.Tracker.GetEntity<BadelineBoost>();
        Assert.Equal(new Vector2(168, 56), boost.Position);
        Assert.NotEqual(0, boost.Tag & Tags.Global);
        // switches_a-00 is the name Switch.SetLevelFlag builds from the room name. The nine
        // disappear sounds match the one BadelineDummy.Vanish plays, and no dummy may remain.
        Assert.True(host.Level.Session.GetFlag("switches_a-00"));
        Assert.Equal(9, Count("sound event:/char/badeline/disappear"));
        Assert.Empty(host.Level.Tracker.GetEntities<BadelineDummy>());
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
    }

    [Fact]
    public void HocNeFerisEndingCrumblesEachPictureThenTeleports() {
        // Room c09r01b is 136 high, so its floor is at y 136. The black full-screen rectangle is
        // expected within 100 frames and the purple one within 2000.
        Host host = Map(Room("a-00", Event("HocNeFerisEnding")) + "," + Room("c09r01b", x: 400, height: 136)).Frames(100);
        Assert.Contains(Draw.Calls, c => c == $"rect (0, 0) 1920x1080 {Color.Black}");
        host.Frames(1900);
        Assert.Contains(Draw.Calls, c => c == $"rect (0, 0) 1920x1080 {Color.Purple}");
        host.Frames(1100);
        // By frame 3100, four pictures have each been broken into 3600 pieces and the second
        // hocneferis text has shown twice. The player stands in the target room at x 552, which is
        // 152 into the room at x 400. Its y of 136 is the bottom the stub Player clamps to.
        Assert.Equal(4, Count("added BrokenImagePiece x3600"));
        Assert.Equal(2, Count("textbox zalrotras_dsides_finale_hocneferis_2"));
        Assert.Equal("c09r01b", host.Level.Session.Level);
        Assert.Equal(new Vector2(552, 136), host.Player.Position);
        Assert.True(host.Level.Session.GetFlag("HocNeFerisEnding__c09r01b"));
    }

    [Fact]
    public void CatsnugMessagesCountTheFindsAndTheLastOneLeavesAMoonBerry() {
        // Identifier a is used twice, so there are four distinct catsnugs (a, b, c and d), and the
        // one at x 100 repeats a find.
        string[] ids = ["a", "a", "b", "c", "d"];
        string[] catsnugs = ids.Select((id, i) =>
            $$"""{ "name": "FenviZo/CatsnugCollectible", "id": {{10 + i}}, "x": {{60 + 40 * i}}, "y": 180, "identifier": "{{id}}" }""").ToArray();
        // The first four catsnugs go in a-00 at x 60 to 180. The fifth, d, goes in b-00 at local x
        // 220, which is reached later at x 620 because that room sits at x 400.
        Host host = Map(Room("a-00", string.Join(",", catsnugs[..4])) + "," + Room("b-00", catsnugs[4], x: 400)).Frames(1);
        string[] expected = [
            "Oh, it's a catsnug! I should try to find more! There are 4 in total.",
            "I have already found this catsnug!",
            "I have found 2 out of 4 catsnugs! How many more can I find?",
            "3 out of 4 catsnugs. One more to go.",
            "I have found the last catsnug!"
        ];
        // The message counts distinct finds against the total of four, the duplicate gives the
        // already-found line, and no berry may exist before the last find.
        for (int i = 0; i < 4; i++) {
            host.Player.Position = new Vector2(60 + 40 * i, 184);
            host.Frames(2);
            // Splitting on "] " drops the bracketed prefix of the log line, so only the message
            // text is compared.
            Assert.Equal("mini textbox: " + expected[i], Lines.Last(l => l.Contains("mini textbox")).Split("] ")[1]);
            Assert.Null(host.Level.Tracker.GetEntity<Strawberry>());
        }
        // The player gets one frame in b-00 before being placed on the last catsnug. That find
        // prints the last-catsnug line, adds a moon berry and sets the LastCatsnugFound flag.
        host.Level.TeleportTo(host.Player, "b-00", Player.IntroTypes.None);
        host.Frames(1);
        host.Player.Position = new Vector2(620, 184);
        host.Frames(2);
        Assert.EndsWith(expected[4], Lines.Last(l => l.Contains("mini textbox")));
        Assert.True(host.Level.Tracker.GetEntity<Strawberry>().Moon);
        Assert.True(FenviZo.CheckLevelFlag(host.Level, "LastCatsnugFound"));
    }

    [Fact]
    public void BadelineBlocksTheChainBreaksEveryDashBlockAndTeleports() {
        string blocks = """
            { "name": "dashBlock", "id": 2, "x": 200, "y": 150, "width": 16, "height": 16 },
            { "name": "dashBlock", "id": 3, "x": 240, "y": 150, "width": 16, "height": 16 }
            """;
        // After 330 frames the player is invincible and one boss has been added. 100 frames later
        // invincibility is off, both dash blocks are gone and time runs at 0.2.
        Host host = Map(Room("a-00", Event("BadelineBlocksChainEvent") + "," + blocks) + "," + Room("c07r03", x: 400)).Frames(330);
        Assert.True(SaveData.Instance.Assists.Invincible);
        Assert.Equal(1, Count("added BadelineBoss"));
        host.Frames(100);
        Assert.False(SaveData.Instance.Assists.Invincible);
        Assert.Empty(host.Level.Tracker.GetEntities<DashBlock>());
        Assert.Equal(0.2f, Engine.TimeRate);
        // After 900 more frames the player is in c07r03 with one dash, and time is back at rate 1.
        host.Frames(900);
        Assert.Equal("c07r03", host.Level.Session.Level);
        Assert.Equal(1, host.Level.Session.Inventory.Dashes);
        Assert.Equal(1f, Engine.TimeRate);
    }

    [Fact]
    public void BadelinePreBattleGlitchesTheTilesFourTimesThenTeleports() {
        // The C# "\\n" becomes the JSON escape \n, so the room's solids are 0000, a newline, then
        // 1111.
        Host host = Map(Room("a-00", Event("BadelinePreBattle"), tiles: "0000\\n1111") + "," + Room("c13r01", x: 400)).Frames(280);
        Assert.Equal(new Vector2(124, 178), host.Level.Tracker.GetEntity<BadelineBoss>().Position);
        host.Frames(120);
        // The last character of each foreground-tiles log line is the tile being set: four
        // glitches set m, E, A, then w. Air and newlines are kept, so 1111 ends as wwww while 0000
        // stays.
        Assert.Equal(["m", "E", "A", "w"], Lines.Where(l => l.Contains("foreground tiles")).Select(l => l[^1..]));
        Assert.Equal("0000\nwwww", host.Level.Session.MapData.Get("a-00").Solids);
        // RandomiseForceFlag sets one chosen flag and clears the rest, so exactly one sg_ flag is
        // on. A Long GlitchEffect plays the lower-cased glitch_long.
        Assert.Single(new[] { "sg_sea", "sg_core", "sg_summit", "sg_temple", "sg_summit2" }, host.Level.Session.GetFlag);
        Assert.Equal(1, Count("glitch_long"));
        Assert.Equal("c13r01", host.Level.Session.Level);
        Assert.True(host.Level.Session.GetFlag(BadelinePreBattleEvent.CutsceneFlag + "__a-00"));
    }

    [Fact]
    public void BeyondTheHorizonBadelineAppearsAndVanishes() {
        Host host = Map(Room("a-00", Event("BeyondTheHorizonCutscene"))).Frames(300);
        // The dummy appears once at (52, 170) and leaves with the single disappear sound, after
        // which the player must be back in the normal state and unlocked.
        Assert.Equal(1, Count("added BadelineDummy at (52, 170)"));
        Assert.Equal(1, Count("sound event:/char/badeline/disappear"));
        Assert.Empty(host.Level.Tracker.GetEntities<BadelineDummy>());
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
        Assert.False(host.Player.StateMachine.Locked);
    }

    [Fact]
    public void EndPortalTeleportsWithAGlitch() {
        // Three frames are all the portal gets to teleport; glitch_medium is the sound a Medium
        // GlitchEffect plays.
        Host host = Map(Room("a-00", Event("BeyondTheHorizonEndPortal")) + "," + Room("c11r01b02", x: 400)).Frames(3);
        Assert.Equal("c11r01b02", host.Level.Session.Level);
        Assert.Equal(1, Count("glitch_medium"));
    }

    [Theory]
    [InlineData(true, 200f)]
    [InlineData(false, 40f)]
    public void FakeHeartWalksToTheHeartWhenThereIsOne(bool heart, float x) {
        string entities = Event("FakeHeartEvent") + (heart ? """, { "name": "ZalrotraHelper/HeartOfTheStorm", "id": 2, "x": 200, "y": 160 }""" : "");
        Host host = Map(Room("a-00", entities)).Frames(300);
        Assert.Equal(x, host.Player.X);
        Assert.Equal(Facings.Right, host.Player.Facing);
        Assert.Equal(1, host.Level.Session.Inventory.Dashes);
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
    }

    [Fact]
    public void ReconciliationReplacesTheDummyWithABoost() {
        Host host = Map(Room("a-00", Event("ReconciliationEvent"))).Frames(300);
        Assert.Equal(232, host.Player.X);
        Assert.Empty(host.Level.Tracker.GetEntities<BadelineDummy>());
        Assert.Equal(new Vector2(280, 84), host.Level.Tracker.GetEntity<BadelineBoost>().Position);
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
    }

    [Theory]
    [InlineData(400)]
    [InlineData(30)]
    public void SummitFLeavesExactlyOneRefillEvenWhenSkipped(int skipFrame) {
        Host host = Map(Room("a-00", Event("SummitFCutscene")), $$""" "input": [ { "frame": {{skipFrame}}, "skip": true } ], """).Frames(420);
        BoostRefill refill = Assert.Single(host.Level.Tracker.GetEntities<BoostRefill>());
        Assert.Equal(new Vector2(160, 64), refill.Position);
        Assert.NotEqual(0, refill.Tag & Tags.Global);
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
    }

    [Fact]
    public void UnderstandingGivesBackOneDash() {
        Host host = Map(Room("a-00", Event("UnderstandingEvent"))).Frames(200);
        // The badeline_gives_up text triggers four times; afterwards the inventory holds one dash
        // and the player is in the normal state and unlocked.
        Assert.Equal(4, Count("textbox zalrotras_dsides_badeline_gives_up: trigger"));
        Assert.Equal(1, host.Level.Session.Inventory.Dashes);
        Assert.Equal(Player.StNormal, host.Player.StateMachine.State);
        Assert.False(host.Player.StateMachine.Locked);
    }
}
