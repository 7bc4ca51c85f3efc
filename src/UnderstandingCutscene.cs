/*
 * Runs a dialog once the player has landed. On ending, it sets the session's dash count to one,
 * returns the player to normal control at a pixel-aligned position with the camera recentred, and
 * sets the cutscene flag.
 */
using System.Collections;
using Celeste.Mod.ZalrotraHelper;
using Monocle;

namespace Celeste.Mod.FenviZo {
    public class UnderstandingCutscene : CutsceneEntity {

        public Player player;
        public const string CutsceneFlag = "UnderstandingCutsceneFlag";

        public UnderstandingCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) { }
        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level)));
        }

        IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            // The dialog waits until the player stands on the ground.
            while (!player.OnGround()) {
                yield return null;
            }
            yield return Textbox.Say("zalrotras_dsides_badeline_gives_up");
            EndCutscene(level);
        }

        public override void OnEnd(Level level)
        {
            // Leaves the session with exactly one dash, whatever count it had before.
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
