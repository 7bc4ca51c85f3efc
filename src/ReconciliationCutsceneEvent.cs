/*
 * When added to a level, hands a new reconciliation cutscene and its flag to FenviZo.AddCutscene.
 */
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenviZo {

    [CustomEvent("ZalrotrasDSides/ReconciliationEvent")]
    class ReconciliationCutsceneEvent : Entity {

        public ReconciliationCutsceneEvent() {}

        public override void Added(Scene scene) {
            base.Added(scene);
            FenviZo.AddCutscene(scene as Level, new ReconciliationCutscene(true, false), ReconciliationCutscene.CutsceneFlag);
        }
    }

}
