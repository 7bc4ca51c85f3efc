// Plain stand-in for the Monocle engine that the game is built on: frames, entities, components,
// coroutines, the tracker and a renderer that only records what it would draw. Not a rebuild.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static class Engine {
        public static Scene Scene;
        public static float TimeRate = 1f;
        /// <summary>
        /// This is a fixed sixtieth of a second scaled by TimeRate; Monocle derives it from the
        /// game clock's elapsed time.
        /// </summary>
        public static float DeltaTime => TimeRate / 60f;
        public static int FrameCounter;
        public static Commands Commands = new Commands();
        public static Action<string> Output = Console.WriteLine;

        public static void Report(string line) {
            Output($"[{FrameCounter}] {line}");
        }
    }

    public class Commands {
        public void Log(object text) {
            Engine.Report("log: " + text);
        }
    }

    public class Scene {
        public List<Entity> Entities = new List<Entity>();
        public Tracker Tracker;
        public event Action OnEndOfFrame;
        public float TimeActive;
        private List<Entity> toAdd = new List<Entity>();
        private List<Entity> toRemove = new List<Entity>();
        private HashSet<Entity> present = new HashSet<Entity>();

        public Scene() {
            Tracker = new Tracker(this);
        }

        public void Add(Entity entity) {
            if (entity != null && !present.Contains(entity)) {
                present.Add(entity);
                toAdd.Add(entity);
            }
        }

        public void Remove(Entity entity) {
            if (entity != null && present.Remove(entity)) {
                toRemove.Add(entity);
            }
        }

        public void UpdateLists() {
            List<Entity> removing = toRemove, adding = toAdd;
            toRemove = new List<Entity>();
            toAdd = new List<Entity>();
            foreach (Entity entity in removing) {
                if (Entities.Remove(entity)) {
                    entity.Removed(this);
                } else {
                    adding.Remove(entity);
                }
            }
            foreach (Entity entity in adding) {
                Entities.Add(entity);
            }
            foreach (var group in adding.GroupBy(e => e.GetType().Name)) {
                Entity first = group.First();
                Engine.Report($"added {group.Key}{(group.Count() > 1 ? " x" + group.Count() : "")} at ({first.X}, {first.Y})");
            }
            foreach (Entity entity in adding) {
                entity.Added(this);
            }
        }

        public virtual void Update() {
            UpdateLists();
            foreach (Entity entity in Entities.ToList()) {
                if (entity.Active && entity.Scene == this) {
                    entity.Update();
                }
            }
            Action endOfFrame = OnEndOfFrame;
            OnEndOfFrame = null;
            endOfFrame?.Invoke();
            TimeActive += Engine.DeltaTime;
        }

        /// <summary>
        /// Nothing is drawn: Draw.Calls is cleared and refilled with a text record of each draw,
        /// without Monocle's renderer passes.
        /// </summary>
        public void Render() {
            Draw.Calls.Clear();
            foreach (Entity entity in Entities.Where(e => e.Visible).OrderByDescending(e => e.Depth).ToList()) {
                entity.Render();
            }
        }

        public bool OnInterval(float interval) {
            return (int) ((TimeActive - Engine.DeltaTime) / interval) < (int) (TimeActive / interval);
        }
    }

    public static class EntityListExtensions {
        public static List<T> FindAll<T>(this List<Entity> entities) where T : Entity {
            return entities.OfType<T>().ToList();
        }
    }

    public class Tracker {
        private Scene scene;

        public Tracker(Scene scene) {
            this.scene = scene;
        }

        public T GetEntity<T>() where T : Entity {
            return scene.Entities.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Entities are found by scanning all of them, subclasses included, with no [Tracked]
        /// attribute needed; Monocle's tracker answers only for tracked types.
        /// </summary>
        public List<T> GetEntities<T>() where T : Entity {
            return scene.Entities.FindAll<T>();
        }

        public List<T> GetComponents<T>() where T : Component {
            return scene.Entities.SelectMany(e => e.Components).OfType<T>().ToList();
        }
    }

    public class Hitbox {
        public float Width, Height;
        public Vector2 Position;

        public Hitbox(float width, float height, float x = 0, float y = 0) {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }
    }

    public class Entity {
        public Vector2 Position;
        public Scene Scene;
        public int Tag;
        public int Depth;
        public bool Active = true, Visible = true, Collidable = true;
        public Hitbox Collider;
        private List<Component> components = new List<Component>();

        public Entity(Vector2 position) {
            Position = position;
        }

        public Entity() : this(Vector2.Zero) { }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => Collider?.Width ?? 0;
        public float Height => Collider?.Height ?? 0;
        public float Left => X + (Collider?.Position.X ?? 0);
        public float Top => Y + (Collider?.Position.Y ?? 0);
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public float CenterX => Left + Width / 2;
        public IEnumerable<Component> Components => components.ToList();

        public bool CollideCheck(Entity other) {
            return Collider != null && other.Collider != null && Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;
        }

        public virtual void Added(Scene scene) {
            Scene = scene;
        }

        public virtual void Removed(Scene scene) {
            Scene = null;
        }

        public virtual void Update() {
            foreach (Component component in Components) {
                if (component.Active && component.Entity == this) {
                    component.Update();
                }
            }
        }

        public virtual void Render() {
            foreach (Component component in Components) {
                component.Render();
            }
        }

        public void Add(Component component) {
            components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component) {
            if (components.Remove(component)) {
                component.Entity = null;
            }
        }

        public void RemoveSelf() {
            Scene?.Remove(this);
        }

        public T SceneAs<T>() where T : Scene {
            return Scene as T;
        }
    }

    public class Component {
        public Entity Entity;
        public bool Active = true;

        public virtual void Update() { }

        public virtual void Render() { }

        public void RemoveSelf() {
            Entity?.Remove(this);
        }
    }

    public class Coroutine : Component {
        public bool Finished;
        private Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        private bool removeOnComplete;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) {
            enumerators.Push(functionCall);
            this.removeOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0) {
                waitTimer -= Engine.DeltaTime;
                if (waitTimer > 0) {
                    return;
                }
            }
            // This loop can take several steps in one frame. An inner enumerator starts at once,
            // its parent resumes in the same frame the inner one ends, and the frame a wait runs
            // out also steps on. Monocle's coroutine advances one step per frame.
            while (enumerators.Count > 0 && Entity != null) {
                IEnumerator now = enumerators.Peek();
                if (!now.MoveNext()) {
                    enumerators.Pop();
                    continue;
                }
                if (now.Current is IEnumerator inner) {
                    enumerators.Push(inner);
                    continue;
                }
                if (now.Current is float wait) {
                    waitTimer = wait;
                } else if (now.Current is int whole) {
                    waitTimer = whole;
                }
                return;
            }
            Finished = true;
            if (removeOnComplete) {
                RemoveSelf();
            }
        }
    }

    /// <summary>
    /// Only the state number is kept here, with no per-state update, begin or end callbacks as in
    /// Monocle.
    /// </summary>
    public class StateMachine : Component {
        public bool Locked;
        private int state;

        public int State {
            get => state;
            set {
                if (!Locked) {
                    state = value;
                }
            }
        }
    }

    public class SineWave : Component {
        public float Frequency, Rate = 1f, Counter;
        public float Value => (float) Math.Sin(Counter);

        public SineWave(float frequency) {
            Frequency = frequency;
        }

        public override void Update() {
            Counter += MathHelper.TwoPi * Frequency * Rate * Engine.DeltaTime;
        }
    }

    public class GraphicsComponent : Component {
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;

        public float Y { get => Position.Y; set => Position.Y = value; }
    }

    public class Image : GraphicsComponent {
        public MTexture Texture;

        public Image(MTexture texture) {
            Texture = texture;
        }

        public float Width => Texture.Width;
        public float Height => Texture.Height;

        public override void Render() {
            Texture?.Draw(Entity.Position + Position);
        }
    }

    public class Sprite : Image {
        private Atlas atlas;
        private string path;
        private Dictionary<string, List<MTexture>> animations = new Dictionary<string, List<MTexture>>();

        public Sprite(Atlas atlas, string path) : base(null) {
            this.atlas = atlas;
            this.path = path;
        }

        public void AddLoop(string id, string path, float delay) {
            animations[id] = atlas.GetAtlasSubtextures(this.path + path);
        }

        public void Play(string id) {
            if (animations.TryGetValue(id, out List<MTexture> frames)) {
                Texture = frames.FirstOrDefault();
            }
            Engine.Report($"sprite {path} plays {id}");
        }

        public void CenterOrigin() { }
    }

    public class MTexture {
        public string Path;
        public int Width, Height;
        public Rectangle ClipRect;

        public MTexture(string path, Rectangle clipRect) {
            Path = path;
            ClipRect = clipRect;
            Width = clipRect.Width;
            Height = clipRect.Height;
        }

        public MTexture GetSubtexture(Rectangle rect) {
            rect.Offset(ClipRect.Location);
            return new MTexture(Path, Rectangle.Intersect(rect, ClipRect));
        }

        /// <summary>
        /// A text line is recorded instead of drawing anything.
        /// </summary>
        public void Draw(Vector2 position) {
            Monocle.Draw.Calls.Add($"texture {Path} {ClipRect} at ({position.X}, {position.Y}) {Color.White}");
        }
    }

    public class Atlas {
        private Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();

        /// <summary>
        /// No pixels are loaded. Only each PNG's width and height are read from its header,
        /// big-endian at bytes 16 to 23 as the PNG format sets them, and each file becomes one
        /// full-size texture. Monocle loads the images themselves.
        /// </summary>
        public Atlas(string directory) {
            foreach (string file in Directory.Exists(directory) ? Directory.GetFiles(directory, "*.png", SearchOption.AllDirectories) : []) {
                string key = System.IO.Path.ChangeExtension(System.IO.Path.GetRelativePath(directory, file), null).Replace('\\', '/');
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(file)) {
                    stream.ReadExactly(header);
                }
                int width = header[16] << 24 | header[17] << 16 | header[18] << 8 | header[19];
                int height = header[20] << 24 | header[21] << 16 | header[22] << 8 | header[23];
                textures[key] = new MTexture(key, new Rectangle(0, 0, width, height));
            }
        }

        public MTexture this[string path] => textures.TryGetValue(path, out MTexture texture) ? texture : null;

        public List<MTexture> GetAtlasSubtextures(string path) {
            return textures.Where(t => t.Key.StartsWith(path) && t.Key.Length > path.Length && t.Key.Substring(path.Length).All(char.IsDigit))
                .OrderBy(t => t.Key).Select(t => t.Value).ToList();
        }
    }

    public static class Draw {
        public static List<string> Calls = new List<string>();

        public static void Rect(float x, float y, float width, float height, Color color) {
            Calls.Add($"rect ({x}, {y}) {width}x{height} {color}");
        }
    }

    public class ParticleType {
        public enum ColorModes { Blink }
        public enum FadeModes { Late }

        public Color Color, Color2;
        public ColorModes ColorMode;
        public FadeModes FadeMode;
        public float LifeMin, LifeMax, Size, SpeedMin, SpeedMax, DirectionRange;
    }

    public class BitTag {
        public int Value;

        public BitTag(int value) {
            Value = value;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }

    public static class Calc {
        public static Random Random = new Random();

        public static float NextFloat(this Random random) {
            return (float) random.NextDouble();
        }

        public static float Approach(float value, float target, float maxMove) {
            return value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);
        }

        public static float Max(float a, float b) {
            return Math.Max(a, b);
        }

        public static Color HexToColor(string hex) {
            int value = Convert.ToInt32(hex, 16);
            return new Color(value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF);
        }

        public static Vector2 AngleToVector(float angle, float length) {
            return new Vector2((float) Math.Cos(angle), (float) Math.Sin(angle)) * length;
        }

        public static Vector2 SafeNormalize(this Vector2 vector) {
            return vector == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vector);
        }
    }
}
