/*
 * Swings a portal's wardrobe doors open when a player is near and lets the portal be shut. The
 * shut flag and an arrival deadline are kept in the portal's ZDO and written by RPC handlers only
 * on its owner. Harmony patches on TeleportWorld send alt-use to RequestToggle, replace the hover
 * text, block teleports from a shut portal and hide an asleep portal's found-target object. When
 * the local player teleports to another wardrobe portal, Pending records it; that portal's
 * CheckArrival then has the owner set a deadline that lets its doors open for a few seconds though
 * it stays shut.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Nick.Shared;
using UnityEngine;

namespace WardrobePortal
{
    // The doors, and closing the portal. The portal keeps everything else: destination, tags and the glow over the doorway.
    internal class WardrobeDoors : MonoBehaviour
    {
        private const string ClosedKey = "example_wardrobeportal_closed";
        private const string ToggleRpc = "WardrobePortal_Toggle";
        private const string ArrivedKey = "example_wardrobeportal_arrived";
        private const string ArriveRpc = "WardrobePortal_Arrive";
        private const float ArrivalSeconds = 4f;

        /// <summary>
        /// Static so it survives the trip: set when leaving, cleared in CheckArrival once the
        /// player arrives or after 60 seconds.
        /// </summary>
        internal static ZDOID Pending = ZDOID.None;
        internal static float PendingSince;

        /// <summary>
        /// Sign is -1 for a hinge left of centre and +1 otherwise, so the pair swings in opposite
        /// directions from its Shut rotation.
        /// </summary>
        private class Door { public Transform Hinge; public Quaternion Shut; public float Sign; }

        private readonly List<Door> _doors = new List<Door>();
        private ZNetView _nview;
        private TeleportWorld _portal;
        private float _angle;
        private bool _playerNear;
        private float _nextLook;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _portal = GetComponent<TeleportWorld>();
            // With no ZDO the component disables itself and registers no RPCs.
            if (_nview == null || _nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            _nview.Register<bool>(ToggleRpc, RPC_Toggle);
            _nview.Register(ArriveRpc, RPC_Arrive);

            // Doors are direct children of the wardrobe child whose names start with
            // Cabinet.DoorPrefix.
            Transform model = transform.Find("wardrobe");
            if (model != null)
                foreach (Transform child in model)
                    if (child.name.StartsWith(Cabinet.DoorPrefix, StringComparison.Ordinal))
                        _doors.Add(new Door { Hinge = child, Shut = child.localRotation, Sign = child.localPosition.x < 0f ? -1f : 1f });

            if (_doors.Count == 0) Plugin.Log.LogWarning("Wardrobe Portal: no doors found on the model (they don't swing)");
        }

        public bool Closed
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(ClosedKey, false); }
        }

        // Shut, and someone came through it within the last few seconds.
        public bool Arriving
        {
            // The default of 0 ticks means no arrival was ever recorded.
            get { return Closed && ZNet.instance != null && ZNet.instance.GetTime().Ticks < _nview.GetZDO().GetLong(ArrivedKey, 0L); }
        }

        // Shut with no one arriving.
        public bool Asleep
        {
            get { return Closed && !Arriving; }
        }

        public void RequestToggle(Humanoid human)
        {
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                return;
            }
            // The new state is computed here from the current one and sent by RPC.
            _nview.InvokeRPC(ToggleRpc, !Closed);
        }

        private void RPC_Toggle(long sender, bool closed)
        {
            try
            {
                // Only the ZDO's owner writes the flag; other receivers ignore the call.
                if (!_nview.IsValid() || !_nview.IsOwner()) return;
                _nview.GetZDO().Set(ClosedKey, closed);
            }
            catch (Exception e) { Plugin.Log.LogError("Wardrobe Portal toggle: " + e); }
        }

        private void RPC_Arrive(long sender)
        {
            try
            {
                if (!_nview.IsValid() || !_nview.IsOwner()) return;
                // The deadline is network time plus 4 seconds, in ticks, for Arriving to compare
                // against.
                _nview.GetZDO().Set(ArrivedKey, ZNet.instance.GetTime().AddSeconds(ArrivalSeconds).Ticks);
            }
            catch (Exception e) { Plugin.Log.LogError("Wardrobe Portal arrival: " + e); }
        }

        // The local player has come out of this portal: if it is shut, count the arrival in.
        private void CheckArrival()
        {
            if (Pending == ZDOID.None) return;
            if (Time.time - PendingSince > 60f) { Pending = ZDOID.None; return; }

            Player player = Player.m_localPlayer;
            // Waits for the teleport to finish, the matching portal and a distance within 8 units;
            // Pending is consumed even if the portal is open.
            if (player == null || player.IsTeleporting() || Pending != _nview.GetZDO().m_uid) return;
            if (Vector3.Distance(player.transform.position, transform.position) > 8f) return;
            Pending = ZDOID.None;
            if (Closed) _nview.InvokeRPC(ArriveRpc);
        }

        private void Update()
        {
            CheckArrival();

            // The player search runs at most four times a second; door motion still updates every
            // frame.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.25f;
                _playerNear = Player.GetClosestPlayer(transform.position, Plugin.OpenDistance.Value) != null;
            }

            // A shut portal keeps its doors closed unless someone is arriving. Example: at 180°/s
            // and 60 fps the doors move 3° a frame, reaching 110° in about 0.6 s.
            float target = !Asleep && _playerNear ? Plugin.OpenAngle.Value : 0f;
            // Nothing is written once the doors rest at the target.
            if (Mathf.Approximately(_angle, target)) return;
            _angle = Mathf.MoveTowards(_angle, target, Plugin.DoorSpeed.Value * Time.deltaTime);
            foreach (Door d in _doors)
                d.Hinge.localRotation = d.Shut * Quaternion.Euler(0f, d.Sign * _angle, 0f);
        }

        public string HoverText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            string tag = _portal != null ? _portal.GetText() : "";
            string status = Closed ? Translations.T("wardrobeportal_closed") : "$piece_portal_connected";
            // Shut wins over connection state; an open portal with no connection shows as
            // unconnected.
            if (!Closed && _nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None) status = "$piece_portal_unconnected";
            return Localization.instance.Localize(
                Translations.T("wardrobeportal_piece") + " $piece_portal_tag:\"" + tag + "\" [" + status + "]"
                + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag"
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Translations.T(Closed ? "wardrobeportal_open" : "wardrobeportal_close"));
        }
    }

    // Alt-use closes or opens the portal.
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    internal static class TeleportWorld_Interact
    {
        /// <summary>
        /// Takes over only alt use on wardrobe portals: a held press is swallowed, a tap toggles
        /// and reports success. Returning false skips the game's own Interact.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            WardrobeDoors doors = __instance.GetComponent<WardrobeDoors>();
            if (doors == null || !alt) return true;
            __result = false;
            if (hold) return false;
            doors.RequestToggle(human);
            __result = true;
            return false;
        }
    }

    // The text under the cursor: what it is, its tag, shut or not, and how to close and open it.
    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class TeleportWorld_GetHoverText
    {
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            WardrobeDoors doors = __instance.GetComponent<WardrobeDoors>();
            if (doors != null) __result = doors.HoverText();
        }
    }

    // Going through a shut portal does nothing. A teleport to another wardrobe portal is remembered so its arrival can be counted in.
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorld_Teleport
    {
        /// <summary>
        /// Returning false cancels the teleport from a shut portal.
        /// </summary>
        private static bool Prefix(TeleportWorld __instance)
        {
            WardrobeDoors doors = __instance.GetComponent<WardrobeDoors>();
            return doors == null || !doors.Closed;
        }

        private static void Postfix(TeleportWorld __instance, Player player)
        {
            try
            {
                // Counts only the local player, and only if the patched Teleport left them
                // teleporting.
                if (player == null || player != Player.m_localPlayer || !player.IsTeleporting()) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                ZDOID target = zdo != null ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
                ZDO targetZdo = target != ZDOID.None ? ZDOMan.instance.GetZDO(target) : null;
                // A teleport to a regular portal has nothing to count in.
                if (targetZdo == null || targetZdo.GetPrefab() != WardrobePiece.Hash) return;
                WardrobeDoors.Pending = target;
                WardrobeDoors.PendingSince = Time.time;
            }
            catch (Exception e) { Plugin.Log.LogError("Wardrobe Portal: " + e); }
        }
    }

    // An asleep portal never shows that its target was found.
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    internal static class TeleportWorld_UpdatePortal
    {
        private static void Postfix(TeleportWorld __instance)
        {
            WardrobeDoors doors = __instance.GetComponent<WardrobeDoors>();
            // Runs after UpdatePortal, so it overrides what that method set on the found-target
            // object.
            if (doors != null && doors.Asleep && __instance.m_target_found != null) __instance.m_target_found.SetActive(false);
        }
    }
}
