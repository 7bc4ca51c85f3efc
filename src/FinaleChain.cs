/*
 * Builds the last stretch of a Celeste chapter: a breakable chain, the cutscenes that follow it,
 * and event entities that start those cutscenes. A FinaleChain is a solid column of chain links
 * that sway when dashed into. The second dash adds a FinaleChainBreakTransition, which records any
 * carried golden berry in save data, fades to white in slow motion and teleports the player to one
 * of two rooms. The event entities each add one cutscene when placed in a scene: a waking-up scene
 * that completes the area, a Badeline scene guarded by a level flag, and an ending scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.ZalrotraHelper;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.FenviZo {
    [CustomEntity("ZalrotrasDSides/FinaleChain")]
    public class FinaleChain : Solid {
        /// <summary>
        /// Link height, in pixels, from the shared image, which also fixes the chain's width.
        /// </summary>
        public static int linkHeight => (int) linkImage.Height;
        /// <summary>
        /// Loaded once, when the class is first used, and shared by every chain.
        /// </summary>
        public static MTexture linkTexture = GFX.Game["decals/zalrotra/chain_link"];
        public static Image linkImage = new Image(linkTexture);
        /// <summary>
        /// Seconds since the last dash hit; it only advances once a link has been hit.
        /// </summary>
        public float kinkTime;
        /// <summary>
        /// Index of the link the dash struck, counted from the top; -1 means the chain has never
        /// been hit.
        /// </summary>
        public int linkHitIndex = -1;
        public int linkCount;
        /// <summary>
        /// Dashes still needed to break the chain; OnDashed clamps it at zero.
        /// </summary>
        public int hitsRemaining = 2;
        private EventInstance hit1sfx;

        /// <summary>
        /// Integer division drops any leftover pixels, so a 50-pixel chain made of 8-pixel links
        /// draws 6 links.
        /// </summary>
        public FinaleChain(Vector2 position, int height) : base(position, linkImage.Width, height, false) {
            linkCount = height / linkHeight;
            OnDashCollide = OnDashed;
            Depth = 1000;
        }
        public FinaleChain(EntityData data, Vector2 offset) : this(data.Position + offset, data.Height) { }

        public override void Update() {
            base.Update();
            // Until the first hit kinkTime stays 0, which keeps every link straight in Render.
            if (linkHitIndex != -1) {
                kinkTime += Engine.DeltaTime;
            }
        }
        public override void Render() {
            base.Render();
            float amplitudeDecayConstant = 0.9f;
            float duration = 0.5f;
            float decayPerSecond = 0.6f;
            float linkHitTime = 0.05f;
            // Each link is pushed sideways by a sine pulse whose size drops by 0.9 per link away
            // from the hit. The pulse reaches each link 0.05 s later per link of distance, and the
            // whole wave shrinks by 0.6 per second. Example: two links from the hit, amplitude is
            // 0.81 of the width, and at kinkTime 0.35 the hitTime is 0.25. sin(0.25 · 2π) = 1, so
            // the link shifts by 0.81 width times 0.6^0.35.
            for (int i = 0; i < linkCount; i++) {
                float linksFromHit = Math.Abs(i - linkHitIndex);
                float hitAmplitude = linkImage.Width * (float) Math.Pow(amplitudeDecayConstant, linksFromHit);
                // Clamping at zero keeps links the wave has not reached yet at rest.
                float hitTime = Math.Max(kinkTime - linkHitTime * linksFromHit, 0f);
                float hitLocation = kinkTime == 0f ? 0f : (float) Math.Sin(hitTime * (Math.PI / duration)) * hitAmplitude;
                float decayedHitLocation = (float) (hitLocation * Math.Pow(decayPerSecond, kinkTime));
                linkTexture.Draw(Position + i * Vector2.UnitY * linkHeight + Vector2.UnitX * decayedHitLocation);
            }
        }
        private DashCollisionResults OnDashed(Player player, Vector2 direction) {
            // Turns the player's height below the chain's top into a link index, which sets the
            // centre of the sway.
            linkHitIndex = (int) ((player.Position.Y - Position.Y) / linkHeight);
            // Each hit restarts the wave from the newly hit link.
            kinkTime = 0;
            hitsRemaining = Math.Max(hitsRemaining - 1, 0);
            // With the starting count of 2, the first dash plays the light hit. The second dash
            // cuts that sound off, plays the heavy hit and breaks the chain.
            if (hitsRemaining > 0) {
                hit1sfx = Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_1");
            } else if (hitsRemaining == 0) {
                if (hit1sfx != null) {
                    Audio.Stop(hit1sfx);
                }
                Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_2");
                Break();
            }
            return DashCollisionResults.NormalCollision;
        }

        public void Break() {
            // Breaking only adds the transition cutscene; the chain entity itself stays in the
            // level.
            SceneAs<Level>().Add(new FinaleChainBreakTransition());
        }

        public class FinaleChainBreakTransition : CutsceneEntity {
            private bool golden = false;
            private bool bronze;
            /// <summary>
            /// Static, so it is shared by all transitions. The coroutine resets it to 0 before
            /// ending so a later transition starts unfaded.
            /// </summary>
            private static float fade;

            public FinaleChainBreakTransition(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {
                Depth = -1000000;
            }

            public override void OnBegin(Level level) {
                // Freezes the player and blocks pausing for the whole transition; OnEnd undoes
                // both.
                Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
                FenviZo.CutsceneDummify(player);
                level.PauseLock = true;
                // Only the first golden berry that is actually following the player counts. It is
                // collected here, and the loop stops. A ShieldedGoldenBerry reporting IsBronze
                // sets only the bronze flag, any other shielded berry sets both flags, and a plain
                // golden berry sets the golden flag.
                foreach (Strawberry strawberry in level.Entities.FindAll<Strawberry>()) {
                    if (strawberry.Golden && strawberry.Follower.Leader != null) {
                        golden = true;
                        bronze = true;
                        if (strawberry.GetType() == typeof(ShieldedGoldenBerry)) {
                            ShieldedGoldenBerry shieldedBerry = (ShieldedGoldenBerry) strawberry;
                            if (shieldedBerry.IsBronze()) {
                                bronze = true;
                                FenviZo.SaveDataInstance.FinaleBronzeFlag = true;
                            } else {
                                FenviZo.SaveDataInstance.FinaleBronzeFlag = true;
                                FenviZo.SaveDataInstance.FinaleGoldenFlag = true;
                            }
                        } else {
                            FenviZo.SaveDataInstance.FinaleGoldenFlag = true;
                        }
                        strawberry.OnCollect();
                        break;
                    }
                }
                Add(new Coroutine(Cutscene(level)));
            }

            private IEnumerator Cutscene(Level level) {
                Player player = level.Tracker.GetEntity<Player>();
                player.StateMachine.Locked = true;
                player.ForceCameraUpdate = true;
                Engine.TimeRate = 1f;
                Add(new Coroutine(DoFadeToWhite()));
                // Engine.DeltaTime is scaled by TimeRate, so the fade, which rises by 2 per game
                // second, takes 0.5 game seconds, or about 2.5 real seconds.
                Engine.TimeRate = 0.2f;
                while (fade < 1f) {
                    yield return null;
                }
                // The wait is counted in scaled time: 2 × 0.2 = 0.4 game seconds, which is about 2
                // real seconds of holding full white at this rate.
                yield return 2f * Engine.TimeRate;
                fade = 0;

                EndCutscene(Engine.Scene as Level);
            }

            public IEnumerator DoFadeToWhite() {
                fade = 0;
                Add(new Coroutine(Level.ZoomBack(8)));
                while (fade < 1) {
                    fade = Calc.Approach(fade, 1, Engine.DeltaTime * 2);
                    yield return null;
                }
            }

            public override void Render() {
                if (fade > 0) {
                    // Covers the 320 by 180 view with one spare pixel on each side, so camera
                    // rounding leaves no gap at the edges.
                    Draw.Rect(Level.Camera.X - 1, Level.Camera.Y - 1, 322, 182, Color.White * fade);
                }
            }

            public override void OnEnd(Level level) {
                Player player = SceneAs<Level>().Tracker.GetEntity<Player>();

                player.StateMachine.Locked = false;
                player.ForceCameraUpdate = false;
                level.PauseLock = false;
                Engine.TimeRate = 1f;
                // Sends players who brought a golden berry to "gold00", and everyone else to
                // "end00".
                ZalrotraHelper.ZalrotraHelper.Teleport(level, player, golden ? "gold00" : "end00", null, Player.IntroTypes.None, false, "");
            }
        }
    }

    [CustomEvent("ZalrotrasDSides/FinalCutsceneEvent")]
    public class FinalCutsceneEvent : Entity {
        public FinalCutsceneEvent() { }

        public override void Added(Scene scene) {
            base.Added(scene);
            // Placing the event is all it takes to start the waking-up cutscene.
            scene.Add(new FinalCutscene());
        }
    }

    public class FinalCutscene : CutsceneEntity {
        private NPC theo;
        /// <summary>
        /// Starts at 1 so the scene opens fully black; the first dialogue trigger, Unfade, lifts
        /// it.
        /// </summary>
        private float fade = 1;
        public FinalCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {
            Depth = -1000000;
        }

        public override void OnBegin(Level level) {
            Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
            FenviZo.CutsceneDummify(player);
            level.ZoomSnap(new Vector2(240, 140), 2.5f);
            // Theo is placed relative to the room's top-left corner and starts on his wakeup
            // animation.
            theo = new NPC(new Vector2(level.Bounds.Left + 202, level.Bounds.Top + 161));
            theo.Add(theo.Sprite = GFX.SpriteBank.Create("theo"));
            theo.IdleAnim = "idle";
            theo.MoveAnim = "walk";
            theo.Maxspeed = 48;
            theo.MoveY = false;
            theo.Sprite.Play("wakeup");
            level.Add(theo);
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level) {
            Player player = level.Tracker.GetEntity<Player>();
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = false;
            player.Sprite.Play("halfWakeUp");
            // The dialogue's triggers run the coroutines in order: the first clears the black
            // screen, and the second swaps Theo's sprite.
            yield return Textbox.Say("zalrotras_dsides_waking_up", Unfade, FloweySpawns);
            EndCutscene(Engine.Scene as Level);
        }
        public IEnumerator Unfade() {
            while (fade > 0) {
                fade = Calc.Approach(fade, 0, Engine.DeltaTime * 2);
                yield return null;
            }
        }
        public IEnumerator FloweySpawns() {
            yield return 2f;
            // The same NPC is reused: its Theo sprite is removed and replaced by a half-scale
            // looping decal sprite, centred on the NPC's position.
            theo.Remove(theo.Sprite);
            theo.Add(theo.Sprite = new Sprite(GFX.Game, "decals/zalrotra/flowey"));
            theo.Sprite.Scale = new Vector2(0.5f, 0.5f);
            theo.Sprite.AddLoop("idle", "", 0.1f);
            theo.Sprite.Play("idle");
            theo.Sprite.CenterOrigin();
            yield return null;
        }

        public override void Render() {
            if (fade > 0) {
                Draw.Rect(Level.Camera.X - 1, Level.Camera.Y - 1, 322, 182, Color.Black * fade);
            }
        }

        public override void OnEnd(Level level) {
            // Finishing the dialogue, or skipping it, ends the chapter.
            level.RegisterAreaComplete();
            level.CompleteArea(true, false);
            RemoveSelf();
        }
    }
    [CustomEvent("ZalrotrasDSides/FinaleRememberedCutsceneManager")]
    class FinaleRememberedEvent : Entity {
        public FinaleRememberedEvent() { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level level = scene as Level;
            // The level flag makes the Badeline scene play only once. It is set right away, so
            // re-entering the room before the cutscene ends does not start it again.
            if (!FenviZo.CheckLevelFlag(level, "RMCutsceneComplete")) {
                // Passes the booster's spot, at the room's horizontal centre and 56 pixels below
                // its top.
                level.Add(new FinaleRememberedCutscene(new Vector2(level.Bounds.Center.X, level.Bounds.Top + 56)));
                FenviZo.SetLevelFlag(level, "RMCutsceneComplete", true);
            }
        }
    }

    class FinaleRememberedCutscene : CutsceneEntity {
        public Player player;
        public BadelineDummy badeline;
        public Vector2 boosterPos;
        public BadelineBoost booster = null;

        public FinaleRememberedCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) { }

        public FinaleRememberedCutscene(Vector2 position, bool fadeInOnSkip = true, bool endingChapterAfter = false) : this(fadeInOnSkip, endingChapterAfter) {
            boosterPos = position;
        }
        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            // Puts the player into the dummy state before the coroutine starts, so the player has
            // no control while falling to the ground.
            player.StateMachine.State = Player.StDummy;
            Switch.SetLevelFlag(level);
            Add(new Coroutine(Cutscene(level)));
        }
        private IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            // Walking needs solid ground, so the cutscene waits for the player to land.
            while (!player.OnGround()) {
                yield return null;
            }
            yield return player.DummyWalkTo(level.Bounds.Center.X);
            yield return Textbox.Say("zalrotras_dsides_remembered_or_not", BadelineAppears, BadelineVanishes, Ponder);
            EndCutscene(level);
        }
        private IEnumerator Ponder() {
            player.Facing = Facings.Right;
            yield return player.DummyWalkTo(player.Position.X + 16);
            yield return 1.2f;
            player.Facing = Facings.Left;
            yield return player.DummyWalkTo(player.Position.X - 8);
            yield return 0.1f;
        }
        private IEnumerator BadelineAppears() {
            Audio.Play ("event:/new_content/char/badeline/maddy_split", player.Position);
            Scene.Add(badeline = new BadelineDummy(boosterPos + new Vector2(-64, 56)));
            yield return 0.25f;
            // Steps of 3 give seven copies (i = 0 to 18) on a 4-pixel circle, 54 degrees apart;
            // the field keeps only the last one added, and every copy vanishes together.
            for (int i = 0; i < 20; i += 3) {
                Scene.Add(badeline = new BadelineDummy(boosterPos + new Vector2(0, 48) + Calc.AngleToVector(i / 20f * MathHelper.TwoPi, 4f)));
            }
            Scene.Add(badeline = new BadelineDummy(boosterPos + new Vector2(+64, 56)));
            // The field now holds the right-hand copy, so only it turns toward the player.
            badeline.Sprite.Scale.X = player.X > badeline.X ? 1 : -1;
            // Walks the player to 12 pixels left of the booster column.
            yield return player.DummyWalkTo(boosterPos.X - 12, false, 0.5f, false);
            yield return 0.8f;
        }
        private IEnumerator BadelineVanishes() {
            yield return 0.5f;
            // Finds copies through the scene, because the field holds only one of them.
            Scene.Entities.FindAll<BadelineDummy>().ForEach(copy => copy.Vanish());
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            // Clearing the field tells OnEnd that the copies have already vanished.
            badeline = null;
            yield return 0.8f;
        }

        public static BadelineBoost CreateBadelineBoost(Vector2 offset) {
            // A one-node booster tagged Global, so a room transition does not remove it with the
            // room's entities.
            return new BadelineBoost(new Vector2[] { offset }, false, false, false, false, false) { Tag = Tags.Global };
        }
        public override void OnEnd(Level level) {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            // Adds the booster only if this cutscene has not already made one.
            if (booster == null) {
                level.Add(booster = CreateBadelineBoost(boosterPos));
            }
            // Gives the player one dash, restores normal control and visibility, and snaps the
            // position to whole pixels after the dummy walks.
            player.Dashes = 1;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int) player.X;
            player.Y = (int) player.Y;
            // The field is still set only when the cutscene was skipped before BadelineVanishes
            // ran, so the copies are removed here.
            if (badeline != null) {
                level.Entities.FindAll<BadelineDummy>().ForEach(copy => copy.RemoveSelf());
            }
            if (WasSkipped) {
                // On skip, jumps the camera straight to the player rather than letting it pan.
                level.Camera.Position = player.CameraTarget;
            }
            FenviZo.SetLevelFlag(level, "RMCutsceneComplete", true);
        }
    }

    [CustomEvent("ZalrotrasDSides/HocNeFerisEnding")]
    class HocNeFerisEndingEvent : Entity {
        /// <summary>
        /// Name of a level flag.
        /// </summary>
        public const string flag = "HocNeFerisEnding";
        public HocNeFerisEndingEvent() { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level level = scene as Level;
            // Adds a new ending cutscene each time the event entity is added to a scene.
            level.Add(new HocNeFerisEnding(true, false));
        }
    }
}
