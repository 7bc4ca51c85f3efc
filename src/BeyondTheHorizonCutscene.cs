/*
 * A cutscene played once per room: it waits for the player to land, then runs dialog in which a
 * dummy Badeline appears to the player's right facing left and later vanishes with a rumble. OnEnd
 * hands control back, removes the dummy if it is still there, and sets the room flag. The event
 * queues the cutscene through AddCutscene with the same flag that OnEnd sets.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;
using System.Collections.Generic;

namespace Celeste.Mod.FenviZo {
    [CustomEvent("ZalrotrasDSides/BeyondTheHorizonCutscene")]
    class BeyondTheHorizonCutsceneEvent : Entity {
        public const string flag = "BeyondTheHorizonCutscene";

        public BeyondTheHorizonCutsceneEvent() {
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            FenviZo.AddCutscene(scene as Level, new BeyondTheHorizonCutscene(), flag);
        }

    }

    class BeyondTheHorizonCutscene : CutsceneEntity {
        public Player player;
        /// <summary>
        /// Null before the dummy appears and after it vanishes. OnEnd removes the dummy only when a
        /// skip leaves it in the scene.
        /// </summary>
        public BadelineDummy badeline;

        public BeyondTheHorizonCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base (fadeInOnSkip, endingChapterAfter) {
        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            // Only the state is changed here, unlike CutsceneDummify, so the player keeps whatever
            // speed it had.
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            // The dialog waits until the player is on the ground.
            while (!player.OnGround()) { yield return null; }

            

            yield return Textbox.Say("zalrotras_dsides_finale_bth_badeline_cutscene", BadelineAppears, BadelineVanishes);

            EndCutscene(level);
        }

        private IEnumerator BadelineAppears() {
            player.Facing = Facings.Right;
            yield return 0.5f;
            // Placed 12 pixels right of and 14 pixels above the player.
            badeline = new BadelineDummy(player.Position + new Vector2(12f, -14f));
            Scene.Add(badeline);
            // A negative X scale mirrors the sprite so it faces left, toward the player.
            badeline.Sprite.Scale.X = -1;
            yield return 1.2f;
        }

        private IEnumerator BadelineVanishes() {
            yield return 0.2f;
            badeline.Vanish();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            // Cleared so that OnEnd does not try to remove the dummy again.
            badeline = null;
            yield return 0.5f;
        }

        public override void OnEnd(Level level) {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            if (badeline != null) { badeline.RemoveSelf(); }
            level.Camera.Position = player.CameraTarget;

            FenviZo.SetLevelFlag(level, BeyondTheHorizonCutsceneEvent.flag);
        }

    }
}
