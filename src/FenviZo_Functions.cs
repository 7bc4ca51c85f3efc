/*
 * Static helpers shared by the mod's cutscenes and entities. They queue cutscenes once per room,
 * freeze the player for a cutscene and hand control back, and read and write per-room session
 * flags. They also reach non-public fields and methods through reflection. A room flag is stored
 * as a session flag named flag + "__" + room name, so the same flag is independent in each room.
 */
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod.FenviZo
{
    partial class FenviZo
    {

        /// <summary>
        /// Adds the cutscene at most once per room and flag pair, then marks that pair so
        /// re-entering the room does not replay it. A null flag adds it every time.
        /// </summary>
        public static void AddCutscene(Level level, CutsceneEntity cutscene, String flag)
        {
            if (flag == null) { level.Add(cutscene); return; }
            if (!CheckLevelFlag(level, flag))
            {
                level.Add(cutscene);
                SetLevelFlag(level, flag);
            }
        }

        /// <summary>
        /// Stops all motion and puts the player in a locked dummy state with auto-animation and
        /// gravity on. The lock stops other code from changing the state until it is released.
        /// </summary>
        public static void CutsceneDummify(Player player)
        {
            player.Speed = Vector2.Zero;
            player.LiftSpeed = Vector2.Zero;
            player.StateMachine.State = Player.StDummy;
            player.AutoJump = false;
            player.AutoJumpTimer = 0.0f;
            player.DummyAutoAnimate = true;
            player.DummyGravity = true;
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
        }

        /// <summary>
        /// Undoes CutsceneDummify, snaps the player to whole pixels, and moves the camera straight
        /// to its target. It then sets the room flag.
        /// </summary>
        public static void CutsceneCleanup(Level level, Player player, String flag)
        {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.Camera.Position = player.CameraTarget;
            SetLevelFlag(level, flag);
        }

        public static bool CheckFWG()
        {
            // True when the save has strawberry 449 of room "a-00" in area 10.
            return SaveData.Instance.CheckStrawberry(new AreaKey(10), new EntityID("a-00", 449));
        }

        public static bool CheckLevelFlag(Level level, String flag)
        {
            // For example, flag "X" in room "c07r03" is read as session flag "X__c07r03".
            return level.Session.GetFlag(flag + "__" + level.Session.Level);
        }

        public static void SetLevelFlag(Level level, String flag, bool setTo = true)
        {
            // Passing setTo false clears the room flag.
            level.Session.SetFlag(flag + "__" + level.Session.Level, setTo);
        }

        public static void SimulateDash(Scene scene, Vector2 dashDir)
        {
            // Calls OnDash on each tracked DashListener with the given direction, without any real
            // dash. Listeners with no handler are skipped.
            foreach (DashListener component in scene.Tracker.GetComponents<DashListener>())
                component.OnDash?.Invoke(dashDir);
        }

        public static List<T> entitiesOfType<T>(Scene s) where T : Entity
        {
            return s.Entities.FindAll<T>();
        }

        public static float Mod(float x, float m)
        {
            // For positive m the result is always in [0, m), unlike %. For example, Mod(-1, 4) =
            // (-1 % 4 + 4) % 4 = 3.
            return (x % m + m) % m;
        }

        public static FieldInfo getField(object o, String fieldname)
        {
            // Searches instance fields of the runtime type, public or not. Private fields declared
            // on a base class are not found.
            return o.GetType().GetField(fieldname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static object getFieldValue(object o, String fieldname)
        {
            return o.GetType().GetField(fieldname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);
        }

        public static object runMethod(object o, String methodname, object[] args)
        {
            // Searches only non-public instance methods, so a public method of that name is not
            // found.
            return o.GetType()
                .GetMethod(methodname, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }
    }
}
