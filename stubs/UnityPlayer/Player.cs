// Stand-in for the Unity player: starts the game as the player would and drives it with typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityPlayer
{
    /// <summary>
    /// The host: Start makes the default scene's Main Camera and calls the game's [RuntimeInitializeOnLoadMethod]
    /// methods in Unity's order; Run carries out one command line (frames, wait, click, type, submit, key,
    /// clickat, scroll, dump, quit), writes what it prints to the output and returns it.
    /// </summary>
    public class Player
    {
        private static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad
        };

        private static readonly Regex Tag = new Regex("<[^<>]+>");

        private readonly TextWriter output;
        private bool quitCommand;

        public Player(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>True after a quit command or once the game asked Application.Quit.</summary>
        public bool HasQuit
        {
            get { return quitCommand || Application.StandInQuitRequested; }
        }

        /// <summary>Starts the game fresh: engine reset, Main Camera, then the load methods around the (empty) scene.</summary>
        public void Start()
        {
            // The game's thread is the player's own: awaits in scripts resume in the frame, on Unity's context,
            // not on a caller's (a test runner's) or on the thread pool.
            System.Threading.SynchronizationContext.SetSynchronizationContext(UnitySynchronizationContext.Main);
            EngineLoop.Reset();
            quitCommand = false;

            List<(MethodInfo method, RuntimeInitializeLoadType when)> loads = LoadMethods(Assembly.Load("NorsaVia"));
            foreach (RuntimeInitializeLoadType when in BeforeScene) Call(loads, when);

            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 1f, -10f);
            cam.AddComponent<Camera>();

            Call(loads, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Reads commands until the input ends or the game quits.</summary>
        public void RunAll(TextReader input)
        {
            string line;
            while (!HasQuit && (line = input.ReadLine()) != null)
            {
                Run(line);
            }
        }

        /// <summary>Carries out one command line; returns what it printed.</summary>
        public string Run(string line)
        {
            StringBuilder printed = new StringBuilder();
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#")) return "";
            int sp = text.IndexOf(' ');
            string cmd = (sp < 0 ? text : text.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : text.Substring(sp + 1).Trim();
            try
            {
                switch (cmd)
                {
                    case "frames": Frames(ParseInt(rest, 1)); break;
                    case "wait": Frames(Mathf.CeilToInt(ParseFloat(rest, 0f) * 60f)); break;
                    case "click": Click(rest, printed); break;
                    case "type": TypeText(rest, printed); break;
                    case "submit": Submit(rest, printed); break;
                    case "key": Key(rest, printed); break;
                    case "clickat": ClickAt(rest, printed); break;
                    case "scroll": Scroll(rest, printed); break;
                    case "dump": Dump(rest, printed); break;
                    case "quit": quitCommand = true; EngineLoop.Quit(); break;
                    default: printed.AppendLine("unknown command: " + cmd); break;
                }
            }
            catch (Exception ex)
            {
                printed.AppendLine(cmd + " failed: " + ex.Message);
            }
            output.Write(printed.ToString());
            output.Flush();
            return printed.ToString();
        }

        // ---------------------------------------------------------------- start

        private static List<(MethodInfo, RuntimeInitializeLoadType)> LoadMethods(Assembly game)
        {
            Type[] types;
            try
            {
                types = game.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            List<(MethodInfo, RuntimeInitializeLoadType)> found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((m, a.loadType));
                }
            }
            return found;
        }

        private static void Call(List<(MethodInfo method, RuntimeInitializeLoadType when)> loads, RuntimeInitializeLoadType when)
        {
            foreach (var load in loads)
            {
                if (load.when != when) continue;
                try
                {
                    load.method.Invoke(null, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex);
                }
            }
        }

        // ---------------------------------------------------------------- commands

        private static void Frames(int n)
        {
            for (int i = 0; i < n && !Application.StandInQuitRequested; i++) EngineLoop.RunFrame();
        }

        /// <summary>
        /// The pointer events of a click on the target, bubbling as the standalone module sends them, then a frame;
        /// with no such object, a click on the IMGUI button showing the target in that frame's OnGUI pass.
        /// </summary>
        private void Click(string target, StringBuilder printed)
        {
            GameObject go = Find(Unquote(target));
            if (go == null)
            {
                GUI.StandInClick(Unquote(target));
                EngineLoop.RunFrame();
                if (!GUI.StandInClickTaken) printed.AppendLine("not found: " + target);
                return;
            }
            EventSystem es = EventSystem.current;
            PointerEventData p = new PointerEventData(es)
            {
                position = ScreenCentre(go),
                button = PointerEventData.InputButton.Left,
                clickCount = 1,
                eligibleForClick = true
            };
            p.pressPosition = p.position;
            p.pointerCurrentRaycast = new RaycastResult { gameObject = go, screenPosition = p.position };
            p.pointerPressRaycast = p.pointerCurrentRaycast;

            p.pointerEnter = go;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, p, ExecuteEvents.pointerEnterHandler);
            }
            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject)
            {
                es.SetSelectedGameObject(null, p);
            }
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(go, p, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            p.pointerPress = pressed;
            p.rawPointerPress = go;
            ExecuteEvents.Execute(pressed, p, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (pressed != null && pressed == clickHandler)
            {
                ExecuteEvents.Execute(clickHandler, p, ExecuteEvents.pointerClickHandler);
            }
            else
            {
                printed.AppendLine("nothing to click: " + target);
            }
            EngineLoop.RunFrame();
        }

        /// <summary>Focuses the input field and types the text one character at a time, then a frame.</summary>
        private void TypeText(string args, StringBuilder printed)
        {
            string value;
            string target = SplitTarget(args, out value);
            TMP_InputField field = FindInput(target, printed);
            if (field == null) return;
            Focus(field);
            foreach (char c in value) field.Append(c);
            EngineLoop.RunFrame();
        }

        /// <summary>Enter in the input field: onSubmit and onEndEdit, then a frame.</summary>
        private void Submit(string target, StringBuilder printed)
        {
            TMP_InputField field = FindInput(Unquote(target), printed);
            if (field == null) return;
            Focus(field);
            field.Submit();
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Presses and releases a key over two frames; "Ctrl+Enter" holds the modifiers (Ctrl, Shift, Alt, Cmd) for the
        /// frame in which the last key goes down.
        /// </summary>
        private void Key(string name, StringBuilder printed)
        {
            string[] names = name.Trim().Split('+');
            KeyCode[] keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!KeyNamed(names[i].Trim(), out keys[i]))
                {
                    printed.AppendLine("unknown key: " + name);
                    return;
                }
            }
            foreach (KeyCode k in keys) Input.StandInPressKey(k);
            EngineLoop.RunFrame();
            for (int i = keys.Length - 1; i >= 0; i--) Input.StandInReleaseKey(keys[i]);
            EngineLoop.RunFrame();
        }

        private static bool KeyNamed(string name, out KeyCode k)
        {
            switch (name.ToLowerInvariant())
            {
                case "ctrl": k = KeyCode.LeftControl; return true;
                case "shift": k = KeyCode.LeftShift; return true;
                case "alt": k = KeyCode.LeftAlt; return true;
                case "cmd": k = KeyCode.LeftCommand; return true;
                case "enter": k = KeyCode.Return; return true;
            }
            return Enum.TryParse(name, true, out k);
        }

        /// <summary>Moves the mouse to the point (a frame), presses (a frame) and releases (a frame) the button.</summary>
        private void ClickAt(string args, StringBuilder printed)
        {
            string[] parts = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float x, y;
            if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                printed.AppendLine("usage: clickat X Y [BUTTON]");
                return;
            }
            int button = parts.Length > 2 ? ParseInt(parts[2], 0) : 0;
            Input.StandInSetMouse(new Vector3(x, y, 0f));
            EngineLoop.RunFrame();
            Input.StandInPressMouse(button);
            EngineLoop.RunFrame();
            Input.StandInReleaseMouse(button);
            EngineLoop.RunFrame();
        }

        /// <summary>A scroll event of DELTA wheel steps over the target (bubbling to its scroll handler), then a frame.</summary>
        private void Scroll(string args, StringBuilder printed)
        {
            int sp = args.LastIndexOf(' ');
            float delta;
            if (sp < 0 || !float.TryParse(args.Substring(sp + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out delta))
            {
                printed.AppendLine("usage: scroll TARGET DELTA");
                return;
            }
            string target = Unquote(args.Substring(0, sp).Trim());
            GameObject go = Find(target);
            if (go == null)
            {
                printed.AppendLine("not found: " + target);
                return;
            }
            PointerEventData p = new PointerEventData(EventSystem.current) { position = ScreenCentre(go), scrollDelta = new Vector2(0f, delta) };
            if (ExecuteEvents.ExecuteHierarchy(go, p, ExecuteEvents.scrollHandler) == null)
            {
                printed.AppendLine("nothing to scroll: " + target);
            }
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// The active objects under the target, or under every root canvas (the scene's roots when there is no canvas),
        /// one a line, indented by depth, with texts, input values, toggle states and whether each control is interactable.
        /// </summary>
        private void Dump(string target, StringBuilder printed)
        {
            if (target.Length > 0)
            {
                GameObject go = Find(Unquote(target));
                if (go == null)
                {
                    printed.AppendLine("not found: " + target);
                    return;
                }
                DumpTree(go.transform, 0, printed);
                return;
            }
            bool any = false;
            foreach (Canvas c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
            {
                if (!c.isRootCanvas) continue;
                DumpTree(c.transform, 0, printed);
                any = true;
            }
            if (any) return;
            // No canvas yet: the scene's root objects stand in for it.
            foreach (GameObject root in Roots()) DumpTree(root.transform, 0, printed);
        }

        private static void DumpTree(Transform t, int depth, StringBuilder printed)
        {
            if (!t.gameObject.activeInHierarchy) return;
            printed.Append(new string(' ', depth * 2)).Append(t.name);
            TMP_InputField input = t.GetComponent<TMP_InputField>();
            if (input != null) printed.Append(" input=").Append(Quote(input.text));
            TMP_Text label = t.GetComponent<TMP_Text>();
            if (label != null && label.enabled) printed.Append(" text=").Append(Quote(label.text));
            Toggle toggle = t.GetComponent<Toggle>();
            if (toggle != null) printed.Append(" toggle=").Append(toggle.isOn ? "on" : "off");
            Slider slider = t.GetComponent<Slider>();
            if (slider != null) printed.Append(" value=").Append(slider.value.ToString("0.###", CultureInfo.InvariantCulture));
            Selectable sel = t.GetComponent<Selectable>();
            if (sel != null) printed.Append(sel.IsInteractable() ? " [interactable]" : " [not interactable]");
            printed.AppendLine();
            for (int i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), depth + 1, printed);
        }

        // ---------------------------------------------------------------- targets

        /// <summary>
        /// The first active object (roots in scene order, then depth first) whose hierarchy path ends with the
        /// target; failing that, the first that shows the target as its text.
        /// </summary>
        private static GameObject Find(string target)
        {
            if (string.IsNullOrEmpty(target)) return null;
            List<Transform> all = new List<Transform>();
            foreach (GameObject root in Roots()) Walk(root.transform, all);
            foreach (Transform t in all)
            {
                string path = Path(t);
                if (path == target || path.EndsWith("/" + target, StringComparison.Ordinal)) return t.gameObject;
            }
            foreach (Transform t in all)
            {
                TMP_Text label = t.GetComponent<TMP_Text>();
                if (label != null && label.enabled && Shown(label.text) == target) return t.gameObject;
            }
            return null;
        }

        private static IEnumerable<GameObject> Roots()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.InstanceID))
            {
                if (t.parent == null && t.gameObject.activeInHierarchy) roots.Add(t.gameObject);
            }
            return roots;
        }

        private static void Walk(Transform t, List<Transform> all)
        {
            if (!t.gameObject.activeInHierarchy) return;
            all.Add(t);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), all);
        }

        private static string Path(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        private static string Shown(string text)
        {
            return text == null ? "" : Tag.Replace(text, "").Trim();
        }

        private static TMP_InputField FindInput(string target, StringBuilder printed)
        {
            GameObject go = Find(target);
            TMP_InputField field = go == null ? null
                : go.GetComponentInParent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>();
            if (field == null) printed.AppendLine((go == null ? "not found: " : "no input field: ") + target);
            return field;
        }

        /// <summary>Selects and focuses the field as a click on it would.</summary>
        private static void Focus(TMP_InputField field)
        {
            if (field.isFocused) return;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
        }

        /// <summary>Where the object's rect centre is on screen (screen pixels under a screen-space canvas).</summary>
        private static Vector2 ScreenCentre(GameObject go)
        {
            RectTransform rt = go.transform as RectTransform;
            if (rt == null) return Vector2.zero;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 centre = (corners[0] + corners[2]) * 0.5f;
            Canvas canvas = go.GetComponentInParent<Canvas>();
            if (canvas != null && canvas.rootCanvasMode == RenderMode.WorldSpace)
            {
                Camera cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
                if (cam != null) return RectTransformUtility.WorldToScreenPoint(cam, centre);
            }
            return new Vector2(centre.x, centre.y);
        }

        // ---------------------------------------------------------------- parsing

        /// <summary>Splits "TARGET REST" where TARGET is one word or a "quoted phrase".</summary>
        private static string SplitTarget(string args, out string rest)
        {
            args = args.Trim();
            if (args.StartsWith("\""))
            {
                int close = args.IndexOf('"', 1);
                if (close > 0)
                {
                    rest = args.Substring(close + 1).TrimStart();
                    return args.Substring(1, close - 1);
                }
            }
            int sp = args.IndexOf(' ');
            rest = sp < 0 ? "" : args.Substring(sp + 1);
            return sp < 0 ? args : args.Substring(0, sp);
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        private static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }

        private static int ParseInt(string s, int fallback)
        {
            int v;
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        private static float ParseFloat(string s, float fallback)
        {
            float v;
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }
}
