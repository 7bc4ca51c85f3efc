/*
 * Plays an ending cutscene in which a series of images, drawn over a full-screen backdrop, shatter
 * one after another in time with a music event. When the player lands, the music starts and a
 * dialog advances on its own. Then, for each image, DisintegrationRoutine cuts it into 24-pixel
 * squares and spreads breaking outward from seed squares until all are broken. Each image owns one
 * span of the track, musicSectionLength past the previous one, and the cutscene waits for that
 * point before clearing the pieces. Render reads the same music time to fade the backdrop from
 * black to purple before the breaking starts. OnEnd restores the player, stops the music,
 * teleports to another room and sets a session flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.ZalrotraHelper;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenviZo;

class HocNeFerisEnding : CutsceneEntity {

    private Player player;
    private List<MTexture> textures;
    /// <summary>
    /// Pieces of the image currently breaking; each DisintegrationRoutine call replaces the list,
    /// and Cutscene reads it to remove the pieces afterwards.
    /// </summary>
    private List<BrokenImagePiece> pieces = [];
    private EventInstance music;
    /// <summary>
    /// Latched true the first time Render picks a non-black colour, after which black is drawn as
    /// purple instead.
    /// </summary>
    private bool hasBeenPurple;

    public HocNeFerisEnding(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {
        textures = GetTextures();
        // The HUD tag makes Render draw in screen space, which matches the fixed 1920 by 1080
        // rectangle Render fills.
        Tag = Tags.HUD;
        Depth = 10;
    }

    /// <summary>
    /// Paths that do not resolve to a texture are left out, so the number of breaking sections in
    /// Cutscene follows how many of these were found.
    /// </summary>
    private List<MTexture> GetTextures() {
        var textures = new List<MTexture>();
        void Add(string path) {
            MTexture texture = GFX.Game[path];
            if (texture != null) {
                textures.Add(texture);
            }
        }
        Add("hocneferis/room01");
        Add("hocneferis/room02");
        Add("hocneferis/room03");
        Add("hocneferis/room04");
        return textures;
    }

    /// <summary>
    /// Cuts the texture into squares row by row, so a piece's index is row * columns + column.
    /// Columns is reset each row and ends as the count for one row. For a 320 by 180 texture with
    /// side 24, starts at x 0 to 312 and y 0 to 168 give 14 columns, 8 rows and 112 pieces.
    /// </summary>
    public List<BrokenImagePiece> SplitTextureIntoPieces(MTexture tex, int sideLength, out int columns, out int rows) {
        List<BrokenImagePiece> result = [];
        columns = 0;
        rows = 0;
        for (int i = 0; i < tex.Height; i += sideLength) {
            rows += 1;
            columns = 0;
            for (int j = 0; j < tex.Width; j += sideLength) {
                columns += 1;
                Rectangle rec = new Rectangle(j, i, sideLength, sideLength);
                result.Add(new BrokenImagePiece(tex.GetSubtexture(rec), new Vector2(j, i)));
            }
        }
        return result;
    }

    public IEnumerator DisintegrationRoutine(MTexture texture) {
        pieces = SplitTextureIntoPieces(texture, 24, out int columns, out int rows);
        pieces.ForEach((x) => SceneAs<Level>().Add(x));
        
        // Pick 2 pieces in the middle to start off whole thing
        int first = pieces.Count - 1 - (columns * (rows / 3));
        if (first >= 0 && first < pieces.Count) {
            pieces[first].BeginBreak();
            int second = pieces.Count - 1 - (columns * (2 * rows / 3));
            if (second >= 0 && second < pieces.Count) {
                pieces[second].BeginBreak();
            }
        } else {
            // When first falls outside the list, the last piece alone seeds the spread.
            first = pieces.Count - 1;
            pieces[first].BeginBreak();
        }
        
        // Find what pieces are broken and then make any pieces next to them break
        Func<int, List<Point>> getAdjacentPoints = (i) => {
            // Inverts the index layout: with 14 columns, index 83 gives row 5, column 13, and its
            // right neighbour (14, 5) is dropped by the bounds filter below.
            int row = i / columns;
            int column = i % columns;
            List<Point> points = new List<Point> {
                new Point(column + 1, row),
                new Point(column, row + 1),
                new Point(column - 1, row),
                new Point(column, row - 1)
            };
            return points.FindAll((point) => point.X < columns && point.Y < rows && point.X >= 0 && point.Y >= 0);
        };
        Func<List<Point>, BrokenImagePiece> getBreakingPiece = (adjacentPoints) => {
            foreach (Point point in adjacentPoints) {
                BrokenImagePiece p = pieces[point.X + point.Y * columns];
                // Only a broken piece whose breakWait has run out spreads. A piece that began
                // breaking this frame still has 0.02 to 0.04 s left, so the break moves outward
                // one step every few frames rather than all at once in a single pass.
                if (p.broken && p.breakWait <= 0) {
                    return p;
                }
            }
            return null;
        };
        while (!pieces.TrueForAll((x) => x.broken)) {
            for (int i = 0; i < pieces.Count; i++) {
                BrokenImagePiece piece = pieces[i];
                if (!piece.broken) {
                    // Get a list of the 4 adjacent pieces (if any)
                    List<Point> adjacentPoints = getAdjacentPoints(i);
                    BrokenImagePiece brokenPiece = getBreakingPiece(adjacentPoints);
                    if (brokenPiece != null) {
                        piece.BeginBreak();
                    }
                }
            }
            // Waits one frame before scanning again; the routine ends once every piece is broken.
            yield return null;
        }
    }

    public override void Render() {
        base.Render();
        Color color = Color.Black;
        if (music != null) {
            FMOD.RESULT result = music.getPlaybackState(out PLAYBACK_STATE playbackState);
            // A stopped event gives purple; if the state query fails, the time-based branch below
            // is used.
            bool done = result == FMOD.RESULT.OK && playbackState == PLAYBACK_STATE.STOPPED;
            if (done) {
                color = Color.Purple;
            } else {
                int time = ZalrotraHelper.ZalrotraHelper.GetMusicTime(music);
                // The fade covers two section lengths before musicStartEnd, from 20572 to 28800.
                // At time 24686 the percentage is 0.5; it falls from 1 to 0, so the lerp moves
                // from black to purple.
                if (time < musicStartEnd - (musicSectionLength * 2)) {
                    color = Color.Black;
                } else if (time < musicStartEnd) {
                    float percentage = (float)(musicStartEnd - time) / (musicSectionLength * 2);
                    color = Color.Lerp(Color.Purple, Color.Black, percentage);
                } else {
                    color = Color.Purple;
                }
            }
        }
        if (!hasBeenPurple && color != Color.Black) {
            hasBeenPurple = true;
        }
        if (color == Color.Black && hasBeenPurple) {
            color = Color.Purple;  
        }
        Draw.Rect(0f, 0f, 1920f, 1080f, color);
    }

    public override void OnBegin(Level level) {
        player = level.Tracker.GetEntity<Player>();
        player.StateMachine.State = Player.StDummy;
        level.PauseLock = true;
        Add(new Coroutine(Cutscene(level)));
    }

    /// <summary>
    /// Music times in the units GetMusicTime returns: musicStartEnd is where breaking begins, and
    /// musicSectionLength is the span each image gets.
    /// </summary>
    static int musicStartEnd = 28800;
    static int musicSectionLength = 4114;

    private IEnumerator Cutscene(Level level) {
        player.StateMachine.Locked = true;
        player.ForceCameraUpdate = true;
        // The music and dialog wait until the player has landed.
        while (!player.OnGround()) {
            yield return null;
        }
        music = Audio.Play("event:/zalrotras_dsides/end_of_the_universe");
        yield return 4f;

        // Show textbox
        Textbox textbox = new Textbox("zalrotras_dsides_finale_hocneferis_2");
        Engine.Scene.Add(textbox);
        while (textbox.Opened) {
            // The non-public autoPressContinue field, looked up through FenviZo.getField, is set
            // every frame so the dialog advances without input.
            FenviZo.getField(textbox, "autoPressContinue").SetValue(textbox, true);
            yield return null;
        }

        int sectionEnd = musicStartEnd;

        // The pictures only start breaking once the music reaches musicStartEnd.
        while (ZalrotraHelper.ZalrotraHelper.GetMusicTime(music) < musicStartEnd) {
            yield return null;
        }

        // Wait for the pieces to be fully broken
        for (int textureIndex = 0; textureIndex < textures.Count; textureIndex++) {
            // Deadline for this image: 28800 + 4114 = 32914 for the first, and with four images
            // the last ends at 45256.
            sectionEnd += musicSectionLength;
            // Yielding the nested routine holds Cutscene until every piece of this image is
            // broken.
            yield return DisintegrationRoutine(textures[textureIndex]);
            while (ZalrotraHelper.ZalrotraHelper.GetMusicTime(music) < sectionEnd) {
                yield return null;
            }
            // Pieces of the last image are kept in the level.
            if (textureIndex < textures.Count - 1) {
                foreach (BrokenImagePiece piece in pieces) {
                    level.Remove(piece);
                }
            }
        }

        yield return 5f;
        EndCutscene(level);
    }

    public override void OnEnd(Level level) {
        player.StateMachine.Locked = false;
        player.ForceCameraUpdate = false;
        player.Depth = 0;
        player.Active = true;
        player.Visible = true;
        player.StateMachine.State = Player.StNormal;
        // Rounds the player's position to whole pixels.
        player.X = (int)player.X;
        player.Y = (int)player.Y;
        level.PauseLock = false;
        level.Camera.Position = player.CameraTarget;
        if (music != null) Audio.Stop(music);
        ZalrotraHelper.ZalrotraHelper.Teleport(level, player, "c09r01b", new Vector2(152, 136), Player.IntroTypes.None);
        FenviZo.SetLevelFlag(level, HocNeFerisEndingEvent.flag, true);
    }

    #region Breaking Pieces of Image

    /// <summary>
    /// One square fragment of an image. It holds still while unbroken, then waits breakWait and
    /// slides away.
    /// </summary>
    public class BrokenImagePiece : Entity {

        /// <summary>
        /// Separate from Entity.Position; Render draws the fragment here in HUD space.
        /// </summary>
        public Vector2 position;
        public MTexture image;
        public Vector2 speed;
        public float breakWait = 0f;
        public bool broken = false;

        public BrokenImagePiece(MTexture tex, Vector2 position) {
            image = tex;
            this.position = position;
            Depth = -10000;
            Tag = Tags.HUD;
        }
        
        public void BeginBreak() {
            broken = true;
            // Waits 0.02 to 0.04 s, then moves 8 pixels per update in a random direction; both
            // components are non-negative, so fragments drift right and down.
            breakWait = 0.02f + Calc.Random.NextFloat() * 0.02f;
            speed = new Vector2(Calc.Random.NextFloat(), Calc.Random.NextFloat());
            speed = speed.SafeNormalize();
            speed *= 8f;
        }

        public override void Update() {
            if (broken) {
                if (breakWait > 0f) {
                    breakWait = Calc.Max(breakWait - Engine.DeltaTime, 0f); 
                } else {
                    position += speed;
                }
            }
        }

        public override void Render() {
            base.Render();
            image.Draw(position);
        }
    }

    #endregion

}
