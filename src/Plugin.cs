/*
 * BepInEx entry point: Awake loads translations, binds the cost and crafting-station settings
 * through Synced and the door settings directly in Config, applies every Harmony patch in the
 * assembly and registers the piece; OnDestroy undoes these. Update passes each frame on to Synced.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeaveHo.Shared;
using Nick.Shared;

namespace WardrobePortal
{
    // A portal that is a wardrobe with doors that open and close.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "example.valheim.wardrobeportal";
        public const string Name = "WardrobePortal";
        public const string Version = "1.0.0";

        /// <summary>
        /// Static so the patches and WardrobeDoors can reach the log and settings without a Plugin
        /// reference.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ServerSettings Synced;

        internal static ConfigEntry<string> Cost, Station;
        internal static ConfigEntry<float> OpenDistance, OpenAngle, DoorSpeed;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Translations.Load(this);

            Synced = new ServerSettings(Guid, Config, Logger);
            // Saving is off while binding so the file is written once, by Config.Save after the
            // last Bind.
            Config.SaveOnConfigSet = false;
            Cost = Synced.Bind("1 - Building", "Cost", "Frostwood:10, Tar:2, BlackMetal:6, SurtlingCore:2, GreydwarfEye:10",
                "What a Wardrobe Portal costs to build (by default the wardrobe's cost, plus the two Surtling Cores and ten Greydwarf Eyes a portal takes). Item prefab names and amounts, separated by commas, like FineWood:12, BronzeNails:30 (Claude Tools' `prefabs <text>` shows exact names). A cost with a mistake in it keeps the last good one.");
            Station = Synced.Bind("1 - Building", "Station", "piece_workbench",
                "The crafting station that must be near to build it. The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable), or none.");
            // Door settings bypass Synced, and each range keeps its value inside the given limits,
            // here 1 to 10 metres.
            OpenDistance = Config.Bind("2 - Doors", "Open distance", 4f,
                new ConfigDescription("The doors swing open when a player comes this close (metres).", new AcceptableValueRange<float>(1f, 10f)));
            OpenAngle = Config.Bind("2 - Doors", "Open angle", 110f, new ConfigDescription("How far the doors swing open (degrees).", new AcceptableValueRange<float>(30f, 170f)));
            DoorSpeed = Config.Bind("2 - Doors", "Door speed", 180f, new ConfigDescription("How fast the doors swing (degrees a second).", new AcceptableValueRange<float>(30f, 720f)));
            Config.SaveOnConfigSet = true;
            Config.Save();

            // A changed cost or station takes effect at once through WardrobePiece.ApplyCost.
            Cost.SettingChanged += (_, __) => WardrobePiece.ApplyCost();
            Station.SettingChanged += (_, __) => WardrobePiece.ApplyCost();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            WardrobePiece.Register(ZNetScene.instance);

            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            Synced?.Update();
        }

        private void OnDestroy()
        {
            // Only this plugin's patches are removed; the statics are nulled last.
            _harmony?.UnpatchAll(Guid);
            WardrobePiece.Unload();
            Synced?.Dispose();
            Translations.Unload();
            Instance = null;
            Synced = null;
        }
    }
}
