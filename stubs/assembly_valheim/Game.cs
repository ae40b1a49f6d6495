// Stand-in for the game (assembly_valheim.dll): its scene of prefabs, pieces and items, portals, the player, wards,
// words and messages. Only the members that WardrobePortal and its host call; patched methods are not inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text in every run and on every machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Recipe : Object
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
}

public class Humanoid : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastID;
    private readonly long m_playerID = ++s_lastID;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        foreach (Player p in s_players)
        {
            float distance = Vector3.Distance(p.transform.position, point);
            if (distance < maxRange)
            {
                closest = p;
                maxRange = distance;
            }
        }
        return closest;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // A teleport takes two seconds: the screen fades, the player moves, the area around the exit loads.
    private void Update()
    {
        if (!m_teleporting || (m_teleportTimer += Time.deltaTime) < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_creatorID;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    // Whether the local player may use what stands at point: not inside a ward that another player made.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored, a ward counts whether or not it is
        // switched on, and only its creator passes. The game also flashes the ward, skips wards
        // that are off and admits the players a ward permits.
        foreach (PrivateArea area in m_allAreas)
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius
                && (Player.m_localPlayer == null || area.m_creatorID != Player.m_localPlayer.GetPlayerID()))
                return false;
        return true;
    }
}

public class TeleportWorld : MonoBehaviour
{
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    public GameObject m_target_found;
    public float m_exitDistance = 1f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        s_portals.Add(this);
    }

    private void OnDestroy() => s_portals.Remove(this);
    private void Update() => UpdatePortal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        "$piece_portal $piece_portal_tag:\"" + GetText() + "\" [" + (TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected") + "]");

    // Plain use asks the player for a tag; the text they enter comes back through SetText.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold;

    public string GetText() => m_nview.GetZDO().GetString("tag");

    // Portals with the same tag connect, each to the first other one with it.
    public void SetText(string text)
    {
        m_nview.GetZDO().Set("tag", text);
        foreach (TeleportWorld portal in s_portals)
        {
            TeleportWorld other = s_portals.Find(p => p != portal && p.GetText() != "" && p.GetText() == portal.GetText());
            portal.m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, other != null ? other.m_nview.GetZDO().m_uid : ZDOID.None);
        }
    }

    private ZDO Target() => ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
    public bool TargetFound() => Target() != null;

    // Sends the player out in front of the connected portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        // The teleport starts whenever a connected portal exists, whereas the game refuses a
        // player who carries items that may not pass through portals and tells them why.
        ZDO target = Target();
        if (target != null) player.TeleportTo(target.m_position + target.m_rotation * Vector3.forward * m_exitDistance, target.m_rotation, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        if (m_target_found != null) m_target_found.SetActive(TargetFound());
    }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["piece_portal"] = "Portal",
        ["piece_portal_tag"] = "Tag",
        ["piece_portal_connected"] = "Connected",
        ["piece_portal_unconnected"] = "Not connected",
        ["piece_portal_settag"] = "Set tag",
        ["piece_noaccess"] = "You don't have access",
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Left Shift",
    };

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    /// <summary>
    /// This always returns English, unlike the game, which returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string value) => m_words[key] = value;
    public void RemoveWord(string key) => m_words.Remove(key);

    // Replaces each $word that has a translation.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_lastMessage;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    /// <summary>
    /// The type is ignored and nothing is displayed, since only the localized text is kept, whereas
    /// the game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_lastMessage = Localization.instance.Localize(text);
}
