// Plain stand-in for the game's player and the entities it meets (solids, triggers, colliders):
// walking, falling, landing, dashing into a solid. Not a rebuild of the game's movement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// Update drives a simplified player. A pending dash input spends a dash and moves the player
    /// at 240 for 0.15 s. Otherwise gravity and drag apply. MoveAxis steps one pixel at a time, so
    /// a solid stops the move and receives any dash hit. After moving, the player's overlap with
    /// triggers and PlayerCollider entities is checked.
    /// </summary>
    public enum Facings { Left = -1, Right = 1 }

    /// <summary>
    /// Only NormalCollision exists in this stub, while Celeste's enum also has other results, such
    /// as Rebound and Bounce.
    /// </summary>
    public enum DashCollisionResults { NormalCollision }

    public class Player : Entity {
        public enum IntroTypes { None, Respawn, Fall }

        public const int StNormal = 0;
        public const int StDummy = 11;
        public StateMachine StateMachine = new StateMachine();
        public Vector2 Speed, LiftSpeed;
        public bool AutoJump, DummyAutoAnimate = true, DummyGravity = true, ForceCameraUpdate;
        public float AutoJumpTimer;
        public Facings Facing = Facings.Right;
        public int Dashes = 1;
        public Sprite Sprite = new Sprite(null, "player");
        private float varJumpTimer;
        private float dashTimer;
        private Vector2 dashDirection;
        private HashSet<Trigger> triggersInside = new HashSet<Trigger>();

        public Player(Vector2 position) : base(position) {
            Collider = new Hitbox(8, 11, -4, -11);
            Add(StateMachine);
            Add(Sprite);
        }

        public Vector2 CameraTarget {
            get {
                Rectangle bounds = SceneAs<Level>().Bounds;
                return new Vector2(Math.Clamp(X - 160, bounds.Left, Math.Max(bounds.Left, bounds.Right - 320)),
                    Math.Clamp(Y - 90, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - 180)));
            }
        }

        public bool OnGround() {
            return Y >= SceneAs<Level>().Bounds.Bottom || SolidAt(Position + Vector2.UnitY) != null;
        }

        public IEnumerator DummyWalkTo(float x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false) {
            StateMachine.State = StDummy;
            int direction = Math.Sign(x - X) * (walkBackwards ? -1 : 1);
            if (direction != 0) {
                Facing = (Facings) direction;
            }
            while (X != x && Scene != null) {
                X = Calc.Approach(X, x, 64f * speedMultiplier * Engine.DeltaTime);
                yield return null;
            }
        }

        public void FinalBossPushLaunch(int dir) {
            Engine.Report("player launched");
            StateMachine.State = StNormal;
            Speed = new Vector2(dir * 280f, -240f);
        }

        public void Arrive(Vector2 position) {
            Position = position;
            Speed = Vector2.Zero;
            StateMachine.Locked = false;
            StateMachine.State = StNormal;
            triggersInside.Clear();
            SceneAs<Level>().Camera.Position = CameraTarget;
        }

        public override void Update() {
            base.Update();
            Level level = SceneAs<Level>();
            if (StateMachine.State == StNormal && Input.Dash is Vector2 direction && Dashes > 0) {
                Dashes--;
                dashDirection = direction.SafeNormalize();
                Speed = dashDirection * 240f;
                dashTimer = 0.15f;
                Audio.Play("event:/char/madeline/dash_right");
            }
            if (dashTimer > 0f) {
                dashTimer -= Engine.DeltaTime;
            } else if ((StateMachine.State != StDummy || DummyGravity) && (Speed.Y < 0f || !OnGround())) {
                Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
                Speed.X = Calc.Approach(Speed.X, 0f, 200f * Engine.DeltaTime);
            } else {
                Speed = Vector2.Zero;
            }
            MoveAxis(Speed.X * Engine.DeltaTime, Vector2.UnitX);
            MoveAxis(Speed.Y * Engine.DeltaTime, Vector2.UnitY);
            X = Math.Clamp(X, level.Bounds.Left + 4, level.Bounds.Right - 4);
            if (Y >= level.Bounds.Bottom) {
                Y = level.Bounds.Bottom;
            }
            if (OnGround() && dashTimer <= 0f) {
                Dashes = Math.Max(Dashes, level.Session.Inventory.Dashes);
            }
            foreach (Trigger trigger in level.Tracker.GetEntities<Trigger>()) {
                if (CollideCheck(trigger)) {
                    if (triggersInside.Add(trigger)) {
                        trigger.OnEnter(this);
                    }
                    trigger.OnStay(this);
                } else if (triggersInside.Remove(trigger)) {
                    trigger.OnLeave(this);
                }
            }
            foreach (PlayerCollider collider in level.Tracker.GetComponents<PlayerCollider>()) {
                if (collider.Entity.Collidable && CollideCheck(collider.Entity)) {
                    collider.OnCollide(this);
                }
            }
        }

        private void MoveAxis(float amount, Vector2 axis) {
            while (amount != 0f) {
                float step = Math.Clamp(amount, -1f, 1f);
                Solid solid = SolidAt(Position + axis * step);
                if (solid != null) {
                    if (dashTimer > 0f) {
                        dashTimer = 0f;
                        solid.OnDashCollide?.Invoke(this, dashDirection);
                    }
                    Speed *= Vector2.One - axis;
                    return;
                }
                Position += axis * step;
                amount -= step;
            }
        }

        private Solid SolidAt(Vector2 at) {
            Vector2 from = Position;
            Position = at;
            Solid solid = Scene.Tracker.GetEntities<Solid>().FirstOrDefault(s => s.Collidable && CollideCheck(s));
            Position = from;
            return solid;
        }
    }

    public class Solid : Entity {
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;

        /// <summary>
        /// The safe argument is ignored in this stub, unlike Celeste, where the constructor stores
        /// it in the Solid's Safe field.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
            Collider = new Hitbox(width, height);
        }
    }

    public class Trigger : Entity {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
        }

        public virtual void OnEnter(Player player) { }

        public virtual void OnStay(Player player) { }

        public virtual void OnLeave(Player player) { }
    }

    public class EventTrigger : Trigger {
        private string eventName;
        private bool triggered;

        public EventTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            eventName = data.Attr("event");
        }

        public override void OnEnter(Player player) {
            if (!triggered) {
                triggered = true;
                Engine.Report("event " + eventName);
                Scene.Add(Mod.Everest.CreateEvent(eventName));
            }
        }
    }

    public class PlayerCollider : Component {
        public Action<Player> OnCollide;

        public PlayerCollider(Action<Player> onCollide) {
            OnCollide = onCollide;
        }
    }

    public class DashListener : Component {
        public Action<Vector2> OnDash;
    }

    public class Follower : Component {
        public Entity Leader;
    }

    public class Strawberry : Entity {
        public EntityID ID;
        public bool Golden;
        public bool Moon;
        public Follower Follower = new Follower();

        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
            ID = gid;
            Golden = data.Name == "goldenBerry";
            Moon = data.Bool("moon");
            Collider = new Hitbox(14, 14, -7, -7);
            Add(Follower);
        }

        public void OnCollect() {
            SaveData.Instance.Strawberries.Add((SceneAs<Level>().Session.Area, ID));
            Audio.Play("event:/game/general/strawberry_get", Position);
            RemoveSelf();
        }
    }

    public class DashBlock : Solid {
        public DashBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true) { }

        /// <summary>
        /// Only the break sound, Collidable and removal are done in this stub. It ignores from,
        /// direction and playDebrisSound and throws no debris, unlike Celeste's DashBlock.
        /// </summary>
        public void Break(Vector2 from, Vector2 direction, bool playSound = true, bool playDebrisSound = true) {
            if (playSound) {
                Audio.Play("event:/game/general/wall_break_stone", Position);
            }
            Collidable = false;
            RemoveSelf();
        }
    }

    public class NPC : Entity {
        public Sprite Sprite;
        public string IdleAnim, MoveAnim;
        public float Maxspeed;
        public bool MoveY = true;

        public NPC(Vector2 position) : base(position) { }
    }

    public class BadelineDummy : Entity {
        public Sprite Sprite = new Sprite(null, "badeline");

        public BadelineDummy(Vector2 position) : base(position) {
            Add(Sprite);
        }

        public void Vanish() {
            Audio.Play("event:/char/badeline/disappear", Position);
            RemoveSelf();
        }
    }

    public class BadelineBoost : Entity {
        /// <summary>
        /// Only nodes[0] is used, as the position. The other nodes and all the flags are ignored,
        /// unlike Celeste, where the boost carries the player along its nodes.
        /// </summary>
        public BadelineBoost(Vector2[] nodes, bool lockCamera, bool canSkip = false, bool finalCh9Boost = false, bool finalCh9GoldenBoost = false, bool finalCh9Dialog = false)
            : base(nodes[0]) { }
    }

    public class BloomPoint : GraphicsComponent {
        public float Radius;

        /// <summary>
        /// The alpha argument is dropped in this stub, unlike Celeste, which stores it in Alpha.
        /// </summary>
        public BloomPoint(float alpha, float radius) {
            Radius = radius;
        }
    }

    public class VertexLight : Component {
        /// <summary>
        /// Every argument is ignored in this stub, unlike Celeste, which keeps the colour, alpha
        /// and fade radii.
        /// </summary>
        public VertexLight(Color color, float alpha, int startFade, int endFade) { }
    }

    public static class Switch {
        public static void SetLevelFlag(Level level) {
            level.Session.SetFlag("switches_" + level.Session.Level);
        }
    }
}
