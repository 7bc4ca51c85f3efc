// Small working replacement of the helper mod that the map and the mod call (its module, session,
// teleport, music time, collectibles, berries, heart, boss, refill, glitch and parallel-universe
// tiles): only the members that the mod calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper {
    /// <summary>
    /// Collectibles record their identifiers per group in the module session, so Collect returns
    /// true only on the first find of an identifier in that group. Teleport sends the player to
    /// another room. It can then place the player relative to the room's top-left corner and
    /// restore the speed the player had. ParallelUniverseManager rewrites the current room's
    /// foreground tile string and forces exactly one flag of a list on.
    /// </summary>
    public class ZalrotraHelperSession : EverestModuleSession {
        public Dictionary<string, List<string>> collectibles = new Dictionary<string, List<string>>();
    }

    public class ZalrotraHelper : EverestModule {
        public static ZalrotraHelper Instance;

        public ZalrotraHelper() {
            Instance = this;
        }

        public override Type SessionType => typeof(ZalrotraHelperSession);
        public static ZalrotraHelperSession Session => (ZalrotraHelperSession) Instance._Session;

        public override void Load() { }

        public override void Unload() { }

        public static void Teleport(Level level, Player player, string room, Vector2? position, Player.IntroTypes intro, bool keepSpeed = false, string sound = "") {
            Vector2 speed = player.Speed;
            level.TeleportTo(player, room, intro);
            if (position is Vector2 point && point != Vector2.Zero) {
                player.Position = new Vector2(level.Bounds.Left, level.Bounds.Top) + point;
                level.Camera.Position = player.CameraTarget;
            }
            if (keepSpeed) {
                player.Speed = speed;
            }
            if (sound != "") {
                Audio.Play(sound);
            }
        }

        public static int GetMusicTime(EventInstance music) {
            music.getTimelinePosition(out int position);
            return position;
        }

        public static List<string> RoomNames(Level level) {
            return level.Session.MapData.Levels.Select(l => l.Name).ToList();
        }
    }

    public abstract class Collectible : Entity {
        public string group_name, identifier, texture, sound, entityName;
        public bool bobspin;
        public SineWave sine = new SineWave(0.6f);
        public Image sprite;

        public Collectible(Vector2 position, string groupName, string identifier, string texture, string sound, bool bobspin, string entityName) : base(position) {
            group_name = groupName;
            this.identifier = identifier;
            this.texture = texture;
            this.sound = sound;
            this.bobspin = bobspin;
            this.entityName = entityName;
            Collider = new Hitbox(16, 16, -8, -8);
            Add(sine);
            Add(sprite = new Image(GFX.Game[texture]));
            Add(new PlayerCollider(OnPlayer));
        }

        public abstract void OnPlayer(Player player);

        public void UpdateBobspin() {
            sprite.Y = sine.Value * 2f;
        }

        public bool Collect() {
            Dictionary<string, List<string>> collectibles = ZalrotraHelper.Session.collectibles;
            if (!collectibles.TryGetValue(group_name, out List<string> collected)) {
                collectibles[group_name] = collected = new List<string>();
            }
            if (collected.Contains(identifier)) {
                return false;
            }
            collected.Add(identifier);
            return true;
        }

        public void PlaySFX() {
            Audio.Play(sound, Position);
        }
    }

    [CustomEntity("ZalrotraHelper/ShieldedGoldenBerry")]
    public class ShieldedGoldenBerry : Strawberry {
        private bool bronze;

        public ShieldedGoldenBerry(EntityData data, Vector2 offset) : base(data, offset, new EntityID(data.Level.Name, data.ID)) {
            Golden = true;
            bronze = data.Bool("bronze");
        }

        public bool IsBronze() {
            return bronze;
        }
    }

    [CustomEntity("ZalrotraHelper/HeartOfTheStorm")]
    public class HeartOfTheStorm : Entity {
        public HeartOfTheStorm(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(16, 16, -8, -8);
        }
    }

    public class BadelineBoss : Entity {
        public BadelineBoss(Vector2 position, Vector2[] nodes, int patternIndex, bool dialog, bool startHit, string music, string flag, bool lockCamera) : base(position) { }
    }

    public class BoostRefill : Entity {
        public enum BoostType { Boost }

        public BoostRefill(BoostType type, Vector2 position) : base(position) { }
    }

    public class GlitchEffect : Entity {
        public enum Duration { Short, Medium, Long }

        private Duration duration;
        private bool rumble;

        public GlitchEffect(Duration duration, bool rumble = false) {
            this.duration = duration;
            this.rumble = rumble;
        }

        public void Invoke() {
            Audio.Play("event:/new_content/game/10_farewell/glitch_" + duration.ToString().ToLower());
            if (rumble) {
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
            }
            Add(new Coroutine(Run()));
        }

        private IEnumerator Run() {
            yield return duration switch { Duration.Short => 0.2f, Duration.Medium => 0.5f, _ => 1.2f };
            RemoveSelf();
        }
    }

    public static class ParallelUniverseManager {
        public static void SetRoomFGTiles(Level level, char tile, bool includeAir) {
            LevelData room = level.Session.LevelData;
            room.Solids = new string(room.Solids.Select(c => c == '\n' || (c == '0' && !includeAir) ? c : tile).ToArray());
            Engine.Report($"foreground tiles of {room.Name} become {tile}");
        }

        public static void RandomiseForceFlag(Level level, List<string> flags) {
            string chosen = flags[Calc.Random.Next(flags.Count)];
            foreach (string flag in flags) {
                level.Session.SetFlag(flag, flag == chosen);
            }
        }
    }
}
