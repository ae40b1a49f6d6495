using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WardrobePortal
{
    // The build piece: the game's wood portal with its frame hidden and a wardrobe cabinet in its place.
    internal static class WardrobePiece
    {
        private const string PrefabName = "piece_wardrobeportal";
        private const string PortalPrefab = "portal_wood";
        private const string WardrobePrefab = "piece_wardrobe";
        // The portal's own frame, hidden in the copy.
        private const string PortalFrame = "New";
        private const string HammerPrefab = "Hammer";

        /// <summary>
        /// The ZDO of a placed Wardrobe Portal holds this as its prefab.
        /// </summary>
        public static readonly int Hash = PrefabName.GetStableHashCode();

        /// <summary>
        /// Built once and kept under an inactive holder, so its scripts never wake; placed copies wake.
        /// </summary>
        private static GameObject _prefab;
        private static Piece _piece;

        public static void Register(ZNetScene scene)
        {
            if (scene == null || scene.m_namedPrefabs.ContainsKey(Hash)) return;
            if (_prefab == null && !Build(scene)) return;
            scene.m_prefabs.Add(_prefab);
            scene.m_namedPrefabs[Hash] = _prefab;
            Hammer(scene)?.m_pieces.Add(_prefab);
        }

        private static bool Build(ZNetScene scene)
        {
            GameObject portal = scene.GetPrefab(PortalPrefab);
            GameObject wardrobe = scene.GetPrefab(WardrobePrefab);
            if (portal == null || wardrobe == null)
            {
                Plugin.Log.LogError("Wardrobe Portal not added: the game has no " + (portal == null ? PortalPrefab : WardrobePrefab));
                return false;
            }
            GameObject holder = new GameObject(PrefabName + "_holder");
            holder.SetActive(false);
            GameObject prefab = Object.Instantiate(portal, holder.transform);
            prefab.name = PrefabName;
            prefab.transform.Find(PortalFrame)?.gameObject.SetActive(false);
            GameObject model = new GameObject("wardrobe");
            model.transform.SetParent(prefab.transform, false);
            try
            {
                Cabinet.Build(model.transform, wardrobe);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Wardrobe Portal not added: " + e.Message);
                Object.Destroy(holder);
                return false;
            }
            prefab.AddComponent<WardrobeDoors>();
            _piece = prefab.GetComponent<Piece>();
            _piece.m_name = "$wardrobeportal_piece";
            _piece.m_description = "$wardrobeportal_description";
            _piece.m_icon = Icon.Make(prefab);
            _prefab = prefab;
            ApplyCost();
            return true;
        }

        private static PieceTable Hammer(ZNetScene scene)
        {
            GameObject hammer = scene.GetPrefab(HammerPrefab);
            return hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }

        public static void ApplyCost()
        {
            if (_piece == null) return;
            Costs.Apply(_piece, Plugin.Cost.Value, Plugin.Log);
            Costs.ApplyStation(_piece, Plugin.Station.Value, Plugin.Log);
        }

        /// <summary>
        /// Takes the piece out of the build menu and the scene and destroys it, so a later Register builds it anew.
        /// </summary>
        public static void Unload()
        {
            if (_prefab == null) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                scene.m_prefabs.Remove(_prefab);
                scene.m_namedPrefabs.Remove(Hash);
                Hammer(scene)?.m_pieces.Remove(_prefab);
            }
            Object.Destroy(_prefab.transform.parent.gameObject);
            _prefab = null;
            _piece = null;
        }
    }

    // The world loads after the plug-in, so the piece registers when the scene wakes.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake
    {
        private static void Postfix(ZNetScene __instance)
        {
            WardrobePiece.Register(__instance);
        }
    }
}
