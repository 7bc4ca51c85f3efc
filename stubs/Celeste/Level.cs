// Plain stand-in for the game's level, map and save data: rooms, entity loading by name, teleports,
// cutscene skipping, zoom, flags, berries. Not a rebuild: nothing is shown or heard, each happening
// is printed as a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public record struct AreaKey(int ID);

    public record struct EntityID(string Level, int ID) {
        public override string ToString() => Level + ":" + ID;
    }

    public class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public int Width, Height;
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public string Attr(string key, string defaultValue = "") {
            return Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;
        }

        public bool Bool(string key, bool defaultValue = false) {
            return Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value) : defaultValue;
        }
    }

    public class LevelData {
        public string Name;
        public Rectangle Bounds;
        public List<Vector2> Spawns = new List<Vector2>();
        public string Solids = "";
        public List<EntityData> Entities = new List<EntityData>();
    }

    public class MapData {
        public List<LevelData> Levels = new List<LevelData>();

        public LevelData Get(string name) {
            return Levels.FirstOrDefault(l => l.Name == name);
        }
    }

    public class PlayerInventory {
        public int Dashes = 1;
    }

    public class Session {
        public AreaKey Area;
        public MapData MapData;
        public string Level;
        public HashSet<string> Flags = new HashSet<string>();
        public PlayerInventory Inventory = new PlayerInventory();

        public Session(AreaKey area, MapData mapData, string level) {
            Area = area;
            MapData = mapData;
            Level = level;
        }

        public LevelData LevelData => MapData.Get(Level);

        public bool GetFlag(string flag) {
            return Flags.Contains(flag);
        }

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo) {
                Flags.Add(flag);
            } else {
                Flags.Remove(flag);
            }
        }
    }

    public struct Assists {
        public bool Invincible;
    }

    public class SaveData {
        public static SaveData Instance;
        public string Name = "Madeline";
        public Assists Assists;
        public HashSet<(AreaKey, EntityID)> Strawberries = new HashSet<(AreaKey, EntityID)>();

        public bool CheckStrawberry(AreaKey area, EntityID strawberry) {
            return Strawberries.Contains((area, strawberry));
        }
    }

    public class Camera {
        public Vector2 Position;

        public float X => Position.X;
        public float Y => Position.Y;
    }

    public class ParticleSystem {
        public int Emitted;

        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) {
            // Emit only counts particles here; none are simulated or drawn.
            Emitted += amount;
        }
    }

    public static class Tags {
        public static BitTag HUD = new BitTag(1);
        public static BitTag Global = new BitTag(2);
    }

    public class Level : Scene {
        public Session Session;
        public Camera Camera = new Camera();
        public ParticleSystem ParticlesFG = new ParticleSystem();
        public bool PauseLock;
        public bool Completed;
        public float Zoom = 1f;
        public Vector2 ZoomFocusPoint;

        public Level(Session session) {
            Session = session;
        }

        public Rectangle Bounds => Session.LevelData.Bounds;

        public void LoadLevel() {
            LevelData room = Session.LevelData;
            Vector2 offset = new Vector2(room.Bounds.Left, room.Bounds.Top);
            foreach (EntityData data in room.Entities) {
                // Only these three names are built in here; the game's own loader knows many more
                // entity names.
                Entity entity = data.Name switch {
                    "eventTrigger" => new EventTrigger(data, offset),
                    "strawberry" or "goldenBerry" => new Strawberry(data, offset, new EntityID(room.Name, data.ID)),
                    "dashBlock" => new DashBlock(data, offset),
                    _ => Everest.CreateEntity(data, offset)
                };
                if (entity == null) {
                    Engine.Report("unknown entity " + data.Name);
                }
                Add(entity);
            }
        }

        public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn = null) {
            Engine.Report($"teleport to {nextLevel} ({introType})");
            foreach (Entity entity in Entities.Where(e => e is not Player && (e.Tag & Tags.Global) == 0)) {
                Remove(entity);
            }
            Session.Level = nextLevel;
            LevelData room = Session.LevelData;
            Vector2 topLeft = new Vector2(room.Bounds.Left, room.Bounds.Top);
            Vector2 spawn = room.Spawns.Count == 0 ? new Vector2(room.Bounds.Center.X, room.Bounds.Bottom) : nearestSpawn == null ? room.Spawns[0]
                : room.Spawns.OrderBy(s => Vector2.Distance(s, topLeft + nearestSpawn.Value)).First();
            player.Arrive(spawn);
            LoadLevel();
        }

        public void SkipCutscene() {
            if (!PauseLock) {
                Entity wipe = new Entity();
                wipe.Add(new Coroutine(Skip(wipe)));
                Add(wipe);
            }
        }

        /// <summary>
        /// Skipping here ends every running cutscene at once, within one coroutine step, with no
        /// fade or wipe as in the game.
        /// </summary>
        private IEnumerator Skip(Entity wipe) {
            foreach (Textbox textbox in Tracker.GetEntities<Textbox>()) {
                textbox.Close();
            }
            foreach (CutsceneEntity cutscene in Tracker.GetEntities<CutsceneEntity>().Where(c => c.Running)) {
                Engine.Report("skip " + cutscene.GetType().Name);
                cutscene.WasSkipped = true;
                cutscene.EndCutscene(this);
            }
            wipe.RemoveSelf();
            yield break;
        }

        public void ZoomSnap(Vector2 screenSpaceFocusPoint, float zoom) {
            ZoomFocusPoint = screenSpaceFocusPoint;
            Zoom = zoom;
            Engine.Report($"zoom {zoom}");
        }

        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            ZoomFocusPoint = screenSpaceFocusPoint;
            Engine.Report($"zoom to {zoom} over {duration}s");
            float from = Zoom;
            for (float time = 0f; time < duration; time += Engine.DeltaTime) {
                // The zoom moves linearly here, while the game eases it.
                Zoom = MathHelper.Lerp(from, zoom, time / duration);
                yield return null;
            }
            Zoom = zoom;
        }

        public IEnumerator ZoomBack(float duration) {
            return ZoomTo(ZoomFocusPoint, 1f, duration);
        }

        public void ResetZoom() {
            Zoom = 1f;
        }

        public void RegisterAreaComplete() {
            Completed = true;
        }

        public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false) {
            // This stub only reports: Completed is not set, and no wipe or chapter end follows as
            // in the game.
            Engine.Report("area complete");
        }
    }
}
