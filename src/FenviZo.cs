/*
 * Defines the mod's module together with its session and save-data types. The constructor stores
 * the module in a static field, so SaveDataInstance and Session can cast the module's current save
 * data and session to their concrete types.
 */
using System;
using Celeste;
using Celeste.Mod;
using Monocle;

namespace Celeste.Mod.FenviZo {
    /// <summary>
    /// Per-session mod state. Nothing in the mod reads or writes this field.
    /// </summary>
    internal class FenviZoSession : EverestModuleSession {
        public int element = 0;
    }

    internal partial class FenviZo : EverestModule {
        public static FenviZo instance;
        
        public override Type SaveDataType => typeof(ModSaveData);
        /// <summary>
        /// Casts on each read. It only works after the constructor has set instance.
        /// </summary>
        public static ModSaveData SaveDataInstance => (ModSaveData) instance._SaveData;

        public override Type SessionType => typeof(FenviZoSession);
        public static FenviZoSession Session => (FenviZoSession) instance._Session;

        public FenviZo() {
            instance = this;
        }

        public static void Log(String str) {
            // Writes the text to the in-game debug console log.
            Engine.Commands.Log(str);
        }

        public override void Unload() {
        }

        public override void Load() {
        }
    }
}
