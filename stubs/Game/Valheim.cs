// Stand-in for the game's own classes: the world the host sets up (portals, players, the map, the
// server's rules, text and input), with only the members the plugin, XPortal's replacement and the
// host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZDO
{
    static uint next;
    readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    ZDOID connection;
    public readonly ZDOID m_uid = new ZDOID(1, ++next);

    public string GetString(string key, string fallback = "") => strings.TryGetValue(key, out string v) ? v : fallback;
    public void Set(string key, string value) => strings[key] = value;
    public ZDOID GetConnectionZDOID() => connection;
    public void SetConnection(ZDOID target) => connection = target;
}

public sealed class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new ZDO();
    public ZDO GetZDO() => zdo;
}

public sealed class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public string m_worldName = "world";
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    void Awake() => instance = this;
    public string GetWorldName() => m_worldName;
    public void GetOtherPublicPlayers(List<PlayerInfo> players) => players.AddRange(m_players);
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    bool teleporting;

    void Awake() => m_localPlayer = this;
    public bool IsTeleporting() => teleporting;

    // The trip ends with the next frame.
    void Update() => teleporting = false;

    /// <summary>
    /// Moves the player at once and clears the flag on the next frame. In the game, a distant
    /// teleport first waits for the destination area to load.
    /// </summary>
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        teleporting = true;
    }
}

public sealed class TeleportWorld : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    // To the connected portal; with no connection, nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        // Looks up the target among the portals in the scene by uid. Unlike the game, it does not
        // check whether the player's items may pass through a portal.
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID();
        TeleportWorld to = FindObjectsOfType<TeleportWorld>().FirstOrDefault(t => t.m_nview.GetZDO().m_uid == target);
        if (target != ZDOID.None && to)
        {
            player.TeleportTo(to.transform.position, to.transform.rotation, true);
        }
    }
}

public sealed class PlayerProfile
{
    public string m_playerName = "player";
    public string GetName() => m_playerName;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public readonly PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> keys = new HashSet<string>();

    void Awake() => instance = this;
    public bool GetGlobalKey(string name) => keys.Contains(name);
    public void SetGlobalKey(string name) => keys.Add(name);
}

public sealed class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Player = 8, Ping = 12 }

    public sealed class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public RawImage m_mapImageLarge;
    public Texture2D m_mapTexture;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public RectTransform m_largeMarker;
    public List<SpriteData> m_icons = new List<SpriteData>();
    /// <summary>
    /// In this stub, exploration is decided by fog circles: a point within a circle's radius on the
    /// x-z plane counts as unexplored. The game keeps a grid of explored map pixels.
    /// </summary>
    public readonly List<(Vector3 at, float radius)> m_fog = new List<(Vector3, float)>();

    void Awake() => instance = this;

    // Fog covers what the player has not explored.
    bool IsExplored(Vector3 p) => !m_fog.Any(f => (p.x - f.at.x) * (p.x - f.at.x) + (p.z - f.at.z) * (p.z - f.at.z) < f.radius * f.radius);
}

public sealed class Localization
{
    public static readonly Localization instance = new Localization();
    /// <summary>
    /// Only these tokens have text in this stub; the game loads a full table for the chosen
    /// language.
    /// </summary>
    readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        ["piece_portal_target_none"] = "(none)",
        ["piece_portal_tag"] = "Name",
        ["piece_portal_defaultportal"] = "Default portal",
        ["hud_xportal_title"] = "XPortal",
        ["menu_cancel"] = "Cancel",
        ["hud_ping"] = "Ping",
        ["menu_ok"] = "OK",
    };

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

public static class PlatformPrefs
{
    static readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    public static float GetFloat(string key, float fallback) => floats.TryGetValue(key, out float v) ? v : fallback;
    public static void SetFloat(string key, float value) => floats[key] = value;
}

// What the keyboard, wheel and gamepad give this frame; the host sets it and clears it after.
public static class ZInput
{
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
    static readonly HashSet<string> buttons = new HashSet<string>();
    static float wheel;

    public static float GetMouseScrollWheel() => wheel;
    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key) || down.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => down.Contains(key);
    public static bool GetButtonDown(string name) => buttons.Contains(name);

    /// <summary>
    /// Input comes only from the host through Set, where the game reads devices. Held keys stay
    /// held until Clear.
    /// </summary>
    public static void Set(IEnumerable<KeyCode> heldKeys, KeyCode? pressed, string button, float scroll)
    {
        held.UnionWith(heldKeys);
        if (pressed.HasValue)
        {
            down.Add(pressed.Value);
        }
        if (button != null)
        {
            buttons.Add(button);
        }
        wheel = scroll;
    }

    public static void Clear()
    {
        held.Clear();
        down.Clear();
        buttons.Clear();
        wheel = 0f;
    }
}

public enum UGCType { Text, CharacterName }

public static class CensorShittyWords
{
    /// <summary>
    /// Returns the text unchanged; the game's filter can alter user text.
    /// </summary>
    public static string FilterUGC(string text, UGCType type, long fromUser) => text;
}
