// The program's start: plays Unity's part on the engine stand-in. It loads MainMenu, runs the frame
// loop in real time (about 60 frames a second) and takes the player's input, one command a line,
// from standard input. It holds no game logic.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Fixed step handed to every frame, whatever real time each one took; the loop below also
        /// paces frames by it, so one simulated second takes about one real second.
        /// </summary>
        const float FrameTime = 1f / 60f;

        public static void Main()
        {
            // Console.ReadLine blocks, so a background thread fills this queue and the frame loop
            // only polls it; when standard input ends, the thread adds quit, which ends the loop.
            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.Add("quit");
            }) { IsBackground = true }.Start();

            Scenes.Register();
            EngineHost.LoadScene("MainMenu");

            var clock = Stopwatch.StartNew();
            // waitUntil holds commands back until that clock time while frames keep running; next
            // is when the coming frame is due, summed step by step so one late frame does not push
            // later ones back.
            double waitUntil = 0, next = 0;
            while (true)
            {
                // At most one command is taken per frame.
                if (clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out var line))
                {
                    // Splits at the first space only, so "type SessionName My Game" gives the
                    // command type and the argument "SessionName My Game".
                    var parts = line.Trim().Split(' ', 2);
                    string arg = parts.Length > 1 ? parts[1].Trim() : "";
                    if (parts[0] == "quit") break;
                    // A wait whose number does not parse goes on to Run, which prints the command
                    // list.
                    if (parts[0] == "wait" && float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s))
                        waitUntil = clock.Elapsed.TotalSeconds + s;
                    else
                        Run(parts[0], arg);
                }

                EngineHost.Frame(FrameTime);
                next += FrameTime;
                double ahead = next - clock.Elapsed.TotalSeconds;
                // When the loop is behind, it does not sleep, and frames run back to back until it
                // catches up.
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            EngineHost.Reset();
        }

        public static void Run(string command, string arg)
        {
            switch (command)
            {
                case "type":
                    // The first word names the field and the rest is its text, so "type
                    // SessionName" alone empties the field.
                    var words = arg.Split(' ', 2);
                    var field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.name == words[0]);
                    if (field != null) field.text = words.Length > 1 ? words[1] : "";
                    else Console.WriteLine($"No input field '{words[0]}'");
                    break;
                case "click":
                    // Only active, enabled objects match; a button wins over a toggle of the same
                    // name, and a button that is not interactable takes the click with no effect
                    // and no message.
                    var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == arg && b.isActiveAndEnabled);
                    var toggle = UnityEngine.Object.FindObjectsOfType<Toggle>().FirstOrDefault(t => t.name == arg && t.isActiveAndEnabled);
                    if (button != null) { if (button.interactable) button.onClick.Invoke(); }
                    else if (toggle != null) toggle.isOn = !toggle.isOn;
                    else Console.WriteLine($"No button or toggle '{arg}'");
                    break;
                case "key":
                    if (!Enum.TryParse<KeyCode>(arg, out var key)) { Console.WriteLine($"No key '{arg}'"); break; }
                    // The key is down for one extra frame run here and is released before the
                    // loop's next frame.
                    EngineHost.SetKey(key, true);
                    EngineHost.Frame(FrameTime);
                    EngineHost.SetKey(key, false);
                    break;
                case "dump":
                    Console.Write(Dump());
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("Commands: type <object> <text>, click <object>, key <KeyCode>, wait <seconds>, dump, quit");
                    break;
            }
        }

        // The active scene and the tree of active objects, with positions and texts.
        public static string Dump()
        {
            var sb = new StringBuilder($"Scene: {SceneManager.GetActiveScene().name}\n");
            foreach (var root in EngineHost.Roots) Dump(root.transform, 1, sb);
            return sb.ToString();
        }

        /// <summary>
        /// An inactive object hides its whole subtree; each level indents two more spaces, with
        /// roots at two.
        /// </summary>
        static void Dump(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeSelf) return;
            var p = t.position;
            // Coordinates show at most two decimals, so 1.5 prints as 1.5, 2 as 2 and 0.125 as
            // 0.13.
            sb.Append(new string(' ', depth * 2)).Append($"{t.name} ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
            var text = t.GetComponent<TMP_Text>();
            if (text != null) sb.Append($" \"{text.text}\"");
            sb.Append('\n');
            foreach (Transform child in t) Dump(child, depth + 1, sb);
        }
    }
}
