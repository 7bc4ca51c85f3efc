/*
 * Two finale flags kept in the save file. AntiDebugTrigger lets the player through when either one
 * is set.
 */
namespace Celeste.Mod.FenviZo {
    public class ModSaveData : EverestModuleSaveData {
        public bool FinaleBronzeFlag { get; set; } = false;
        public bool FinaleGoldenFlag { get; set; } = false;
        
    }
}
