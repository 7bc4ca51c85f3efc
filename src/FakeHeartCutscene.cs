/*
 * A cutscene played once per room: it waits for the player to land, walks them to the heart during
 * dialog, then returns control with one dash. The event checks and sets the room flag itself
 * instead of going through AddCutscene, and the cutscene's OnEnd sets the same flag again.
 */
using Celeste.Mod;
using System;
using Monocle;
using Microsoft.Xna.Framework;
using System.Collections;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenviZo {

    [CustomEvent("ZalrotrasDSides/FakeHeartEvent")]
    class FakeHeartEvent : Entity {

        public FakeHeartEvent() {
        }

        public override void Added(Scene scene) {
            base.Added(scene);

            Level level = scene as Level;

            // The flag is set as soon as the cutscene is added, so entering the room again does
            // not queue it a second time.
            if (!FenviZo.CheckLevelFlag(level, FakeHeartCutscene.CutsceneFlag)) {
                level.Add(new FakeHeartCutscene());
                FenviZo.SetLevelFlag(level, FakeHeartCutscene.CutsceneFlag);
            }
        }

    }

    public class FakeHeartCutscene : CutsceneEntity {

        public Player player;

        public const String CutsceneFlag = "FakeHeartCutsceneFlag";

        public FakeHeartCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {

        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            // Only the state changes, so the player keeps its speed until it lands.
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            while (!player.OnGround()) { yield return null; }

            yield return Textbox.Say("zalrotras_dsides_finale_remembered_heart", WalkToHeart);

            EndCutscene(level);
        }


        private IEnumerator WalkToHeart() {
            ZalrotraHelper.HeartOfTheStorm heart = Scene.Tracker.GetEntity<ZalrotraHelper.HeartOfTheStorm>();
            // If no heart is in the scene, the player does not walk but still turns right and
            // waits.
            if (heart != null) yield return player.DummyWalkTo(heart.CenterX);
            player.Facing = Facings.Right;
            yield return 1.2f;
        }

        public override void OnEnd(Level level) {
            // The player leaves the cutscene with exactly one dash.
            level.Session.Inventory.Dashes = 1;
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.Camera.Position = player.CameraTarget;

            FenviZo.SetLevelFlag(level, CutsceneFlag);
        }

    }

    


}
