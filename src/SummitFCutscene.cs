/*
 * Starts a summit dialog once per session. SummitFEvent adds SummitFCutscene only while its flag
 * is unset and sets the flag straight away. During the dialog, trigger routines walk the player to
 * the room's centre and spawn a boost refill 120 pixels above the bottom edge. OnEnd spawns the
 * refill itself if the dialog was skipped before that trigger, then returns control.
 */
using System.Collections;
using Celeste.Mod.ZalrotraHelper;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenviZo {

    [CustomEvent("ZalrotrasDSides/SummitFCutscene")]
    public class SummitFEvent : Entity {

        public SummitFEvent() {}


        public override void Added(Scene scene) {
            base.Added(scene);
            Level level = scene as Level;
            // The flag is set as soon as the cutscene is added, so re-entering the room does not
            // replay it, even after a skip.
            if (!FenviZo.CheckLevelFlag(level, SummitFCutscene.CutsceneFlag)) {
                scene.Add(new SummitFCutscene());
                FenviZo.SetLevelFlag(level, SummitFCutscene.CutsceneFlag, true);
            }
        }
    }

    public class SummitFCutscene : CutsceneEntity {

        public Player player;
        public const string CutsceneFlag = "SummitFChainCutsceneFlag";

        BoostRefill boostRefill;

        public SummitFCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {
            // The very low depth draws the cutscene in front of other entities.
            Depth = -1000000;
        }

        public override void OnBegin(Level level) {
            this.player = level.Tracker.GetEntity<Player>();
            this.player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level)));
        }

        IEnumerator Cutscene(Level level) {
            this.player.StateMachine.Locked = true;
            this.player.ForceCameraUpdate = true;

            yield return 0.2f;
            // The two routines are dialog triggers, run when the dialog reaches their markers.
            yield return Textbox.Say("zalrotras_dsides_summit_start_f_event", WalkToCenter, SpawnBoostRefillRoutine);
            
            EndCutscene(level);
        }

        public IEnumerator WalkToCenter() {
            Level level = SceneAs<Level>();
            yield return player.DummyWalkTo(level.Bounds.Center.X);
            yield return 0.1f;
        }

        public IEnumerator SpawnBoostRefillRoutine() {
            SpawnBoostRefill();
            yield return 0.1f;
        }

        public void SpawnBoostRefill() {
            Level level = SceneAs<Level>();
            Vector2 refillPos = new Vector2(level.Bounds.Center.X, level.Bounds.Bottom - 120);
            boostRefill = new BoostRefill(BoostRefill.BoostType.Boost, refillPos);
            // The Global tag keeps the refill alive across room changes.
            boostRefill.Tag = Tags.Global;
            if (boostRefill != null && level != null) {
                level.Add(boostRefill);
                Audio.Play("event:/game/general/diamond_return", boostRefill.Position);
            }
        }

        public override void OnEnd(Level level)
        {
            this.player.StateMachine.Locked = false;
            this.player.ForceCameraUpdate = false;
            
            this.player.Active = true;
            this.player.Visible = true;
            this.player.StateMachine.State = Player.StNormal;
            // Covers a skip that ended the dialog before its spawn trigger ran.
            if (boostRefill == null) {
                SpawnBoostRefill();
            }
  
            level.Camera.Position = this.player.CameraTarget;
            FenviZo.SetLevelFlag(level, CutsceneFlag, true);
        }
    }
}
