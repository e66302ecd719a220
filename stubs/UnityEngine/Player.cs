// Stand-in of the Unity engine: the frame loop. Each frame runs Start (once, before a component's
// first Update), Update, the coroutines, LateUpdate and OnGUI, then shows the screen as text with
// one "world:" line of the objects the main camera sees. Commands drive it as a player would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public AsyncOperation Wait;
        }

        static readonly List<Routine> Routines = new List<Routine>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double _last;

        /// The screen of the last frame.
        public static string Shown { get; private set; } = "";

        /// An empty scene, for tests.
        public static void Reset()
        {
            foreach (var go in GameObject.Scene.ToArray()) Object.Destroy(go);
            Routines.Clear();
            GUILayout.Clear();
            Input.Key = KeyCode.None;
            Input.Button = -1;
            Input.mousePosition = default;
            Application.QuitAsked = false;
            Time.time = 0f;
            Shown = "";
        }

        internal static void StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Owner = owner };
            r.Stack.Push(routine);
            if (Step(r)) Routines.Add(r);
        }

        /// Runs a coroutine up to its next wait; false once it has ended.
        static bool Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                if (r.Wait != null)
                {
                    if (!r.Wait.isDone) return true;
                    r.Wait = null;
                }
                var top = r.Stack.Peek();
                try
                {
                    if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{r.Owner.GetType().Name} coroutine: {e}");
                    return false;
                }
                // Only a nested IEnumerator and an AsyncOperation are waited on here. Any other
                // yielded value resumes on the next frame. Unity instead waits out a
                // WaitForSeconds or WaitForEndOfFrame.
                if (top.Current is IEnumerator nested) r.Stack.Push(nested);
                else if (top.Current is AsyncOperation op) r.Wait = op;
                else return true;
            }
            return false;
        }

        static MonoBehaviour[] Behaviours() =>
            GameObject.Scene.Where(go => go.activeSelf).SelectMany(go => go.Components).OfType<MonoBehaviour>().ToArray();

        static void Each(string message)
        {
            foreach (var mb in Behaviours())
                if (!mb.destroyed && mb.gameObject.activeSelf)
                {
                    if (message == "OnGUI") { GUI.enabled = true; GUI.color = Color.white; }
                    mb.Call(message);
                }
        }

        public static void Frame()
        {
            Thread.Sleep(15);
            double now = Clock.Elapsed.TotalSeconds;
            // Each frame sleeps a fixed 15 ms, then caps deltaTime at 0.1 s. Unity's default
            // Time.maximumDeltaTime is a third of a second.
            Time.deltaTime = (float)Math.Min(now - _last, 0.1);
            _last = now;
            Time.time += Time.deltaTime;

            foreach (var mb in Behaviours())
                if (!mb.started) { mb.started = true; mb.Call("Start"); }
            Each("Update");
            foreach (var r in Routines.ToArray())
                if (r.Owner.destroyed || !Step(r)) Routines.Remove(r);
            Each("LateUpdate");
            GUILayout.BeginFrame();
            Each("OnGUI");
            GUILayout.Lines.Add("world: " + string.Join(" · ", Seen()));
            Shown = string.Join("\n", GUILayout.Lines).Trim('\n');

            GUILayout.Click = null;
            GUILayout.Sets.Clear();
            Input.Key = KeyCode.None;
            Input.Button = -1;
        }

        static IEnumerable<string> Seen()
        {
            var cam = Camera.main;
            if (cam == null) yield break;
            foreach (var go in GameObject.Scene.ToArray())
            {
                if (!go.activeSelf || go.GetComponent<Renderer>() == null) continue;
                var p = cam.WorldToScreenPoint(go.transform.position);
                if (p.z > 0f && p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height)
                    yield return FormattableString.Invariant($"{go.name} @ {p.x:0},{p.y:0}");
            }
        }

        /// Runs frames until the screen shows the text; false when the time runs out.
        public static bool Until(string text, float seconds)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            do Frame(); while (!Shown.Contains(text) && Clock.Elapsed.TotalSeconds < end);
            return Shown.Contains(text);
        }

        /// One command: key NAME · click TEXT · set N VALUE · mouse X Y [B] · wait SECONDS · until TEXT.
        /// False when the command is not understood or an until is not met.
        public static bool Do(string command)
        {
            var parts = command.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            var inv = CultureInfo.InvariantCulture;
            switch (parts[0])
            {
                case "key":
                    if (!Enum.TryParse(arg, true, out KeyCode key)) return false;
                    Input.Key = key;
                    break;
                case "click":
                    GUILayout.Press(arg);
                    break;
                case "set":
                    var nv = arg.Split(' ', 2);
                    if (nv.Length < 2 || !int.TryParse(nv[0], out var n)) return false;
                    GUILayout.Sets[n] = nv[1];
                    break;
                case "mouse":
                    var m = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (m.Length < 2 || !float.TryParse(m[0], NumberStyles.Float, inv, out var x)
                        || !float.TryParse(m[1], NumberStyles.Float, inv, out var y)) return false;
                    Input.mousePosition = new Vector3(x, y, 0f);
                    Input.Button = m.Length > 2 && int.TryParse(m[2], out var b) ? b : 0;
                    break;
                case "wait":
                    if (!float.TryParse(arg, NumberStyles.Float, inv, out var s)) return false;
                    double end = Clock.Elapsed.TotalSeconds + s;
                    do Frame(); while (Clock.Elapsed.TotalSeconds < end);
                    return true;
                case "until":
                    return Until(arg, 10f);
                default:
                    return false;
            }
            Frame();
            return true;
        }

        /// One command a line, the screen printed after each; ends at the end of input, quit or Application.Quit.
        public static void Run(TextReader input, TextWriter output)
        {
            Frame();
            output.WriteLine(Shown);
            string line;
            while (!Application.QuitAsked && (line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0) continue;
                if (!Do(line)) output.WriteLine("? " + line);
                output.WriteLine("----");
                output.WriteLine(Shown);
            }
        }
    }
}
