namespace WardrobePortal
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using BepInEx.Logging;

    using UnityEngine;

    // costs and crafting stations of pieces and recipes, read from and written back to text
    internal static class Costs
    {
        public const string Help =
            "Item prefab names and amounts, separated by commas, like FineWood:12, BronzeNails:30 (Claude Tools' `prefabs <text>` shows "
            + "exact names). A cost with a mistake in it keeps the last good one.";

        public const string StationHelp = "The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, "
            + "piece_artisanstation, blackforge, piece_magetable), or none.";

        /// <summary>
        /// From text: name:amount pairs, separated by commas or semicolons. Returns null when anything is wrong, with the
        /// problems added as text to problems (which may be null).
        /// </summary>
        public static Piece.Requirement[] Parse(string text, List<string> problems, bool forRecipe)
        {
            problems = problems ?? new List<string>();
            // Only problems added by this call count, so a list that already holds entries doesn't
            // make the cost fail.
            int before = problems.Count;
            var parts = new List<Piece.Requirement>();
            foreach (string entry in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string one = entry.Trim();
                if (one.Length == 0)
                {
                    continue;
                }
                // There are two or three parts. The third is the per-level upgrade amount for
                // recipes ("Wood:10:2") and true or false for whether a piece gives the item back
                // ("Wood:10:false").
                string[] fields = one.Split(':').Select(p => p.Trim()).ToArray();
                if (fields.Length < 2 || fields.Length > 3 || !Whole(fields[1], out int value) || value < 1)
                {
                    problems.Add($"\"{one}\" isn't Name:amount");
                    continue;
                }
                // Without a third part, a recipe has no upgrade amount and a piece gives its items
                // back.
                int upgrade = 0;
                bool recover = true;
                if (fields.Length == 3 && !(forRecipe ? Whole(fields[2], out upgrade) && upgrade >= 0 : bool.TryParse(fields[2], out recover)))
                {
                    problems.Add(forRecipe ? $"\"{one}\": the upgrade amount isn't a number" : $"\"{one}\": the last part isn't true or false");
                    continue;
                }
                // A bad entry doesn't stop the loop, so every problem in the text is reported at
                // once.
                ItemDrop item = FindItem(fields[0]);
                if (item == null)
                {
                    problems.Add($"no item called \"{fields[0]}\"");
                }
                else if (parts.Any(r => r.m_resItem == item))
                {
                    problems.Add($"{fields[0]} is listed twice");
                }
                else
                {
                    parts.Add(new Piece.Requirement
                    {
                        m_resItem = item,
                        m_amount = value,
                        m_amountPerLevel = upgrade,
                        m_recover = recover,
                    });
                }
            }
            // An empty cost is a problem too, so blank text keeps the old cost instead of making
            // the piece free.
            if (parts.Count == 0 && problems.Count == before)
            {
                problems.Add("it's empty (nothing would be free: write at least one item)");
            }
            // A single problem rejects the whole text; no partial cost is returned.
            return problems.Count != before ? null : parts.ToArray();
        }

        /// An integer in the invariant culture.
        private static bool Whole(string text, out int value) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// Back into the text form the entries start from; omits an entry whose item is gone, like its upgrade amount when that's 0.
        public static string Write(IEnumerable<Piece.Requirement> cost, bool forRecipe) => string.Join(", ",
            (cost ?? Enumerable.Empty<Piece.Requirement>())
                .Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.name + ":" + r.m_amount
                    + (forRecipe ? (r.m_amountPerLevel > 0 ? ":" + r.m_amountPerLevel : "") : (r.m_recover ? "" : ":false")))
                .ToArray());

        public static ItemDrop FindItem(string name)
        {
            // Looks in the scene's prefabs first and then in the object database; while neither
            // exists yet, every name comes back null.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                // without the scene's prefab, the item comes from the object database
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        public static CraftingStation FindStation(string name, out bool found)
        {
            name = (name ?? "").Trim();
            // Blank text and "none" (in any case) are valid and mean no station, so found stays
            // true with a null station.
            found = true;
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            found = station != null;
            return station;
        }

        /// <summary>
        /// Sets a piece's cost from text; a cost with a mistake is reported and the piece keeps its old one. Returns whether it
        /// changed.
        /// </summary>
        public static bool Apply(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null)
            {
                return false;
            }
            var problems = new List<string>();
            Piece.Requirement[] cost = Parse(text, problems, false);
            // Problems are logged before the null check, so a rejected cost still says why.
            Report(log, piece.name, problems);
            if (cost == null)
            {
                return false;
            }
            piece.m_resources = cost;
            return true;
        }

        public static bool Apply(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null)
            {
                return false;
            }
            var problems = new List<string>();
            Piece.Requirement[] cost = Parse(text, problems, true);
            Report(log, recipe.name, problems);
            if (cost == null)
            {
                return false;
            }
            recipe.m_resources = cost;
            return true;
        }

        /// Sets a piece's crafting station from text (anything after a colon is ignored); an unknown name is reported and the
        /// piece keeps its station. Returns whether it changed.
        public static bool ApplyStation(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null)
            {
                return false;
            }
            // Only the part before the first colon is used, so recipe-style text like "forge:2"
            // also works here and its level is ignored.
            CraftingStation station = FindStation((text ?? "").Split(':')[0], out bool found);
            if (!found)
            {
                log?.LogWarning($"{piece.name}: no crafting station called \"{text}\", it keeps its station");
                return false;
            }
            piece.m_craftingStation = station;
            return true;
        }

        /// Sets a recipe's crafting station and its minimum level from text; a mistake is reported and the recipe keeps its
        /// station. Returns whether it changed.
        public static bool ApplyStation(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null)
            {
                return false;
            }
            // "name[:level]": a level is how many of the station's crafting levels the item needs; the bare station keeps level 1
            string[] parts = (text ?? "").Split(':');
            CraftingStation station = FindStation(parts[0], out bool found);
            // Without a colon the level is 1. "forge:3" gives 3, "forge:0" is rejected, and parts
            // after the second are ignored.
            int level = 1;
            if (!found || (parts.Length > 1 && (!Whole(parts[1].Trim(), out level) || level < 1)))
            {
                log?.LogWarning($"{recipe.name}: \"{text}\" isn't a crafting station (and level), it keeps its station");
                return false;
            }
            recipe.m_craftingStation = station;
            // The level is set even when the station is none.
            recipe.m_minStationLevel = level;
            return true;
        }

        private static void Report(ManualLogSource log, string what, List<string> problems)
        {
            if (problems.Count > 0)
            {
                log?.LogWarning($"{what}'s cost setting has a mistake, so it keeps its last cost: " + string.Join("; ", problems.ToArray()));
            }
        }
    }
}
