// The player: a stand-in of the Unity host (not Unity itself). It makes the scene that the Unity
// project holds (the "Plant" object with the Plant behaviour, the main camera with MouseController),
// runs frames, and feeds the user's mouse, touches and keys from standard input, one command a line
// (see the README). `show`, `scene` and `gizmos NAME` print what a user would see.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

static class Program {
    static int Main() {
        new GameObject("Plant").AddComponent<Plant>();
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<MouseController>();
        camera.transform.position = new Vector3(0, 500, -2000);
        camera.transform.LookAt(new Vector3(0, 0, 0));

        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null) {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            float[] n = w.Skip(1).Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0).ToArray();
            switch (w[0]) {
                case "quit": return 0;
                case "frames": for (int i = 0; i < (int)n[0] && !Host.QuitRequested; i++) Host.Frame(); break;
                case "click":
                    Host.Mouse(n[0], n[1]); Host.Button(0, true); Host.Frame();
                    Host.Button(0, false); Host.Frame();
                    break;
                case "press": Host.Mouse(n[1], n[2]); Host.Button((int)n[0], true); Host.Frame(); break;
                case "release": Host.Mouse(n[1], n[2]); Host.Button((int)n[0], false); Host.Frame(); break;
                case "move": Host.Mouse(n[0], n[1]); Host.Frame(); break;
                case "wheel": Host.Wheel(n[0]); Host.Frame(); break;
                case "touch": case "touch2": Host.Touches(n); Host.Frame(); break;
                case "key": Host.Key(w[1]); Host.Frame(); break;
                case "show": foreach (string d in Host.Drawn) Console.WriteLine(d); break;
                case "scene": PrintScene(); break;
                case "gizmos":
                    Host.DrawGizmos(w[1]);
                    foreach (string g in Host.GizmoLines) Console.WriteLine(g);
                    break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
        return 0;
    }

    static void PrintScene() {
        foreach (GameObject g in UnityEngine.Object.FindObjectsOfType(typeof(GameObject))) {
            string pose = " pos " + g.transform.position + " rot " + g.transform.rotation;
            Renderer r = g.GetComponent<Renderer>();
            string color = " color " + (r == null ? "none" : r.material.color.ToString());
            if (g.GetComponent<KineNode>() != null) Console.WriteLine("node " + g.name + pose);
            if (g.GetComponent<Shape>() != null) Console.WriteLine("shape " + g.name + " (" + g.GetComponent<Shape>().mAbsName + ")" + pose + color);
            if (g.GetComponent<SubShape>() != null) Console.WriteLine("subshape " + g.transform.parent.name + "/" + g.name + pose + color);
        }
        Camera c = Camera.main;
        Console.WriteLine("camera pos " + c.transform.position + " rot " + c.transform.rotation + " fov " + c.fieldOfView.ToString("0.###", CultureInfo.InvariantCulture));
    }
}
