/*
 * A collectible that glows, bobs and emits particles. When touched, it records itself, shrinks and
 * floats away over one second. It then shows a mini textbox comparing how many have been found
 * with the number of distinct identifiers in the map. Once the collected count reaches that total,
 * it sets a room flag and spawns a moon strawberry where it was. Collection state lives in
 * ZalrotraHelper's session collectibles, under this collectible's group name.
 */
using Celeste.Mod.Entities;
using System;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod;

namespace Celeste.Mod.FenviZo
{
    [CustomEntity("FenviZo/CatsnugCollectible")]
    public class CatsnugCollectible : ZalrotraHelper.Collectible
    {
        /// <summary>
        /// The map entity ID, which is reused as the ID of the strawberry spawned after the last
        /// find.
        /// </summary>
        public int ID;

        /// <summary>
        /// Shared by all instances. Particles blink between two yellows and fly out in every
        /// direction.
        /// </summary>
        private static ParticleType GlowParticles = new ParticleType
        {
            Color = Calc.HexToColor("FFE163"),
            Color2 = Calc.HexToColor("FFF4A8"),
            ColorMode = ParticleType.ColorModes.Blink,
            FadeMode = ParticleType.FadeModes.Late,
            LifeMin = 1f,
            LifeMax = 1.5f,
            Size = 1f,
            SpeedMin = 2f,
            SpeedMax = 8f,
            DirectionRange = (float)Math.PI * 2f
        };

        private BloomPoint bloom;
        private VertexLight light;


        /// <summary>
        /// Number of seconds from collection until the entity removes itself.
        /// </summary>
        public const float DisappearTimeMax = 1f;

        /// <summary>
        /// Negative while the collectible is still uncollected. OnPlayer sets it to 0, and that
        /// starts the shrink in Update.
        /// </summary>
        public float DisappearTime = -1f;


        public CatsnugCollectible(EntityData data, Vector2 offset) : base(
            data.Position + offset, "zalrotra_catsnug", data.Attr("identifier", ""),
            "decals/zalrotra/catsnugSmall",
            "event:/zalrotras_toy_box/collectible_jingle_default", true, data.Name) {

            ID = data.ID;

            Add(this.bloom = new BloomPoint(0.6f, 12f));
            Add(this.light = new VertexLight(Color.White, 1f, 16, 24));
        }


        // fancy functions

        private static int CatsnugsInMap(Level level) {
            // Counts distinct identifier attributes across every room's entity list. Two catsnugs
            // that share an identifier count once, and all catsnugs with no identifier count
            // together as one.
            List<string> room_names = ZalrotraHelper.ZalrotraHelper.RoomNames(level);
            HashSet<String> identifiers = new HashSet<String>();
            foreach (String room in room_names) {
                foreach (EntityData item in level.Session.MapData.Get(room).Entities) {
                    if (item.Name == "FenviZo/CatsnugCollectible") 
                        identifiers.Add(item.Attr("identifier", ""));
                }
            }

            return identifiers.Count;
        }


        // special functions

        public override void Update() {

            // The base Update is not called, so components are updated here by hand.
            foreach (Monocle.Component component in Components) {
                component.Update();
            }

            if (bobspin) {
                UpdateBobspin();
                // The bloom moves up and down with the bob, by up to 2 pixels.
                bloom.Y = sine.Value * 2f;
            }

            // Every 0.2 seconds, one particle is emitted within 5 pixels of the centre.
            if (Scene.OnInterval(0.2f)) {
                (Engine.Scene as Level).ParticlesFG.Emit(GlowParticles, 1, this.Position, Vector2.One * 5f);
            }

            if(DisappearTime >= 0f) {
                DisappearTime += Engine.DeltaTime;
                float time = DisappearTime / DisappearTimeMax;
                // For example, at DisappearTime 0.5 the scale is 0.5 times the bob sine. The Max
                // call keeps the scale from going below zero.
                sprite.Scale = new Vector2(Calc.Max(0f, 1f - time)) * sine.Value;
                // The collectible rises 24 pixels per second while it shrinks.
                Position.Y -= Engine.DeltaTime * 24f;
                bloom.Radius = 12 * (1f - time);
                if(DisappearTime >= DisappearTimeMax) {
                    RemoveSelf();
                }
            }
            
        }

        public override void OnPlayer(Player obj) {
            Level level = SceneAs<Level>();
            // Collect returns false for an identifier that was already collected, so already_found
            // means a repeat find.
            bool already_found = !Collect();
            PlaySFX();
            DisappearTime = 0f;
            // The bob runs four times faster during the shrink.
            sine.Rate *= 4f;
            // Turning collision off keeps OnPlayer from firing again while the collectible fades.
            Collidable = false;
            bobspin = false;

            Dictionary<string, List<string>> collectibles = ZalrotraHelper.ZalrotraHelper.Session.collectibles;

            // If the group has no session entry, no message is shown and no berry is spawned.
            if (collectibles.TryGetValue(group_name, out List<string> collected)) {
                int total_catsnugs = CatsnugsInMap(level);
                String message = "";
                if (already_found) {
                    message = "I have already found this catsnug!";
                } else {
                    // With 5 in total, the first find shows the "find more" line and 4 shows "One
                    // more to go". At 5 the last-catsnug line appears, and 2 or 3 show the general
                    // count. A map with only one catsnug always gets its own line.
                    if (total_catsnugs == 1) {
                        message = "I have found the one and only... catsnug!";
                    } else if (collected.Count == total_catsnugs) {
                        message = "I have found the last catsnug!";
                    } else if (collected.Count == 1) {
                        message = "Oh, it's a catsnug! I should try to find more! There are " + total_catsnugs + " in total.";
                    } else if (collected.Count == total_catsnugs - 1) {
                        message = collected.Count + " out of " + total_catsnugs + " catsnugs. One more to go.";
                    } else {
                        message = "I have found " + collected.Count + " out of " + total_catsnugs + " catsnugs! How many more can I find?";
                    }
                }

                MiniTextbox mini = new MiniTextbox("zalrotras_dsides_finale_hidden_catsnug");
                float width = 112f;
                // Replaces the textbox's parsed text through reflection so the message can be
                // built at run time. The wrap width is 1688 - 112 - 32 = 1544.
                FenviZo.getField(mini, "text").SetValue(mini, FancyText.Parse(message, (int)(1688f - width - 32f), 2, 1f, null, null));
                level.Add(mini);

                if (collected.Count == total_catsnugs) {
                    FenviZo.SetLevelFlag(level, "LastCatsnugFound");
                    
                    // Builds strawberry data by hand: not winged, a moon berry, with this
                    // collectible's ID in the current room as its EntityID.
                    EntityData data = new EntityData();
                    data.Values = new Dictionary<string, object>();
                    data.Values["winged"] = false;
                    data.Name = "strawberry";
                    data.Values["moon"] = true;
                    data.ID = ID;

                    Strawberry berry = new Strawberry(data, Position, new EntityID(level.Session.Level, ID));
                    berry.Position = Position;
                    level.Add(berry);
                }
            }
        }

    }
}
