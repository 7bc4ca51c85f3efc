/*
 * A cutscene played once per room: the player walks to a fixed spot, then the room glitches in
 * stages as the dialog advances while a boss appears beside the player. At each stage a new glitch
 * effect is added, SetRoomFGTiles is called with a different character, and RandomiseForceFlag is
 * re-rolled over the same flag list. OnEnd hands control back and sets the room flag. It then
 * fires a long glitch and teleports the player to room "c13r01". Because the event passes
 * CutsceneFlag to AddCutscene, the cutscene is added only the first time for each room.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.FenviZo {
    [CustomEvent("ZalrotrasDSides/BadelinePreBattle")]
    class BadelinePreBattleEvent : Entity {
        /// <summary>
        /// Given to AddCutscene when the cutscene is queued and to CutsceneCleanup when it ends.
        /// Both store it under the current room's name.
        /// </summary>
        public const string CutsceneFlag = "ZalrotrasDSidesBadelinePreBattle";

        public BadelinePreBattleEvent() {
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            FenviZo.AddCutscene(scene as Level, new Cutscene(), CutsceneFlag);
        }

        // below is the cutscene itself
        private class Cutscene : CutsceneEntity {
            /// <summary>
            /// Holds the latest glitch effect. Each stage replaces it with a new one.
            /// </summary>
            GlitchEffect glitcher;
            BadelineDummy dummy;
            /// <summary>
            /// Recorded in BadelineTeleports and read back in BadelineBecomesMonster.
            /// </summary>
            Vector2 badelineBasePosition;
            BadelineBoss badeline;

            public override void OnBegin(Level level) {
                FenviZo.CutsceneDummify(level.Tracker.GetEntity<Player>());
                Add(new Coroutine(Routine(level)));
            }

            private IEnumerator Routine(Level level) {
                Player p = level.Tracker.GetEntity<Player>();
                // Walks the player to 112 pixels right of the room's left edge before the dialog
                // starts.
                yield return p.DummyWalkTo(level.Bounds.Left + 112);
                // The four coroutines run at the dialog's triggers in list order.
                yield return Textbox.Say("zalrotras_dsides_badeline_gives_up", BadelineBecomesGlitched, GenericGlitch, BadelineTeleports, BadelineBecomesMonster);
                EndCutscene(level);
            }

            private IEnumerator BadelineBecomesGlitched() {
                SceneAs<Level>().Add(glitcher = new GlitchEffect(GlitchEffect.Duration.Medium));
                glitcher.Invoke();
                SceneAs<Level>().ZoomFocusPoint = new Vector2(148f, 150f);
                // Zoom grows by 0.06 at each of the first two stages. BadelineTeleports then zooms
                // to 2.5, and BadelineBecomesMonster zooms back.
                SceneAs<Level>().Zoom += 0.06f;
                // The tile character changes at every stage, going 'm', 'E', 'A' and then 'w'.
                ParallelUniverseManager.SetRoomFGTiles(SceneAs<Level>(), 'm', false);
                ParallelUniverseManager.RandomiseForceFlag(SceneAs<Level>(), force_flags);
                yield return 1f;
            }

            private IEnumerator GenericGlitch() {
                SceneAs<Level>().Add(glitcher = new GlitchEffect(GlitchEffect.Duration.Short));
                glitcher.Invoke();
                SceneAs<Level>().Zoom += 0.06f;
                ParallelUniverseManager.SetRoomFGTiles(SceneAs<Level>(), 'E', false);
                ParallelUniverseManager.RandomiseForceFlag(SceneAs<Level>(), force_flags);
                yield return 0.2f;
            }

            private IEnumerator BadelineTeleports() {
                SceneAs<Level>().Add(glitcher = new GlitchEffect(GlitchEffect.Duration.Medium, true));
                glitcher.Invoke();
                Level level = SceneAs<Level>();
                Player player = level.Tracker.GetEntity<Player>();
                // The boss spawns 12 pixels right of and 6 pixels above the player, with no nodes.
                badeline = new BadelineBoss(player.Position + new Vector2(12f, -6f), new Vector2[0], 1, true, false, "", "", false);
                level.Add(badeline);
                badelineBasePosition = badeline.Position;
                // The boss takes the place of the dummy. The dummy field is never assigned, so this
                // removes nothing.
                level.Remove(dummy);
                ParallelUniverseManager.SetRoomFGTiles(SceneAs<Level>(), 'A', false);
                ParallelUniverseManager.RandomiseForceFlag(SceneAs<Level>(), force_flags);
                // Zooms to 2.5x on that point over half a second.
                yield return SceneAs<Level>().ZoomTo(new Vector2(119, 122), 2.5f, 0.5f);
                yield return null;
            }

            private IEnumerator BadelineBecomesMonster() {
                // Puts the boss back where it appeared.
                badeline.Position = badelineBasePosition;
                SceneAs<Level>().Add(glitcher = new GlitchEffect(GlitchEffect.Duration.Short, true));
                glitcher.Invoke();
                ParallelUniverseManager.SetRoomFGTiles(SceneAs<Level>(), 'w', false);
                ParallelUniverseManager.RandomiseForceFlag(SceneAs<Level>(), force_flags);
                yield return SceneAs<Level>().ZoomBack(0.2f);
                yield return null;
            }

            public override void OnEnd(Level level) {
                // CutsceneCleanup unlocks the player and sets CutsceneFlag for this room before
                // the glitch and teleport run.
                FenviZo.CutsceneCleanup(level, level.Tracker.GetEntity<Player>(), CutsceneFlag);
                level.Add(glitcher = new GlitchEffect(GlitchEffect.Duration.Long, true));
                glitcher.Invoke();
                ZalrotraHelper.ZalrotraHelper.Teleport(level, level.Tracker.GetEntity<Player>(), "c13r01",
                        Vector2.Zero, Player.IntroTypes.None, false, "");
            }

            /// <summary>
            /// The flag pool passed to RandomiseForceFlag at every stage. Each cutscene instance
            /// gets its own list.
            /// </summary>
            List<string> force_flags = new List<string> { "sg_sea", "sg_core", "sg_summit", "sg_temple", "sg_summit2" };

            public Cutscene() : base(true, false) { }
        }
    }
}
