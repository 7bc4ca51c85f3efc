/*
 * A trigger that, on every frame the player stays inside it, teleports the player to room "gbj".
 * The teleport is skipped when either finale flag in the mod's save data is set or the save file
 * is named "Tester".
 */
using Celeste.Mod.Entities;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.FenviZo {
    [CustomEntity("ZalrotrasDSides/AntiDebugTrigger")]
    public class AntiDebugTrigger : Trigger {
        public AntiDebugTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        }

        public override void OnStay(Player player) {
            base.OnStay(player);
            Level level = Scene as Level;

            bool flag = (FenviZo.SaveDataInstance.FinaleBronzeFlag || FenviZo.SaveDataInstance.FinaleGoldenFlag) || SaveData.Instance.Name == "Tester";

            if (!flag) {
                ZalrotraHelper.ZalrotraHelper.Teleport(level, player, "gbj", Vector2.Zero, Player.IntroTypes.None, false, "");
            }

        }
    }
}
