// Plain stand-in for the game's cutscenes, dialogue, textboxes, art atlas, input and audio engine.
// Not a rebuild: dialogue is read from the mod's Dialog file and printed, sounds and rumble are
// printed, art is only measured.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract class CutsceneEntity : Entity {
        public bool WasSkipped, Running;
        public Level Level;

        /// <summary>
        /// Both arguments are ignored in this stub; the game keeps them to decide the fade-in and
        /// the chapter ending after a skip.
        /// </summary>
        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) { }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Running = true;
            OnBegin(Level);
        }

        public abstract void OnBegin(Level level);

        public abstract void OnEnd(Level level);

        public void EndCutscene(Level level, bool removeSelf = true) {
            Running = false;
            OnEnd(level);
            if (removeSelf) {
                RemoveSelf();
            }
        }
    }

    public static class Dialog {
        private static Dictionary<string, string> entries = new Dictionary<string, string>();

        public static void Load(string file) {
            string key = null;
            foreach (string line in File.ReadAllLines(file)) {
                Match match = Regex.Match(line, @"^\s*(\w+)\s*=(.*)$");
                if (match.Success) {
                    key = match.Groups[1].Value;
                    entries[key] = match.Groups[2].Value.Trim();
                } else if (key != null && !line.TrimStart().StartsWith('#')) {
                    entries[key] = (entries[key] + "\n" + line.Trim()).Trim();
                }
            }
        }

        public static string Get(string key) {
            return entries.TryGetValue(key, out string text) ? text : "[" + key + "]";
        }
    }

    public class Textbox : Entity {
        private static Regex triggerMarker = new Regex(@"\{trigger (\d+)[^}]*\}");
        public bool Opened = true;
        public bool Confirmed;
        public int Waiting;
        private bool autoPressContinue;
        private string dialog;
        private Func<IEnumerator>[] events;

        public Textbox(string dialog, params Func<IEnumerator>[] events) {
            this.dialog = dialog;
            this.events = events;
            Tag = Tags.HUD;
            Add(new Coroutine(Run()));
        }

        /// <summary>
        /// Each non-blank dialogue line is one page here, printed and then held until Confirmed is
        /// set. The game's textbox draws the text with portraits and waits for the confirm button.
        /// </summary>
        private IEnumerator Run() {
            foreach (string page in Dialog.Get(dialog).Split('\n').Where(p => p.Trim() != "")) {
                string text = triggerMarker.Replace(page, "").Trim();
                if (text != "") {
                    Engine.Report($"textbox {dialog}: {text}");
                }
                foreach (Match trigger in triggerMarker.Matches(page)) {
                    int index = int.Parse(trigger.Groups[1].Value);
                    Engine.Report($"textbox {dialog}: trigger {index}");
                    if (index < events.Length && events[index] != null) {
                        yield return events[index]();
                    }
                }
                while (text != "" && !autoPressContinue && !Confirmed) {
                    Waiting++;
                    yield return null;
                }
                Confirmed = false;
                Waiting = 0;
            }
            Close();
        }

        public void Close() {
            Opened = false;
            RemoveSelf();
        }

        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events) {
            Textbox textbox = new Textbox(dialog, events);
            Engine.Scene.Add(textbox);
            while (textbox.Opened) {
                yield return null;
            }
        }
    }

    public class Language { }

    public static class FancyText {
        public class Text {
            public string Plain;

            public override string ToString() => Plain;
        }

        /// <summary>
        /// All layout arguments are ignored and the raw text is kept, unlike the game, which parses
        /// the markup into nodes and pages.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float defaultAlignment = 0.5f, Color? defaultColor = null, Language language = null) {
            return new Text { Plain = text };
        }
    }

    public class MiniTextbox : Entity {
        private FancyText.Text text;

        public MiniTextbox(string dialogId) {
            text = FancyText.Parse(Dialog.Get(dialogId), 1544, 2);
            Tag = Tags.HUD;
            Add(new Coroutine(Run()));
        }

        private IEnumerator Run() {
            Engine.Report("mini textbox: " + text);
            yield return 3f;
            RemoveSelf();
        }
    }

    public class SpriteBank {
        public Sprite Create(string id) {
            return new Sprite(GFX.Game, id);
        }
    }

    public static class GFX {
        public static Atlas Game;
        public static SpriteBank SpriteBank = new SpriteBank();
    }

    public enum RumbleStrength { Light, Medium }

    public enum RumbleLength { Short, Medium }

    public static class Input {
        public static Vector2? Dash;

        public static void Rumble(RumbleStrength strength, RumbleLength length) {
            Engine.Report($"rumble {strength} {length}");
        }
    }

    public static class Audio {
        /// <summary>
        /// Nothing is played in this stub: the path is printed, and the instance only tracks its
        /// start and stop frames.
        /// </summary>
        public static EventInstance Play(string path, Vector2? position = null) {
            Engine.Report("sound " + path);
            return new EventInstance(path);
        }

        public static void Stop(EventInstance instance, bool allowFadeOut = true) {
            instance.stop();
        }
    }
}

namespace FMOD {
    public enum RESULT { OK }
}

namespace FMOD.Studio {
    public enum PLAYBACK_STATE { PLAYING, STOPPED }

    public class EventInstance {
        private string path;
        private int startFrame = Engine.FrameCounter;
        private int stopFrame = -1;

        public EventInstance(string path) {
            this.path = path;
        }

        public void stop() {
            if (stopFrame < 0) {
                stopFrame = Engine.FrameCounter;
                Engine.Report("sound stopped " + path);
            }
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state) {
            state = stopFrame < 0 ? PLAYBACK_STATE.PLAYING : PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }

        public RESULT getTimelinePosition(out int position) {
            // The position is derived from frames rather than the audio clock. For example, a
            // sound started at frame 10 and read at frame 40 gives 30 * 1000 / 60 = 500 ms.
            position = ((stopFrame < 0 ? Engine.FrameCounter : stopFrame) - startFrame) * 1000 / 60;
            return RESULT.OK;
        }
    }
}
