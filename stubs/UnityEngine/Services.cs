// Stand-in of the Unity engine (not Unity itself): console, clock, screen, files, input and gizmos.
// The player (stubs/UnityPlayer) sets the input and reads what was drawn through Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public static class Time {
        /// <summary>
        /// The frame time is fixed at 0.1 seconds; Unity gives the measured time of the last frame.
        /// </summary>
        public static float deltaTime { get { return 0.1f; } }
    }

    public static class SleepTimeout {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen {
        /// <summary>
        /// The screen is fixed at 1024 by 768; Unity reports the real window or display size.
        /// </summary>
        public static int width { get { return 1024; } }
        public static int height { get { return 768; } }
        public static int sleepTimeout { get; set; }
    }

    public static class Application {
        public static string dataPath { get { return Directory.GetCurrentDirectory(); } }
        public static void Quit() { Host.QuitRequested = true; }
    }

    // Reads a local file at once; a missing file gives an error and no bytes.
    public class WWW {
        public string url { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return true; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }

        public WWW(string url) {
            this.url = url;
            bytes = new byte[0];
            try {
                bytes = File.ReadAllBytes(url.StartsWith("file://") ? url.Substring(7) : url);
            } catch (Exception e) {
                error = e.Message;
            }
        }
    }

    // No physics engine stands behind it: no ray hits anything.
    public static class Physics {
        public static bool Raycast(Ray ray, out RaycastHit hit) {
            hit = new RaycastHit();
            return false;
        }
    }

    public static class Gizmos {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { Host.GizmoLines.Add("line " + color + " " + from + " -> " + to); }
        public static void DrawSphere(Vector3 center, float radius) { Host.GizmoLines.Add("sphere " + color + " " + center + " r=" + radius); }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input {
        internal static readonly bool[] down = new bool[3], up = new bool[3];
        internal static float wheel;
        internal static readonly HashSet<string> keys = new HashSet<string>();
        internal static Touch[] touches = new Touch[0];

        public static Vector3 mousePosition { get; internal set; }
        public static int touchCount { get { return touches.Length; } }
        public static Touch GetTouch(int i) { return touches[i]; }
        public static bool GetMouseButtonDown(int b) { return down[b]; }
        public static bool GetMouseButtonUp(int b) { return up[b]; }
        public static bool GetKey(string name) { return keys.Contains(name.ToLowerInvariant()); }
        /// <summary>
        /// Only the scroll wheel axis is fed, and every other name reads 0 here; Unity reads the
        /// configured axis and throws for a name that is not set up.
        /// </summary>
        public static float GetAxis(string name) { return name == "Mouse ScrollWheel" ? wheel : 0; }
    }
}
