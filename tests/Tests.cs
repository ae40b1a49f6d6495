/*
 * Tests for the plug-in, run through the host's text commands. Game makes a fresh temp folder, can
 * seed it with a Cost setting, loads the host in-process while capturing what it prints, and sends
 * commands whose answers come back as one string. Game.Start runs the host as a separate dotnet
 * process instead, for the no-graphics case and for a server that an in-process client connects
 * to. Jobs checks behaviour end to end through those commands. Rules calls Costs, the cut mesh, a
 * failed load and Icon directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using GameHost = WardrobePortal.Host.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WardrobePortal.Tests
{
    // The plug-in loaded as the loader does it into the host's stand-in world, with its config in a folder of its own.
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// Root temp folder; the host only ever gets its "config" subfolder.
        /// </summary>
        public readonly string Folder;
        public GameHost Host { get; private set; }
        /// <summary>
        /// Everything printed while the host was constructed, so load messages can be asserted
        /// afterwards.
        /// </summary>
        public readonly string Log;

        /// <summary>
        /// With cost null no config file exists yet and the plug-in writes its defaults; args go to
        /// the host unchanged, e.g. "--connect" and a port.
        /// </summary>
        public Game(string cost = null, params string[] args)
        {
            Folder = NewFolder(cost);
            // Host is assigned inside the lambda, so it is already set when Printed returns with
            // the captured text.
            Log = GameHost.Printed(() => Host = new GameHost(args, Path.Combine(Folder, "config")));
        }

        public string ConfigFile => ConfigIn(Folder);
        public static string ConfigIn(string folder) => Path.Combine(folder, "config", Plugin.Guid + ".cfg");

        public static string NewFolder(string cost = null)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            // Writes only the Cost key under its section, so every other setting still takes its
            // default.
            if (cost != null) File.WriteAllText(ConfigIn(folder), "[1 - Building]\nCost = " + cost + "\n");
            return folder;
        }
        /// <summary>
        /// Each line is one command, run in order; the answers are joined with no separator, so
        /// tests search the whole string with Contains.
        /// </summary>
        public string Run(params string[] lines) => string.Concat(lines.Select(Host.Run));

        public void Dispose()
        {
            // Tests that quit the host themselves have set Host.Quit, and this avoids sending a
            // second quit.
            if (!Host.Quit) Host.Run("quit");
        }

        // The host as its own process, started the way the README says; piece is its answer to `piece` once it is up.
        public static Process Start(string folder, out string piece, params string[] args)
        {
            // Both streams are redirected so the test can type commands and read answers; the
            // working directory is the folder whose config the test reads later.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            Process host = Process.Start(start);
            // The loop stops once the text holds "door hinges", the last line of the piece answer,
            // or when the stream ends because the process died. The process is still running on
            // return, so the caller must send quit.
            host.StandardInput.WriteLine("piece");
            piece = "";
            for (string line; !piece.Contains("door hinges") && (line = host.StandardOutput.ReadLine()) != null;) piece += line + "\n";
            return host;
        }
    }

    public class Jobs
    {
        [Fact]
        public void LoadWritesTheSettingsPatchesAndLogs()
        {
            // No cost is passed, so the file holds exactly the defaults the plug-in wrote on first
            // load.
            using var game = new Game();
            string file = File.ReadAllText(game.ConfigFile);
            Assert.Contains("[1 - Building]", file);
            Assert.Contains("Cost = Frostwood:10, Tar:2, BlackMetal:6, SurtlingCore:2, GreydwarfEye:10", file);
            Assert.Contains("Station = piece_workbench", file);
            Assert.Contains("[2 - Doors]", file);
            Assert.Contains("Open distance = 4", file);
            Assert.Contains("Open angle = 110", file);
            Assert.Contains("Door speed = 180", file);
            // Harmony patches are looked up under Plugin.Guid as the owner id.
            Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Contains("[Info   :WardrobePortal] WardrobePortal 1.0.0 loaded", game.Log);
        }

        [Fact]
        public void ThePieceIsInTheHammersMenuAndTheScene()
        {
            using var game = new Game();
            Assert.Equal(
                "Wardrobe Portal: A portal in a wardrobe: its doors swing open when someone comes near. Close it and nobody comes through.\n"
                + "cost: Frostwood 10, Tar 2, BlackMetal 6, SurtlingCore 2, GreydwarfEye 10\nstation: piece_workbench\nicon: 64x64\ndoor hinges: 2\n",
                game.Run("piece"));
            GameObject prefab = ZNetScene.instance.GetPrefab(WardrobePiece.Hash);
            Assert.NotNull(prefab.GetComponent<WardrobeDoors>());
            // The prefab's child "New" has been switched off.
            Assert.False(prefab.transform.Find("New").gameObject.activeSelf);
        }

        [Fact]
        public void WithoutAGraphicsDeviceTheBodyIsUncutWithOneDoor()
        {
            // With -nographics the piece answer reports one hinge and no cabinet line.
            Process host = Game.Start(Game.NewFolder(), out string piece, "-nographics");
            host.StandardInput.WriteLine("quit");
            // Waits at most 10 seconds for the process to exit.
            host.WaitForExit(10000);
            Assert.Contains("door hinges: 1", piece);
            Assert.DoesNotContain("Wardrobe cabinet:", piece);
        }

        [Fact]
        public void CostAndStationApplyAtOnceAndAMistakeKeepsTheLastGood()
        {
            using var game = new Game();
            // Semicolons are accepted as separators as well as commas.
            Assert.Contains("cost: Wood 3, Tar 1", game.Run("set Cost = Wood:3; Tar:1", "piece"));
            // A bad set reports every mistake on one line and leaves the previous cost in force.
            string output = game.Run("set Cost = Nothing:1, Wood, Tar:2:maybe", "piece");
            Assert.Contains("no item called \"Nothing\"; \"Wood\" isn't Name:amount; \"Tar:2:maybe\": the last part isn't true or false", output);
            Assert.Contains("cost: Wood 3, Tar 1", output);
            Assert.Contains("station: forge", game.Run("set Station = forge", "piece"));
            output = game.Run("set Station = nowhere", "piece");
            Assert.Contains("no crafting station called \"nowhere\"", output);
            Assert.Contains("station: forge", output);
            // "none" clears the station.
            Assert.Contains("station: none", game.Run("set Station = none", "piece"));
        }

        [Fact]
        public void AClientTakesTheServersCostUntilItLeaves()
        {
            // The server gets its own folder with Cost Wood:5 and runs in its own process; the
            // in-process client starts from FineWood:7.
            string server = Game.NewFolder("Wood:5");
            int port = FreePort();
            Process host = Game.Start(server, out _, "--server", port.ToString());
            try
            {
                using var client = new Game("FineWood:7", "--connect", port.ToString());
                // Syncing takes host time, so Until keeps waiting until the expected cost appears.
                Assert.Contains("cost: Wood 5", Until(client, "cost: Wood 5"));
                host.StandardInput.WriteLine("set Cost = Tar:3");
                Assert.Contains("cost: Tar 3", Until(client, "cost: Tar 3"));
                // Writing any client setting must not put the server's cost into the client's
                // file.
                client.Run("set Open angle = 90");
                Assert.Contains("Cost = FineWood:7", File.ReadAllText(client.ConfigFile));
                // After leaving, the client's own cost comes back.
                Assert.Contains("cost: FineWood 7", client.Run("leave", "piece"));
            }
            finally
            {
                host.StandardInput.WriteLine("quit");
                host.WaitForExit(10000);
            }
            // The client's set of Open angle never reached the server's file, which still has the
            // default 110.
            Assert.Contains("Open angle = 110", File.ReadAllText(Game.ConfigIn(server)));
        }

        private static string Until(Game game, string text)
        {
            string output = "";
            // At most 50 rounds of 0.2 s, about 10 s of host time; the last answer is returned
            // even without a match, so a failing Assert shows it.
            for (int i = 0; i < 50 && !output.Contains(text); i++) output = game.Run("wait 0.2", "piece");
            return output;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the server
            // can bind to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void DoorsOpenNearAPlayerAndStayShutWhenClosed()
        {
            using var game = new Game();
            // At 6 units the player is beyond the default open distance of 4. Raising it to 8
            // opens both doors to the 110 degree open angle, and walking to 20 shuts them.
            Assert.Contains("doors 0 0", game.Run("place 0 0", "walk 6 0", "wait 1", "doors 1"));
            Assert.Contains("doors 110 110", game.Run("set Open distance = 8", "wait 1", "doors 1"));
            Assert.Contains("doors 0 0", game.Run("walk 20 0", "wait 1", "doors 1"));
            // Standing at 1 unit, closing the portal keeps both doors at 0.
            Assert.Contains("doors 0 0", game.Run("walk 1 0", "altuse 1", "wait 1", "doors 1"));
        }

        [Fact]
        public void AltUseTogglesTheClosedFlagOutsideOtherPlayersWards()
        {
            using var game = new Game();
            game.Run("place 0 0");
            // A single placed portal shows [Not connected] once the second altuse has flipped the
            // closed flag back.
            Assert.Contains("[Closed]", game.Run("altuse 1", "hover 1"));
            Assert.Contains("[Not connected]", game.Run("altuse 1", "hover 1"));
            game.Run("ward 5 5");
            // Inside someone else's ward the altuse is refused and the flag stays as it was.
            Assert.Equal("You don't have access\n", game.Run("altuse 1"));
            Assert.Contains("[Not connected]", game.Run("hover 1"));
        }

        [Fact]
        public void HoverTextIsLocalized()
        {
            using var game = new Game();
            game.Run("place 0 0", "place 20 0", "tag 1 home");
            // Keeps everything after the first three lines of output and compares it with the
            // hover text, whose keys and words have been localized.
            Assert.Equal("Wardrobe Portal Tag:\"home\" [Connected]\n[<color=yellow><b>E</b></color>] Set tag\n"
                + "[<color=yellow><b>Left Shift + E</b></color>] Close\n", game.Run("tag 2 home", "hover 1").Split('\n', 4)[3]);
        }

        [Fact]
        public void AClosedPortalTakesNobodyAndAnArrivalOpensItsDoors()
        {
            using var game = new Game();
            // Portals 1 and 2 share the tag "home"; the player closes portal 1 from 1,1.
            game.Run("place 0 0", "place 20 0", "tag 1 home", "tag 2 home", "walk 1 1", "altuse 1");
            // Entering the closed portal 1 leaves the player where he is. Entering portal 2 lands
            // him in front of portal 1, at z 1, even though it is closed.
            Assert.Contains("at (0.00, 0.00, 0.00)", game.Run("enter 1"));
            Assert.Contains("at (0.00, 0.00, 1.00)", game.Run("enter 2"));
            // The arrival opens portal 1's doors and lights its glow. Four seconds later both are
            // shut and dark again.
            Assert.Contains("doors 110 110, glow on", game.Run("wait 1", "doors 1"));
            Assert.Contains("doors 0 0, glow off", game.Run("wait 4", "doors 1"));
        }

        [Fact]
        public void AnAsleepPortalShowsNoGlow()
        {
            using var game = new Game();
            game.Run("place 0 0", "place 20 0", "tag 1 home", "tag 2 home");
            // A linked pair glows; closing portal 1 puts its glow out.
            Assert.Contains("glow on", game.Run("wait 0.1", "doors 1"));
            Assert.Contains("glow off", game.Run("altuse 1", "wait 0.1", "doors 1"));
        }

        [Fact]
        public void UnloadUndoesTheLoadAndALoadIntoARunningWorldRegisters()
        {
            using var game = new Game();
            GameObject prefab = ZNetScene.instance.GetPrefab(WardrobePiece.Hash);
            // Unloading the plug-in removes the patches, the prefab, the scene entry,
            // Plugin.Synced and the translations.
            UnityEngine.Object.Destroy(Plugin.Instance);
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            // Unity overloads == for destroyed objects, so the check uses == and not Assert.Null.
            Assert.True(prefab == null);
            Assert.Null(ZNetScene.instance.GetPrefab(WardrobePiece.Hash));
            Assert.Null(Plugin.Synced);
            Assert.Equal("$wardrobeportal_piece", Localization.instance.Localize("$wardrobeportal_piece"));
            // Adding the component again into the running world registers the piece again.
            new GameObject("loader").AddComponent<Plugin>();
            Assert.Contains("Wardrobe Portal", game.Run("piece"));
            // Unloads again so the next test's Game starts from a world without the plug-in.
            UnityEngine.Object.Destroy(Plugin.Instance);
        }
    }

    public class Rules
    {
        [Fact]
        public void ParseReportsEveryMistakeAndReturnsNothing()
        {
            using var game = new Game();
            var problems = new List<string> { "earlier" };
            // Parse returns null, keeps earlier entries in the list and appends one message per
            // bad entry in input order: a duplicate name, a non-number amount, an unknown item and
            // a bad third part.
            Assert.Null(Costs.Parse("Wood:1, Wood:2, Tar:x, Ghost:1, Tar:1:2", problems, false));
            Assert.Equal(new[] { "earlier", "Wood is listed twice", "\"Tar:x\" isn't Name:amount", "no item called \"Ghost\"",
                "\"Tar:1:2\": the last part isn't true or false" }, problems);
            // Only separators and spaces give a single message that starts "it's empty".
            Assert.Null(Costs.Parse(" , ", problems = new List<string>(), false));
            Assert.StartsWith("it's empty", problems.Single());
            // With the last argument true the third part is an upgrade amount and not a recover
            // flag, so -1 is rejected.
            Assert.Null(Costs.Parse("Wood:1:-1", problems, true));
            Assert.Contains("\"Wood:1:-1\": the upgrade amount isn't a number", problems);
            // A null problems list is allowed here. "false" as the third part clears m_recover,
            // which is true when the part is left out.
            Piece.Requirement[] cost = Costs.Parse("Wood:2:false; Tar:1", null, false);
            Assert.Equal(new[] { false, true }, cost.Select(r => r.m_recover));
            // In upgrade form, "Wood:2:3" sets 3 per level.
            Assert.Equal(3, Costs.Parse("Wood:2:3", null, true).Single().m_amountPerLevel);
        }

        [Fact]
        public void ApplyKeepsTheLastGoodCostAndStation()
        {
            using var game = new Game();
            var piece = new GameObject("p").AddComponent<Piece>();
            var recipe = new Recipe { name = "r" };
            Assert.True(Costs.Apply(piece, "Wood:2", null) && Costs.Apply(recipe, "Tar:1:1", null));
            Assert.False(Costs.Apply(piece, "", null) || Costs.Apply(recipe, "Tar", null));
            // Write turns the resources back into the same text; its flag picks the upgrade form.
            Assert.Equal("Wood:2", Costs.Write(piece.m_resources, false));
            Assert.Equal("Tar:1:1", Costs.Write(recipe.m_resources, true));
            // "forge:3" sets the recipe's minimum station level to 3.
            Assert.True(Costs.ApplyStation(piece, "forge:2", null) && Costs.ApplyStation(recipe, "forge:3", null));
            Assert.Equal(3, recipe.m_minStationLevel);
            // An unknown station and a level of 0 return false and leave forge in place.
            Assert.False(Costs.ApplyStation(piece, "kiln", null) || Costs.ApplyStation(recipe, "forge:0", null) || Costs.ApplyStation(recipe, "kiln", null));
            Assert.Equal("forge", piece.m_craftingStation.name);
            Assert.Equal("forge", recipe.m_craftingStation.name);
            // "None" clears the station, and "none" did the same above.
            Assert.True(Costs.ApplyStation(recipe, "None", null));
            Assert.Null(recipe.m_craftingStation);
        }

        [Fact]
        public void TheCutTakesTheRightDoorAndShelvesAndKeepsTheWalls()
        {
            using var game = new Game();
            Mesh cut = ZNetScene.instance.GetPrefab(WardrobePiece.Hash).transform.Find("wardrobe/cabinet").GetComponent<MeshFilter>().sharedMesh;
            // Each vertex takes 24 bytes, with its position in the first three floats, and indices
            // are read as 16-bit.
            byte[] vertices = new byte[cut.vertexCount * 24];
            ushort[] indices = new ushort[cut.GetSubMesh(0).indexCount];
            cut.GetVertexBuffer(0).GetData(vertices);
            cut.GetIndexBuffer().GetData(indices);
            Vector3 At(int i) => new Vector3(BitConverter.ToSingle(vertices, i * 24), BitConverter.ToSingle(vertices, i * 24 + 4), BitConverter.ToSingle(vertices, i * 24 + 8));
            // Takes the centre of each triangle, three indices at a time.
            var middles = Enumerable.Range(0, indices.Length / 3).Select(t => (At(indices[3 * t]) + At(indices[3 * t + 1]) + At(indices[3 * t + 2])) / 3f).ToList();
            // Six triangles remain: two near the front right, two at the right side and two at the
            // back.
            Assert.Equal(6, middles.Count);
            Assert.Equal(2, middles.Count(m => m.z > 0.44f && m.x > 0f));
            Assert.Equal(2, middles.Count(m => m.x > 0.69f));
            Assert.Equal(2, middles.Count(m => m.z < -0.39f));
        }

        [Fact]
        public void AChangedModelRegistersNothingAndTheGameRunsOn()
        {
            using var game = new Game();
            UnityEngine.Object.Destroy(Plugin.Instance);
            // Renaming the original wardrobe's "New" child makes its model look changed to the
            // next load.
            ZNetScene.instance.GetPrefab("piece_wardrobe").transform.Find("New").name = "Old";
            // The load logs an error and registers no piece, but the world keeps running.
            string log = GameHost.Printed(() => new GameObject("loader").AddComponent<Plugin>());
            Assert.Contains("[Error  :WardrobePortal] Wardrobe Portal not added: the wardrobe's model has changed", log);
            Assert.Null(ZNetScene.instance.GetPrefab(WardrobePiece.Hash));
            UnityEngine.Object.Destroy(Plugin.Instance);
        }

        [Fact]
        public void TheIconFallsBackToTheEmbeddedImage()
        {
            var empty = new GameObject("empty");
            // A GameObject with nothing to render still gets a 64 pixel icon from the embedded
            // image, and a fallback name that does not exist gives null.
            Assert.Equal(64, Icon.Make(empty).texture.width);
            Assert.Null(Icon.Make(empty, fallback: "missing.png"));
        }
    }
}
