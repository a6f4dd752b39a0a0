// The start: plays the Unity player's part for one device. It registers the scenes the scripts load, starts the
// first ones, runs the frame loop in real time and reads one user action a line from standard input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Firebase;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Vuforia;

namespace Example
{
    /// <summary>One device: `dotnet run --project example -- [device name] [--kit]`.</summary>
    public static class Program
    {
        /// <summary>Scene build indexes, as the scripts load them.</summary>
        public const int Boot = 0, Menu = 1, PlayerAR = 2, GMControl = 3, CreationKit = 4, KitMenu = 5;

        /// <summary>Starts a device and serves its screen until `quit` or the end of input.</summary>
        public static int Main(string[] _args)
        {
            // The first argument not starting with "--" names the device, and "device1" is used
            // when there is none; for example `-- --kit alice` gives device "alice" and starts on
            // the kit menu.
            string device = _args.FirstOrDefault(_a => !_a.StartsWith("--")) ?? "device1";
            string home = Environment.GetEnvironmentVariable("ARDENT_HOME") ?? Path.Combine(Path.GetTempPath(), "ardent");
            string log = Configure(home, device);
            Console.WriteLine($"Device '{device}' ({Application.persistentDataPath}); log in {log}. Type `help` for the commands.");
            Start(_args.Contains("--kit") ? KitMenu : Menu);

            // A background thread feeds standard input into this queue so that the frame loop
            // below keeps ticking while no line has been typed. CompleteAdding at end of input is
            // what makes IsCompleted true and ends the loop.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null)
                {
                    lines.Add(l);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Engine.RunFor(1f);
            Console.WriteLine(Screen());
            while (!Engine.QuitRequested)
            {
                // The wait for a line lasts at most one frame interval, in milliseconds (0.02 s
                // gives 20 ms), so Engine.Tick still runs about once a frame when the user is
                // idle.
                if (lines.TryTake(out string line, (int)(Engine.FrameInterval * 1000)))
                {
                    string reply = null;
                    // A null reply means `quit`. An empty reply prints only the screen.
                    Engine.Run(() => reply = Command(line.Trim()));
                    if (reply == null)
                    {
                        break;
                    }
                    // The engine runs for half a second before the screen is printed, so what the
                    // action started can show up in it.
                    Engine.RunFor(0.5f);
                    Console.WriteLine((reply.Length > 0 ? reply + "\n" : "") + Screen());
                }
                else if (lines.IsCompleted)
                {
                    break;
                }
                Engine.Tick();
            }
            Debug.Output?.Flush();
            return 0;
        }

        /// <summary>Points the stand-ins at this device's folder and the shared ones; returns the log file.</summary>
        public static string Configure(string _home, string _device)
        {
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // exists. Each device gets its own data folder, while the Firebase folder below is
            // shared by every device under the same home.
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(_home, "devices", _device)).FullName;
            FirebaseApp.DataFolder = Path.Combine(_home, "firebase");
            // Only the exact value "off" makes the device report no internet reachability.
            if (Environment.GetEnvironmentVariable("ARDENT_WIFI") == "off")
            {
                Application.internetReachability = NetworkReachability.NotReachable;
            }
            Content.Seed(_home);
            string log = Path.Combine(Application.persistentDataPath, "log.txt");
            // The log is opened in append mode, so runs of the same device add to one file, and
            // AutoFlush writes each line as it is logged.
            Debug.Output = new StreamWriter(log, true) { AutoFlush = true };
            return log;
        }

        /// <summary>Registers every scene and loads the boot scene with the given menu scene.</summary>
        public static void Start(int _menuScene)
        {
            // These indexes must match the Program constants, because the scripts load scenes by
            // number. Menu and KitMenu build the same menu scene with a different flag.
            SceneManager.Register(Boot, "Boot", BootScene.Build);
            SceneManager.Register(Menu, "MobileMenu", () => MenuScene.Build(false));
            SceneManager.Register(PlayerAR, "PlayerARView", PlayerScene.Build);
            SceneManager.Register(GMControl, "GMControl", GMScene.Build);
            SceneManager.Register(CreationKit, "CreationKit", KitScene.Build);
            SceneManager.Register(KitMenu, "CreationKitMenu", () => MenuScene.Build(true));
            // Both scenes are loaded additively, so the boot scene and the menu are live together.
            SceneManager.LoadScene(Boot, LoadSceneMode.Additive);
            SceneManager.LoadScene(_menuScene, LoadSceneMode.Additive);
        }

        #region Input

        /// <summary>
        /// Returned for any unknown verb.
        /// </summary>
        const string Help = "tap <button text or name> | type <field> <text> | pick <dropdown> <option> | toggle <name> | " +
                            "hover <name> | drag <item> <list> | marker <name> found|lost | cloud <metadata> <target> | " +
                            "wait <seconds> | screen | quit";

        /// <summary>Carries out one user action; returns what to say first, or null to quit.</summary>
        public static string Command(string _line)
        {
            // Only the first space splits, so `rest` keeps the spaces inside names and text.
            string[] words = _line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
            string rest = words.Length > 1 ? words[1] : "";
            switch (verb)
            {
                case "quit":
                    return null;
                case "":
                case "screen":
                    return "";
                case "wait":
                    // If parsing fails, s is 0 and RunFor gets no time.
                    float.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s);
                    // The wait case expects the calling thread to hold Engine.Gate, or
                    // Monitor.Exit throws. It gives the gate up while RunFor runs and takes it
                    // back in finally, so the caller's hold is restored even if RunFor throws.
                    Monitor.Exit(Engine.Gate);
                    try
                    {
                        Engine.RunFor(s);
                    }
                    finally
                    {
                        Monitor.Enter(Engine.Gate);
                    }
                    return "";
                case "tap":
                    // Buttons that are not interactable are filtered out before matching, so a
                    // disabled button with the right name reads as missing.
                    Button b = Find<Button>(rest, _b => _b.IsInteractable(), Label);
                    if (b == null)
                    {
                        return $"No button '{rest}' to tap.";
                    }
                    b.onClick.Invoke();
                    return "";
                case "type":
                    // Split can return a Dropdown. In that case this test fails and the reply says
                    // there is no such field.
                    return Split(rest, out string field, out string text) is InputField f ? Do(() => f.text = text) : $"No field '{field}'.";
                case "pick":
                    if (!(Split(rest, out string dropName, out string option) is Dropdown d))
                    {
                        return $"No dropdown '{dropName}'.";
                    }
                    // Option text must match exactly, including case.
                    int index = d.options.FindIndex(_o => _o.text == option);
                    return index < 0 ? $"No option '{option}' in {dropName}." : Do(() => d.value = index);
                case "toggle":
                    Toggle t = Find<Toggle>(rest, null, Label);
                    if (t != null)
                    {
                        // Assigning isOn, unlike the SetIsOnWithoutNotify used when building,
                        // notifies the toggle's listeners.
                        return Do(() => t.isOn = !t.isOn);
                    }
                    ExtensionsToggle e = Find<ExtensionsToggle>(rest, null, Label);
                    return e == null ? $"No toggle '{rest}'." : Do(() => e.IsOn = !e.IsOn);
                case "hover":
                    OnHover h = Find<OnHover>(rest, null, Label);
                    return h == null ? $"Nothing to hover named '{rest}'." : Do(h.OnPointerEnter);
                case "drag":
                    // The last word names the target list and everything before it names the item.
                    // For example, "drag Old sword Chest" drags "Old sword" into "Chest", which is
                    // why list names cannot contain spaces.
                    int cut = rest.LastIndexOf(' ');
                    ReorderableList list = cut < 0 ? null : Find<ReorderableList>(rest.Substring(cut + 1), null, null);
                    // An item must be a direct child of the Content of a ReorderableList on its
                    // grandparent. That source list, not the target, performs the Drag.
                    Transform item = cut < 0 ? null : Find<Transform>(rest.Substring(0, cut), _t => _t.parent != null && _t.parent.parent != null &&
                                                                            _t.parent.parent.GetComponent<ReorderableList>()?.Content == _t.parent, Label);
                    if (list == null || item == null)
                    {
                        return $"Can't drag '{rest}'.";
                    }
                    return item.parent.parent.GetComponent<ReorderableList>().Drag(item.gameObject, list) ? "" : "The drop was refused.";
                case "marker":
                    string[] m = rest.Split(' ');
                    // The marker counts as found unless the second word is exactly "lost", so a
                    // bare "marker X" shows it.
                    return $"{VuforiaBehaviour.ShowMarker(m[0], m.Length < 2 || m[1] != "lost")} target(s) saw it.";
                case "cloud":
                    string[] c = rest.Split(' ');
                    // When no target is given, the metadata doubles as the target name.
                    return $"{CloudRecoBehaviour.Recognise(c[0], c.Length > 1 ? c[1] : c[0])} handler(s) got it.";
                default:
                    return Help;
            }
        }

        static string Do(Action _action)
        {
            _action();
            return "";
        }

        /// <summary>Splits "name text" where the name is an active field or dropdown; returns that component.</summary>
        static Component Split(string _rest, out string _name, out string _text)
        {
            _name = _rest;
            _text = "";
            // The loop tries ever longer prefixes, up to each space, and stops at the first one
            // naming an active field or dropdown. For example, with a field "Player name", "Player
            // name Ann" yields text "Ann". With no match, the whole input becomes the name, with a
            // null result.
            for (int i = _rest.IndexOf(' '); ; i = _rest.IndexOf(' ', i + 1))
            {
                string name = i < 0 ? _rest : _rest.Substring(0, i);
                Component c = (Component)Find<InputField>(name, null, null) ?? Find<Dropdown>(name, null, null);
                if (c != null || i < 0)
                {
                    _name = name;
                    _text = i < 0 ? "" : _rest.Substring(i + 1);
                    return c;
                }
            }
        }

        /// <summary>The first active component of the type whose object name or label is the given text.</summary>
        static T Find<T>(string _name, Func<T, bool> _usable, Func<GameObject, string> _label) where T : Component
        {
            // The usable filter runs before matching, so rejected components never shadow an
            // acceptable one of the same name.
            var all = Engine.LiveObjects().Where(_g => _g.activeInHierarchy).SelectMany(_g => _g.GetComponents<T>())
                            .Where(_c => _usable == null || _usable(_c)).ToList();
            // An exact match on the object name or label wins over a case-insensitive one, and
            // within each pass the first in LiveObjects order wins.
            return all.FirstOrDefault(_c => _c.gameObject.name == _name || _label?.Invoke(_c.gameObject) == _name)
                   ?? all.FirstOrDefault(_c => string.Equals(_c.gameObject.name, _name, StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(_label?.Invoke(_c.gameObject), _name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The text of an object's own label (its first child Text).</summary>
        static string Label(GameObject _go)
        {
            // GetComponentsInChildren includes the object itself, so a Text object's label is its
            // own text. Line breaks become " / " to keep one element a line, and the result is
            // null when there is no Text.
            return _go.GetComponentsInChildren<Text>().FirstOrDefault()?.text.Replace("\n", " / ");
        }

        #endregion

        #region Screen

        /// <summary>The active UI of every loaded scene, one element a line.</summary>
        public static string Screen()
        {
            StringBuilder sb = new StringBuilder("----\n");
            // Only active root objects start a walk, and Print skips inactive children, so hidden
            // UI is never listed.
            foreach (GameObject root in Engine.LiveObjects().Where(_g => _g.transform.parent == null && _g.activeInHierarchy))
            {
                Print(root, 0, sb);
            }
            return sb.Append("----").ToString();
        }

        static void Print(GameObject _go, int _depth, StringBuilder _sb)
        {
            string pad = new string(' ', _depth * 2);
            string line = Describe(_go);
            if (line != null)
            {
                _sb.Append(pad).AppendLine(line);
                // Buttons, fields, dropdowns and toggles stop the walk here, because their line
                // already includes the child label.
                if (_go.GetComponent<Selectable>() != null || _go.GetComponent<ExtensionsToggle>() != null)
                {
                    return;
                }
            }
            else if (_go.transform.childCount > 0 && _go.GetComponentsInChildren<Graphic>().Length > 0)
            {
                _sb.Append(pad).Append(_go.name).AppendLine(":");
            }
            for (int i = 0; i < _go.transform.childCount; i++)
            {
                GameObject child = _go.transform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    Print(child, _depth + 1, _sb);
                }
            }
        }

        static string Describe(GameObject _go)
        {
            // The checks run in priority order. For example, a Button also carries an Image and a
            // child Text, but it is described only as a button.
            if (_go.GetComponent<Button>() is Button b)
            {
                // Any image colour other than plain white adds " *" to the line, and a
                // non-interactable button adds " (off)".
                bool marked = b.image != null && !b.image.color.Equals(Color.white);
                return $"[{Label(_go) ?? _go.name}]" + (b.interactable ? "" : " (off)") + (marked ? " *" : "");
            }
            if (_go.GetComponent<InputField>() is InputField f)
            {
                return $"{_go.name}: \"{f.text}\"" + (f.interactable ? "" : " (off)");
            }
            if (_go.GetComponent<Dropdown>() is Dropdown d)
            {
                // An out-of-range value shows as an empty choice instead of throwing.
                string chosen = d.value < d.options.Count ? d.options[d.value].text : "";
                return $"{_go.name}: <{chosen}> of {{{string.Join(" | ", d.options.Select(_o => _o.text))}}}";
            }
            if (_go.GetComponent<Toggle>() is Toggle t)
            {
                return $"({(t.isOn ? "x" : " ")}) {Label(_go) ?? _go.name}";
            }
            if (_go.GetComponent<ExtensionsToggle>() is ExtensionsToggle e)
            {
                return $"({(e.IsOn ? "x" : " ")}) {Label(_go) ?? _go.name}";
            }
            if (_go.GetComponent<Text>() is Text x)
            {
                // Empty text returns null, so an unfilled label adds no line of its own.
                return string.IsNullOrEmpty(x.text) ? null : $"\"{Label(_go)}\"";
            }
            if (_go.GetComponent<TrackableBehaviour>() is TrackableBehaviour m && m.CurrentStatus == TrackableBehaviour.Status.TRACKED)
            {
                // Only leaf descendants of a tracked marker are listed, which names the shown
                // objects rather than their containers.
                var shown = _go.GetComponentsInChildren<Transform>().Where(_t => _t != _go.transform && _t.childCount == 0);
                return $"marker {m.TrackableName} shows: {string.Join(", ", shown.Select(_t => _t.name))}";
            }
            if (_go.GetComponent<Image>() is Image i && i.sprite != null)
            {
                return $"{_go.name}: image {i.sprite.name}";
            }
            return null;
        }

        #endregion
    }
}
