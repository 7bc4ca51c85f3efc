/*
 * A cutscene in which a boss appears beside the player and knocks them back, then every dash block
 * in the scene breaks under slowed time while the screen fades to white, and the player is sent to
 * room "c07r03". The event entity hands the cutscene to AddCutscene with a null flag, so the
 * cutscene is added each time the event is added. OnEnd sets the room flag itself. The dialog
 * decides when BadelineAppears and BaddyDestroysBlock run. OnEnd restores the player,
 * invincibility and time rate whether the scene finished or was skipped.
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
    [CustomEvent("ZalrotrasDSides/BadelineBlocksChainEvent")]
    class BadelineBlocksChainEvent : Entity {
        /// <summary>
        /// OnEnd sets this for the current room through SetLevelFlag.
        /// </summary>
        public const string CutsceneFlag = "BadelineBlocksChainCutsceneFlag";

        public BadelineBlocksChainEvent() {
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            FenviZo.AddCutscene(scene as Level, new BadelineBlocksChainCutscene(), null);
        }
    }

    public class BadelineBlocksChainCutscene : CutsceneEntity {
        public Player player;
        ZalrotraHelper.BadelineBoss badeline;
        float fade;
        /// <summary>
        /// Holds the player's invincibility assist setting from before the cutscene. It is written
        /// back after the knockback and again in OnEnd.
        /// </summary>
        bool invBefore;
        public BadelineBlocksChainCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base (fadeInOnSkip, endingChapterAfter) {
            // has to be A LOT lower because platform is higher
            this.Depth = -1000000; 
        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            FenviZo.CutsceneDummify(player);
            invBefore = SaveData.Instance.Assists.Invincible;
            // CutsceneDummify turns auto-animation and gravity on. They are switched off here so
            // the player hangs still until BadelineAppears turns them back on.
            player.DummyAutoAnimate = false;
            player.DummyGravity = false;
            // Sets the player's non-public varJumpTimer to zero through reflection. The value is
            // boxed as a float, so it must match the field's type.
            FenviZo.getField(player, "varJumpTimer").SetValue(player, 0f);
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level ) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;

            // Starts at normal speed. BaddyDestroysBlock later drops the rate to 0.2.
            Engine.TimeRate = 1f;

            yield return 1f;

            // Each coroutine runs when the dialog reaches its trigger. The position of a coroutine
            // in this list is its trigger index.
            yield return Textbox.Say("zalrotras_dsides_badeline_blocks_chain_event", BadelineAppears, BaddyDestroysBlock);

            EndCutscene(level);
        }

        public IEnumerator BadelineAppears() {
            Level l = SceneAs<Level>();
            // Zooms to 3x on that screen point over 2 seconds.
            yield return l.ZoomTo(new Vector2(146f, 85f), 3, 2f);
            yield return 1.5f;
            // The boss is spawned 8 pixels right of the player and given an empty node list.
            badeline = new BadelineBoss(player.Position + Vector2.UnitX * 8, new Vector2[0], 0, true, false, "", "", false);
            Scene.Add(badeline);
            l.ResetZoom();
            // Invincibility is forced while the boss knocks the player back. The previous value,
            // kept in OnBegin, is restored once the player lands, or in OnEnd when skipped.
            SaveData.Instance.Assists.Invincible = true;
            player.DummyAutoAnimate = true;
            player.DummyGravity = true;
            // The player is unlocked only long enough for the push launch to act. One second later
            // it is locked again in the dummy state.
            player.StateMachine.Locked = false;
            player.FinalBossPushLaunch(-1);
            Audio.Play("event:/char/badeline/boss_hug", badeline.Position);
            yield return 1f;
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            // Waits until the player lands, forcing them to face right on each frame in the air.
            while(!player.OnGround()) {
                player.Facing = Facings.Right;
                yield return null;
            }
            SaveData.Instance.Assists.Invincible = invBefore;
        }

        public IEnumerator BaddyDestroysBlock() {
            List<DashBlock> blocks = FenviZo.entitiesOfType<DashBlock>(SceneAs<Level>());
            // Each block breaks in the direction from this cutscene entity's position to the
            // block.
            blocks.ForEach(x => x.Break(Position, x.Position - Position, true, false));
            // Coroutine waits count scaled time, so the 3-second wait below lasts about 15 real
            // seconds at a 0.2 rate.
            Engine.TimeRate = 0.2f;
            // The fade runs alongside this routine and removes itself when it finishes.
            Add(new Coroutine(DoFadeToWhite(), true));
            yield return 3f;
            Engine.TimeRate = 1f;
        }

        public IEnumerator DoFadeToWhite() {
            Add(new Coroutine(Level.ZoomBack(8), true));
            while (fade < 1f) {
                // Rises by 2 per second of scaled time. At a 0.2 rate, going from 0 to 1 takes
                // about 2.5 real seconds.
                fade = Calc.Approach(fade, 1f, Engine.DeltaTime * 2f);
                yield return null;
            }
        }

        public override void Render() {
            if(fade > 0f) {
                // Draws 322 by 182 starting one pixel up and left of the camera, which covers the
                // 320 by 180 view with a margin.
                Draw.Rect(Level.Camera.X - 1, Level.Camera.Y - 1, 322f, 182f, Color.White * fade);
            }
        }

        public override void OnEnd(Level level) {
            // The player leaves the cutscene with exactly one dash.
            level.Session.Inventory.Dashes = 1;
            SaveData.Instance.Assists.Invincible = invBefore;
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            // Snaps the player to whole pixels.
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.Camera.Position = player.CameraTarget;
            Engine.TimeRate = 1f;

            FenviZo.SetLevelFlag(level, BadelineBlocksChainEvent.CutsceneFlag);
            // The teleport is queued to run at the end of the frame, after the cleanup above, and
            // uses a fall intro.
            level.OnEndOfFrame += () => SceneAs<Level>().TeleportTo(player, "c07r03", Player.IntroTypes.Fall, Vector2.Zero);


        }
    }
}
