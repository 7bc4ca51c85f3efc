/*
 * Whenever it is added to a level, queues an end-of-frame teleport of the player to room
 * "c11r01b02" with a respawn intro and plays a glitch sound. No flag limits it, so this happens
 * every time it is added.
 */
using Celeste.Mod;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenviZo {
    [CustomEvent("ZalrotrasDSides/BeyondTheHorizonEndPortal")]
    class BeyondTheHorizonEndPortal: Entity {

        public BeyondTheHorizonEndPortal() {
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level level = scene as Level;
            level.OnEndOfFrame += () => {
                level.TeleportTo(level.Tracker.GetEntity<Player>(), "c11r01b02", Player.IntroTypes.Respawn);
                Audio.Play("event:/new_content/game/10_farewell/glitch_medium");
            };
            
        }

        
    }
}
