// The start: loads the plug-in as the loader does, then the stand-in world as the game does, then runs one typed
// command a line. Between commands the frames go on without time passing, so a server keeps answering its clients.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WardrobePortal.Host
{
    /// <summary>
    /// Runs typed commands against the loaded plug-in and world, one at a time. Portals made by
    /// "place" are kept in the order they were placed, and the N given to tag, altuse, hover, enter
    /// and doors counts them from 1.
    /// </summary>
    public sealed class Host
    {
        public const string Help = "commands: piece, place X Z, tag N TEXT, walk X Z, altuse N, hover N, enter N, doors N, wait S, ward X Z, "
            + "set KEY = VALUE, leave, quit";
        private const string PieceName = "piece_wardrobeportal";
        /// <summary>
        /// Each simulated frame advances 1/60 s, so "wait 1" runs Math.Round(1 / (1/60)) = 60
        /// frames.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private readonly GameObject _loader;
        private readonly GameObject _world;
        private readonly BaseUnityPlugin _plugin;
        private readonly List<TeleportWorld> _portals = new List<TeleportWorld>();
        private readonly bool _networked;

        public Host(string[] args, string configFolder = null)
        {
            // This must happen before any plug-in component is added, because BaseUnityPlugin's
            // constructor builds its config file path from Paths.ConfigPath.
            Paths.ConfigPath = configFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "config");
            _loader = new GameObject("BepInEx_Manager");
            // Every BaseUnityPlugin subclass marked with BepInPlugin in the plug-in's assembly is
            // added to the loader object. If there are several, _plugin keeps the last one added.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin), false))
                    _plugin = (BaseUnityPlugin)_loader.AddComponent(type);
            _world = World.Load(args);
            _networked = args.Contains("--server") || args.Contains("--connect");
        }

        public bool Quit { get; private set; }

        public static void Main(string[] args)
        {
            // Console lines are read on a background thread into a blocking queue, so this loop
            // can keep running frames while no line has arrived. IsBackground stops that thread
            // from holding the process open after Quit.
            var host = new Host(args);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (!host.Quit)
            {
                // Each pass waits up to 20 ms for a line, and the end of input is turned into a
                // "quit" command.
                if (lines.TryTake(out string line, 20)) Console.Write(host.Run(line));
                else if (lines.IsCompleted) Console.Write(host.Run("quit"));
                else Engine.Frame(0f);
            }
        }

        // Runs one command; returns what it printed, the log included.
        public string Run(string line) => Printed(() =>
        {
            // Only these exception types become a "? message" reply; any other exception
            // propagates. For example, "place 1" has no Z, so At throws IndexOutOfRangeException.
            // "hover 9" with one portal placed hits the list's ArgumentOutOfRangeException, which
            // is an ArgumentException.
            try
            {
                // The split keeps at most three words, and the third holds the rest of the line,
                // so "tag 1 north hall" sets the text "north hall". The raw line is passed as well
                // because "set" splits on '=' instead.
                string answer = Execute(line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries), line);
                if (answer != "") Console.WriteLine(answer);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine("? " + e.Message);
            }
        });

        // What was printed, the log included, while action ran.
        public static string Printed(Action action)
        {
            // Console.Out is swapped for a StringWriter, so everything written through Console,
            // including ManualLogSource's log lines, ends up in the returned text. The finally
            // restores the old writer even when action throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        private string Execute(string[] words, string line)
        {
            Player player = Player.m_localPlayer;
            switch (words.Length > 0 ? words[0] : "")
            {
                case "piece":
                    return Describe(PiecePrefab());
                case "place":
                    GameObject placed = Object.Instantiate(PiecePrefab(), At(words), Quaternion.identity, _world.transform);
                    _portals.Add(placed.GetComponent<TeleportWorld>());
                    return "portal " + _portals.Count;
                case "tag":
                    TeleportWorld tagged = Portal(words);
                    // The text is set only when Interact returns true, but the reply is the hover
                    // text either way.
                    if (tagged.Interact(player, false, false)) tagged.SetText(words.Length > 2 ? words[2] : "");
                    return tagged.GetHoverText();
                case "walk":
                    player.transform.position = At(words);
                    return "at " + player.transform.position;
                case "altuse":
                    // Clearing the field first means a message left over from an earlier command
                    // is not reported as this one's reply.
                    MessageHud.instance.m_lastMessage = null;
                    Portal(words).Interact(player, false, true);
                    return MessageHud.instance.m_lastMessage ?? "";
                case "hover":
                    return Portal(words).GetHoverText();
                case "enter":
                    TeleportWorld entered = Portal(words);
                    // The player is moved onto the portal before Teleport. Then up to 600 frames
                    // (10 s at 1/60 s) run while IsTeleporting stays true.
                    player.transform.position = entered.transform.position;
                    entered.Teleport(player);
                    for (int i = 0; i < 600 && player.IsTeleporting(); i++) Frame();
                    return "at " + player.transform.position;
                case "doors":
                    TeleportWorld doors = Portal(words);
                    return "doors " + string.Join(" ", Hinges(doors.gameObject).Select(h => Quaternion.Angle(Quaternion.identity, h.localRotation).ToString("F0", CultureInfo.InvariantCulture)))
                        + ", glow " + (doors.m_target_found.activeSelf ? "on" : "off");
                case "wait":
                    // Seconds become frames: "wait 0.5" gives Math.Round(0.5 / 0.01667) = 30
                    // frames. Zero or negative seconds run no frames, and a missing number throws
                    // IndexOutOfRangeException, which Run reports.
                    for (int i = (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameTime); i > 0; i--) Frame();
                    return "";
                case "ward":
                    var ward = new GameObject("guard_stone");
                    ward.transform.SetParent(_world.transform, false);
                    ward.transform.position = At(words);
                    // Another player's: no player here has ID 0.
                    ward.AddComponent<PrivateArea>().m_creatorID = 0L;
                    return "ward at " + ward.transform.position;
                case "set":
                    // Everything after "set" is split at the first '=' only, so "set Limit = 10"
                    // gives key "Limit" and value "10" once trimmed, and a value may itself
                    // contain '='. Keys match on name alone, in any section, and only among bound
                    // entries; with no match, First throws InvalidOperationException. The reply
                    // reads the value back, so a value that fails to parse shows the previous
                    // value after the warning.
                    string[] setting = line.Trim().Substring(3).Split('=', 2);
                    ConfigFile config = _plugin.Config;
                    ConfigDefinition key = config.Keys.First(k => k.Key == setting[0].Trim());
                    config[key].SetSerializedValue(setting[1].Trim());
                    return key.Key + " = " + config[key].GetSerializedValue();
                case "leave":
                    ZNet.instance.Disconnect();
                    Engine.Frame(0f);
                    return "left the server";
                case "quit":
                    Object.Destroy(_loader);
                    Object.Destroy(_world);
                    Quit = true;
                    return "bye";
                default:
                    return Help;
            }
        }

        // One frame; with another game on the network, frames take their real time so its messages can come in.
        private void Frame()
        {
            Engine.Frame(FrameTime);
            if (_networked) Thread.Sleep(TimeSpan.FromSeconds(FrameTime));
        }

        // The piece as the hammer's build menu holds it.
        private static GameObject PiecePrefab() =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Find(p => p.name == PieceName)
            ?? throw new ArgumentException("no " + PieceName + " in the hammer's build menu");

        private static string Describe(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            Localization words = Localization.instance;
            return words.Localize(piece.m_name) + ": " + words.Localize(piece.m_description)
                + "\ncost: " + string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount))
                + "\nstation: " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")
                + "\nicon: " + (piece.m_icon != null ? piece.m_icon.texture.width + "x" + piece.m_icon.texture.height : "none")
                + "\ndoor hinges: " + Hinges(prefab).Count();
        }

        /// <summary>
        /// Only the direct children of the child named "wardrobe" are checked, because enumerating
        /// a Transform yields its immediate children. Names are matched by an ordinal "door_hinge"
        /// prefix.
        /// </summary>
        private static IEnumerable<Transform> Hinges(GameObject portal) =>
            portal.transform.Find("wardrobe").Cast<Transform>().Where(t => t.name.StartsWith("door_hinge", StringComparison.Ordinal));

        private static Vector3 At(string[] words)
        {
            // The second and third words are rejoined and split again, so X and Z are the first
            // two numbers. For example, "walk 3 -4.5" gives (3, 0, -4.5), and anything after Z is
            // ignored.
            string[] xz = (words[1] + " " + (words.Length > 2 ? words[2] : "")).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// N counts from 1, so "hover 1" is _portals[0]. A value of 0, or a number past the count,
        /// throws ArgumentOutOfRangeException, which Run reports.
        /// </summary>
        private TeleportWorld Portal(string[] words) => _portals[int.Parse(words[1]) - 1];
    }
}
