// Stand-in of the Unity engine (not Unity itself): the host's side, used by the player
// (stubs/UnityPlayer). It sends the messages of a frame as Unity does, feeds the input and keeps
// what the frame drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public static class Host {
        public static readonly List<string> Drawn = new List<string>();
        public static readonly List<string> GizmoLines = new List<string>();
        public static Vector2? Click;
        public static bool QuitRequested;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Added(MonoBehaviour b) {
            behaviours.Add(b);
            Send(b, "Awake");
        }

        // A message is a method of that name, private or public; what it throws is printed and
        // the frame goes on.
        public static void Send(object target, string message) {
            MethodInfo m = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try {
                m.Invoke(target, null);
            } catch (TargetInvocationException e) {
                Console.WriteLine(e.InnerException);
            }
        }

        public static void Frame() {
            behaviours.RemoveAll(b => b.destroyed);
            List<MonoBehaviour> live = behaviours.ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started)) {
                b.started = true;
                if (!b.destroyed) Send(b, "Start");
            }
            foreach (MonoBehaviour b in live) if (!b.destroyed) Send(b, "Update");
            Drawn.Clear();
            GUI.BeginFrame();
            foreach (MonoBehaviour b in live) if (!b.destroyed) Send(b, "OnGUI");
            Array.Clear(Input.down, 0, 3);
            Array.Clear(Input.up, 0, 3);
            Input.wheel = 0;
            Input.keys.Clear();
            Input.touches = new Touch[0];
            Click = null;
        }

        // Points come top-left, as GUI rects do; Unity's mouse and touch points are bottom-left.
        public static void Mouse(float x, float y) { Input.mousePosition = new Vector3(x, Screen.height - y, 0); }

        public static void Button(int button, bool pressed) {
            (pressed ? Input.down : Input.up)[button] = true;
            if (!pressed && button == 0) Click = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        public static void Wheel(float delta) { Input.wheel = delta; }
        public static void Key(string name) { Input.keys.Add(name.ToLowerInvariant()); }

        public static void Touches(params float[] xydxdy) {
            Input.touches = new Touch[xydxdy.Length / 4];
            for (int i = 0; i < Input.touches.Length; i++) {
                float[] t = xydxdy.Skip(i * 4).Take(4).ToArray();
                Input.touches[i] = new Touch { position = new Vector2(t[0], Screen.height - t[1]), deltaPosition = new Vector2(t[2], -t[3]), phase = TouchPhase.Moved };
            }
        }

        // What the editor draws with the object of that name selected, and the other gizmos.
        public static void DrawGizmos(string selected) {
            GizmoLines.Clear();
            GameObject obj = GameObject.Find(selected);
            if (obj != null) foreach (MonoBehaviour b in obj.components.OfType<MonoBehaviour>()) Send(b, "OnDrawGizmosSelected");
            GizmoLines.Add("-- others");
            foreach (MonoBehaviour b in behaviours.Where(b => !b.destroyed)) Send(b, "OnDrawGizmos");
        }
    }
}
