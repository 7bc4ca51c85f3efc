/*
 * Plays a short dialog scene. A Badeline dummy stands near the room's lower left, and the player
 * walks over and talks. On ending, the dummy vanishes with a rumble, a Badeline boost is placed
 * where it stood, and the cutscene flag is set.
 */
using System.Collections;
using Celeste.Mod.ZalrotraHelper;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenviZo {
    public class ReconciliationCutscene : CutsceneEntity {

        public const string CutsceneFlag = "ReconciliationCutsceneFlag";

        BadelineDummy dummy;

        Vector2 badelineBasePosition;

        /// <summary>
        /// OnEnd creates a boost only while this is null, so an assigned boost is kept and no
        /// second one is added.
        /// </summary>
        public BadelineBoost booster = null;

        public ReconciliationCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) { }

        public override void OnBegin(Level level) {
            FenviZo.CutsceneDummify(level.Tracker.GetEntity<Player>());
            // Offsets from the room's left and bottom edges; both the dummy and the later boost
            // use this point.
            badelineBasePosition = new Vector2(level.Bounds.Left + 280, level.Bounds.Bottom - 100);
            level.Add(dummy = new BadelineDummy(badelineBasePosition));
            Add(new Coroutine(Routine(level)));
        }

        IEnumerator Routine(Level level) {
            Player player = level.Tracker.GetEntity<Player>();
            // Stops 232 pixels from the left edge, 48 short of the dummy at 280.
            yield return player.DummyWalkTo(level.Bounds.Left + 112 + 120);
            yield return Textbox.Say("zalrotras_dsides_finale_reconciliation");
            EndCutscene(level);
        }

        public override void OnEnd(Level level) {
            Player player = level.Tracker.GetEntity<Player>();
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            
            // OnBegin placed the dummy where the boost appears.
            dummy.Vanish();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            level.Remove(dummy);
            if (booster == null) level.Add(booster = FinaleRememberedCutscene.CreateBadelineBoost(badelineBasePosition));
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.Camera.Position = player.CameraTarget;
            FenviZo.SetLevelFlag(level, CutsceneFlag, true);
        }
    }
}
