// Plain stand-in for the mod loader (Everest): reads a mod's everest.yaml, loads its DLL and its
// dependencies' modules, creates each module's save data and session, loads the mod's dialogue and
// art, and makes entities and events by their attribute names. Not a rebuild.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) {
            IDs = ids;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEventAttribute : Attribute {
        public string[] IDs;

        public CustomEventAttribute(params string[] ids) {
            IDs = ids;
        }
    }
}

namespace Celeste.Mod {
    public class EverestModuleSaveData { }

    public class EverestModuleSession { }

    public abstract class EverestModule {
        public EverestModuleSaveData _SaveData;
        public EverestModuleSession _Session;

        public virtual Type SaveDataType => null;
        public virtual Type SessionType => null;

        public abstract void Load();

        public abstract void Unload();
    }

    public static class Everest {
        public static List<EverestModule> Modules = new List<EverestModule>();
        private static Dictionary<string, Type> entities = new Dictionary<string, Type>();
        private static Dictionary<string, Type> events = new Dictionary<string, Type>();

        public static EverestModule LoadMod(string directory) {
            string yaml = File.ReadAllText(Path.Combine(directory, "everest.yaml"));
            string dll = Regex.Match(yaml, @"DLL:\s*(\S+)").Groups[1].Value;
            string dllDirectory = Path.GetDirectoryName(Path.Combine(directory, dll));
            Assembly assembly = Find(Path.GetFileNameWithoutExtension(dll), dllDirectory);
            foreach (Match dependency in Regex.Matches(yaml.Substring(yaml.IndexOf("Dependencies:") + 1), @"Name:\s*(\S+)")) {
                if (assembly.GetReferencedAssemblies().Any(a => a.Name == dependency.Groups[1].Value)) {
                    Register(Find(dependency.Groups[1].Value, dllDirectory));
                }
            }
            // Only the English dialogue file is loaded here, whereas Everest loads every language.
            Dialog.Load(Path.Combine(directory, "Dialog", "English.txt"));
            GFX.Game = new Atlas(Path.Combine(directory, "Graphics", "Atlases", "Gameplay"));
            return Register(assembly);
        }

        private static Assembly Find(string name, string directory) {
            try {
                return Assembly.Load(name);
            } catch (FileNotFoundException) {
                return Assembly.LoadFrom(Path.Combine(directory, name + ".dll"));
            }
        }

        private static EverestModule Register(Assembly assembly) {
            EverestModule module = null;
            foreach (Type type in assembly.GetTypes()) {
                foreach (string id in type.GetCustomAttribute<CustomEntityAttribute>()?.IDs ?? []) {
                    entities[id] = type;
                }
                foreach (string id in type.GetCustomAttribute<CustomEventAttribute>()?.IDs ?? []) {
                    events[id] = type;
                }
                if (type.IsSubclassOf(typeof(EverestModule)) && !type.IsAbstract) {
                    module = (EverestModule) Activator.CreateInstance(type);
                    module.Load();
                    module._SaveData = (EverestModuleSaveData) Activator.CreateInstance(module.SaveDataType ?? typeof(EverestModuleSaveData));
                    module._Session = (EverestModuleSession) Activator.CreateInstance(module.SessionType ?? typeof(EverestModuleSession));
                    Modules.Add(module);
                    Engine.Report($"loaded module {type.Name}");
                }
            }
            return module;
        }

        public static Entity CreateEntity(EntityData data, Vector2 offset) {
            // Only a constructor taking (EntityData, Vector2) is tried, and unknown names give
            // null. Everest also accepts other constructor forms and a generator method named
            // after "=" in the ID.
            return entities.TryGetValue(data.Name, out Type type) ? (Entity) Activator.CreateInstance(type, data, offset) : null;
        }

        public static Entity CreateEvent(string name) {
            return events.TryGetValue(name, out Type type) ? (Entity) Activator.CreateInstance(type, true) : null;
        }
    }
}
