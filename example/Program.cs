// The host's part: loads the mod through the loader stand-in, builds the map file's rooms, plays
// them frame by frame with the player's input, and prints what happened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace FenviZoExample {
    /// <summary>
    /// Builds one level from a JSON map document and then runs it one frame per Step call. Engine,
    /// SaveData.Instance and Input are static, so a second Host would reset the FrameCounter and
    /// save data that the first one still uses.
    /// </summary>
    public class Host {
        public Level Level;
        public Player Player;
        private JsonElement map;
        /// <summary>
        /// The strawberry id the player should carry, where -1 means none. It is set by an input
        /// entry and kept afterwards, so Step can attach a matching berry even if it appears on a
        /// later frame.
        /// </summary>
        private int carry = -1;

        public Host(string json) {
            map = JsonDocument.Parse(json).RootElement;
            // These statics are reset first because the module loading and the save section below
            // already report through Engine and write into SaveData.Instance.
            Engine.FrameCounter = 0;
            Engine.TimeRate = 1f;
            SaveData.Instance = new SaveData();
            string directory = AppContext.BaseDirectory;
            // Walks up from the program's folder until it finds the folder that holds
            // everest.yaml. If no folder up to the root has it, GetDirectoryName returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(directory, "everest.yaml"))) {
                directory = Path.GetDirectoryName(directory);
            }
            // The mod must be loaded before the save section, which looks modules up in
            // Everest.Modules, and before LoadLevel, which asks Everest to build custom entities.
            Everest.LoadMod(directory);
            AreaKey area = new AreaKey(Get("area", out JsonElement areaId) ? areaId.GetInt32() : 0);
            MapData mapData = new MapData();
            foreach (JsonElement room in map.GetProperty("rooms").EnumerateArray()) {
                // A room without x or y starts at 0, a room without a size is 320 by 184, and a
                // room without "tiles" gets an empty string.
                LevelData level = new LevelData {
                    Name = room.GetProperty("name").GetString(),
                    Bounds = new Rectangle(Int(room, "x"), Int(room, "y"), Int(room, "width", 320), Int(room, "height", 184)),
                    Solids = room.TryGetProperty("tiles", out JsonElement tiles) ? tiles.GetString() : ""
                };
                if (room.TryGetProperty("spawn", out JsonElement spawn)) {
                    // The spawn is written relative to the room and stored in absolute map space.
                    // For example, a room at x 320, y 0 with spawn [16, 160] stores (336, 160).
                    level.Spawns.Add(new Vector2(level.Bounds.Left + spawn[0].GetSingle(), level.Bounds.Top + spawn[1].GetSingle()));
                }
                foreach (JsonElement entity in room.TryGetProperty("entities", out JsonElement entities) ? entities.EnumerateArray() : default) {
                    // The position stays as written, relative to the room; Level.LoadLevel passes
                    // the room's top-left corner to each entity separately as its offset.
                    EntityData data = new EntityData {
                        Name = entity.GetProperty("name").GetString(), ID = Int(entity, "id"), Level = level,
                        Position = new Vector2(Int(entity, "x"), Int(entity, "y")), Width = Int(entity, "width"), Height = Int(entity, "height")
                    };
                    // Every property is copied into Values, including name, id, x and y. Numbers
                    // become double, so Attr on 3 gives "3". Booleans stay bool for Bool().
                    // Strings give their text, and arrays or objects give their raw JSON text.
                    foreach (JsonProperty attribute in entity.EnumerateObject()) {
                        data.Values[attribute.Name] = attribute.Value.ValueKind switch {
                            JsonValueKind.True or JsonValueKind.False => attribute.Value.GetBoolean(),
                            JsonValueKind.Number => attribute.Value.GetDouble(),
                            _ => attribute.Value.ToString()
                        };
                    }
                    level.Entities.Add(data);
                }
                mapData.Levels.Add(level);
            }
            // "name" sets the player name, and "strawberries" marks berries as collected in this
            // area. Any other key must match the class name of a loaded module: Last throws if
            // none matches, and the last module with that name wins.
            if (Get("save", out JsonElement save)) {
                foreach (JsonProperty part in save.EnumerateObject()) {
                    if (part.Name == "name") {
                        SaveData.Instance.Name = part.Value.GetString();
                    } else if (part.Name == "strawberries") {
                        foreach (JsonElement berry in part.Value.EnumerateArray()) {
                            // For example, "a-00:3" becomes EntityID("a-00", 3). An entry without
                            // a colon fails at id[1].
                            string[] id = berry.GetString().Split(':');
                            SaveData.Instance.Strawberries.Add((area, new EntityID(id[0], int.Parse(id[1]))));
                        }
                    } else {
                        EverestModuleSaveData data = Everest.Modules.Last(m => m.GetType().Name == part.Name)._SaveData;
                        foreach (JsonProperty field in part.Value.EnumerateObject()) {
                            var property = data.GetType().GetProperty(field.Name);
                            // Each JSON field must name a public property of that module's save
                            // data type; its value is deserialized to the property's own type.
                            property.SetValue(data, field.Value.Deserialize(property.PropertyType));
                        }
                    }
                }
            }
            // The start room is "start" if given, otherwise the first room listed. An empty rooms
            // array makes Levels[0] throw.
            Session session = new Session(area, mapData, Get("start", out JsonElement start) ? start.GetString() : mapData.Levels[0].Name);
            foreach (JsonElement flag in Get("flags", out JsonElement flags) ? flags.EnumerateArray() : default) {
                session.SetFlag(flag.GetString());
            }
            // Engine.Scene must be set before the level runs, because Textbox.Say adds its textbox
            // to Engine.Scene.
            Engine.Scene = Level = new Level(session);
            Rectangle bounds = session.LevelData.Bounds;
            // The player goes to the room's first spawn, or 8 px right of the room's left edge on
            // its bottom line if the room has no spawn. Adding the player before LoadLevel queues
            // it ahead of the room's entities for the first UpdateLists.
            Level.Add(Player = new Player(session.LevelData.Spawns.FirstOrDefault(new Vector2(bounds.Left + 8, bounds.Bottom))));
            Level.LoadLevel();
        }

        private bool Get(string key, out JsonElement value) {
            return map.TryGetProperty(key, out value);
        }

        private static int Int(JsonElement element, string key, int defaultValue = 0) {
            // Numbers are read as double and truncated, so 12.7 gives 12. This lets a value
            // written as 16 or 16.0 read the same.
            return element.TryGetProperty(key, out JsonElement value) ? (int) value.GetDouble() : defaultValue;
        }

        public void Step() {
            // The frame is read before Update, so input entries match the same number that reports
            // printed during this frame carry.
            int frame = Engine.FrameCounter;
            // The whole input list is scanned every frame. Several entries for one frame all
            // apply, and later ones overwrite carry and dash.
            foreach (JsonElement input in Get("input", out JsonElement inputs) ? inputs.EnumerateArray() : default) {
                if (input.GetProperty("frame").GetInt32() != frame) {
                    continue;
                }
                if (input.TryGetProperty("carry", out JsonElement berry)) {
                    carry = berry.GetInt32();
                }
                if (input.TryGetProperty("dash", out JsonElement dash)) {
                    Input.Dash = new Vector2(dash[0].GetSingle(), dash[1].GetSingle());
                }
                if (input.TryGetProperty("skip", out _)) {
                    Level.SkipCutscene();
                }
            }
            // Only the number part of the berry id is compared, so berries in any room with that
            // number match. The Leader == null test skips berries that already have a leader, so
            // the report is not repeated every frame.
            foreach (Strawberry strawberry in Level.Tracker.GetEntities<Strawberry>().Where(s => s.ID.ID == carry && s.Follower.Leader == null)) {
                strawberry.Follower.Leader = Player;
                Engine.Report($"player carries {strawberry.GetType().Name} {strawberry.ID}");
            }
            // Waiting counts the frames a textbox page has waited, so each page is confirmed
            // automatically after 30 frames. This runs before Update, so the textbox moves on
            // within this frame.
            foreach (Textbox textbox in Level.Tracker.GetEntities<Textbox>().Where(t => t.Waiting >= 30)) {
                textbox.Confirmed = true;
            }
            Level.Update();
            Input.Dash = null;
            Level.Render();
            // Draw calls are printed only for frames listed in "draw". This must come after
            // Render, because Render clears the list and fills it again.
            if (Get("draw", out JsonElement draws) && draws.EnumerateArray().Any(d => d.GetInt32() == frame)) {
                Draw.Calls.ForEach(call => Engine.Report("draw " + call));
            }
            // The counter is incremented last, so every report from this frame carries the same
            // number; Run stops when it reaches the frame limit.
            Engine.FrameCounter++;
        }

        public void Run() {
            // Without "frames" the run lasts 1200 frames, which is 20 seconds at 60 frames per
            // second.
            int frames = Get("frames", out JsonElement count) ? count.GetInt32() : 1200;
            while (Engine.FrameCounter < frames) {
                Step();
            }
        }

        public void PrintSummary() {
            Console.WriteLine("room: " + Level.Session.Level);
            Console.WriteLine($"player: ({Player.X}, {Player.Y}) state {Player.StateMachine.State} dashes {Player.Dashes} (inventory {Level.Session.Inventory.Dashes})");
            // Flags are sorted so the printed order does not depend on HashSet order.
            Console.WriteLine("flags: " + string.Join(" ", Level.Session.Flags.Order()));
            // Only modules that declare a save data type are listed, each property printed as
            // Module.Property=value.
            Console.WriteLine("save: " + string.Join(" ", Everest.Modules.Where(m => m.SaveDataType != null).SelectMany(m =>
                m._SaveData.GetType().GetProperties().Select(p => $"{m.GetType().Name}.{p.Name}={p.GetValue(m._SaveData)}"))));
            Console.WriteLine("collected: " + string.Join(" ", SaveData.Instance.Strawberries.Select(s => $"{s.Item1.ID}/{s.Item2}")));
            Console.WriteLine("entities: " + string.Join(" ", Level.Entities.GroupBy(e => e.GetType().Name).Select(g => $"{g.Key}x{g.Count()}")));
            Console.WriteLine("complete: " + Level.Completed);
        }

        public static void Main(string[] args) {
            // args[0] is the path of the JSON map document.
            Host host = new Host(File.ReadAllText(args[0]));
            host.Run();
            host.PrintSummary();
        }
    }
}
