/*
 * Adds an UnderstandingCutscene when placed in a level unless its flag is already set, and sets
 * the flag at once so the scene plays only once.
 */
using Celeste.Mod.ZalrotraHelper;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.FenviZo {

    [CustomEvent("ZalrotrasDSides/UnderstandingEvent")]
    class UnderstandingEvent : Entity {

        public UnderstandingEvent() { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level level = scene as Level;
            if (!FenviZo.CheckLevelFlag(level, UnderstandingCutscene.CutsceneFlag)) {
                scene.Add(new UnderstandingCutscene());
                FenviZo.SetLevelFlag(level, UnderstandingCutscene.CutsceneFlag);
            }
        }
    }
}
