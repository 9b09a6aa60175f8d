/*
 * Binds to XPortal's destination panel by reflection, patches it with Harmony, and runs the
 * replacement panel each frame. TryInit looks up XPortal's panel and portal-manager members. A
 * postfix on ConfigurePortal then opens this panel over XPortal's, a prefix on HandleInput mutes
 * XPortal's keys while this panel is active, and a postfix on the game's teleport records trips.
 * Open reads the dropdown's index-to-portal mapping into entries, hides XPortal's own children and
 * calls Refresh. Update keeps those children hidden, handles keys and pad buttons, and calls Close
 * once XPortal's panel is gone. Pins, history, last tab and zoom live in Store's JSON file, with
 * pins and history grouped by player and world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Calsato.PortalCompass
{
    // XPortal's own destination panel is hidden and replaced with this one: search, pinned,
    // recent and nearest portals, an A-Z list and a map. XPortal's internals are bound by
    // reflection once it has started, retried for a while if it starts late.
    [BepInPlugin(Id, "Portal Compass", Version)]
    [BepInDependency(XPortalGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.quavatro.portalpicker";
        public const string Version = "1.0.0";
        /// <summary>
        /// The dependency is soft: without XPortal the plugin loads and stays off.
        /// </summary>
        public const string XPortalGuid = "yay.spikehimself.xportal";

        /// <summary>
        /// Panel size in panel pixels, before ApplyScale's factor; Pad is the outer margin.
        /// </summary>
        const float W = 980f, H = 720f, Pad = 20f;
        const float ContentTop = 156f;      // content region top
        const float BottomBar = 72f;        // bottom action row
        const float RowH = 40f;
        const float CompactH = 32f;         // map list row
        const float FontScale = 1.15f;      // +15% on every label, text box and button
        /// <summary>
        /// Also the number of 1-6 jump keys on the Quick tab.
        /// </summary>
        const int MaxPins = 6;
        const int RecentTiles = 4;
        /// <summary>
        /// Trips kept per character, newest first.
        /// </summary>
        const int UsedMax = 50;

        static Sprite roundSprite;
        /// <summary>
        /// Read by ApplyScale on every Update, so a change in the config applies to an open panel.
        /// </summary>
        static ConfigEntry<float> uiScale;
        static ConfigEntry<int> scrollRows;
        static Sprite pinSprite, dotSprite, ringSprite;

        // list rail
        string railHover;

        // Map tab. The map is Minimap's own large-map material on a copy of its texture; pan and
        // zoom move a window (uvRect) over that texture - see PlaceMap.
        RectTransform mapArea, mapListContent, mapListViewport;
        RectTransform mapFrame, dotLayer;
        RawImage mapImage;
        Material mapMat;
        MapView mapView;
        GameObject mapOff, mapLabel;           // selected or hovered dot's name, drawn on top
        Text mapLabelText;
        RectTransform hereDot;
        Vector2 mapCenter;                     // of the map image, in its 0-1 texture space
        bool mapFitted;
        bool mapJustFitted;                    // first place only: stop MapFollowSelection from
                                               // re-centring on the selection and undoing it
        bool mapZoomDirty;                     // zoom changed, not yet written: folded into
                                               // Close's Save so ten wheel notches are not ten
                                               // serialisations of the store file
        const float DefaultZoom = 0.12f;
        RectTransform selRing, hoverRing;
        CanvasGroup youTag;

        // context menu over the panel
        GameObject ctxMenu, ctxBlocker;
        Image pinButtonIcon;
        /// <summary>
        /// Seconds until PlacePlayers runs again on the map tab.
        /// </summary>
        float playerRefresh;
        const float TagsFrom = 0.08f;
        const float TagsFull = 0.06f;

        static MethodInfo mIsExplored;

        const float MinZoom = 0.01f;

        static Plugin instance;

        static FieldInfo fMainPanel, fDropdown, fMapping, fThisPortal;
        static FieldInfo fNameInput, fDefaultToggle, fPingButton;
        /// <summary>
        /// Read once in TryInit; every portal lookup goes through it.
        /// </summary>
        static object portalsManager;
        static MethodInfo mGetById;
        static PropertyInfo pPanelInstance;   // XPortal.UI.PortalConfigurationPanel.Instance
        static object xpConfig;               // XPortal.XPortalConfig.Instance

        GameObject mainPanel;
        Dropdown dropdown;
        InputField xpName;
        Toggle xpDefault;
        Button xpOk, xpCancel, xpPing;

        GameObject canvasGo, builtFor;
        CanvasScaler scaler;
        Image mainImg;                 // XPortal's panel background, hidden while this panel is open
        /// <summary>
        /// Set only when this panel disabled the image, so Close re-enables only what it turned
        /// off.
        /// </summary>
        bool hidMainImg;
        XpPortal thisPortal;

        GameObject root;
        Font font;
        InputField search, nameField;
        Text countLabel, selName, selInfo, pinLabel;
        Image defaultBox;
        RectTransform quickArea, listArea, listContent, listViewport, railArea;
        ScrollRect listScroll;
        GameObject chipsRow, pingButton, clearButton;
        /// <summary>
        /// The next Nav row number; Refresh resets it.
        /// </summary>
        int navRow;
        /// <summary>
        /// caretEnd asks Update to move the search caret to the end once the field has focus.
        /// </summary>
        bool defaultOn, noDistance, caretEnd;

        // Remembered per character in this world.
        Store.Entry store;
        /// <summary>
        /// The dropdown's entry as of the last frame with an empty search; Esc brings it back.
        /// </summary>
        Entry targetBeforeSearch;

        Harmony harmony;
        /// <summary>
        /// initWait is the seconds left for retrying TryInit; initRetry is the seconds until the
        /// next try.
        /// </summary>
        float initWait, initRetry;
        bool initDone;

        static Sprite playerIcon;
        static bool playerIconLooked;
        static Sprite linkSprite, cancelSprite, pingSprite;
        static bool pingLooked;

        readonly List<(string, Text)> railLetters = new List<(string, Text)>();
        readonly List<(Entry, RectTransform, Image)> dots = new List<(Entry, RectTransform, Image)>();
        readonly HashSet<Entry> unexplored = new HashSet<Entry>();
        /// <summary>
        /// Replaced on each Open by the saved zoom or DefaultZoom.
        /// </summary>
        float mapZoom = 0.1f;
        readonly List<(RectTransform, CanvasGroup, Text)> playerDots = new List<(RectTransform, CanvasGroup, Text)>();
        /// <summary>
        /// Reused on each call to avoid a new list per refresh.
        /// </summary>
        readonly List<ZNet.PlayerInfo> tmpPlayers = new List<ZNet.PlayerInfo>();
        readonly List<CanvasGroup> nameTags = new List<CanvasGroup>();

        // XPortal's panel may already be open when this plugin becomes ready: take it over,
        // checking for a limited number of frames.
        void AdoptOpenPanel()
        {
            // Gives up after 30 frames, or once a panel has been adopted or a lookup fails.
            if (adoptChecks <= 0)
            {
                return;
            }
            adoptChecks--;
            try
            {
                object p = pPanelInstance?.GetValue(null);
                GameObject open = p == null ? null : fMainPanel.GetValue(p) as GameObject;
                if (open != null && open.activeInHierarchy)
                {
                    adoptChecks = 0;
                    Open(p);
                }
            }
            catch (Exception e)
            {
                adoptChecks = 0;
                Logger.LogWarning("Could not take over the open panel: " + e.Message);
            }
        }
        int adoptChecks = 30;

        /// <summary>
        /// Every direct child of XPortal's panel, recorded at Open.
        /// </summary>
        readonly List<GameObject> xpWidgets = new();
        // The widgets XPortal itself had hidden when this panel opened; Close leaves them hidden.
        readonly List<GameObject> xpHidden = new();
        readonly List<(string, Image, Text)> tabs = new List<(string, Image, Text)>();
        readonly List<(string, Image, Text)> chips = new List<(string, Image, Text)>();
        readonly List<Entry> entries = new();

        // Quick-tab tiles are navigable as well as List rows. Row and Col (a 0-1 fraction of the
        // width) let Up/Down pick the nearest tile in the next row.
        sealed class Nav
        {
            public Entry Entry; public Image Back; public GameObject Bar;
            public Color Normal; public float Col = 0.5f; public int Row;
        }
        /// <summary>
        /// Cleared and refilled by Refresh, in display order.
        /// </summary>
        readonly List<Nav> nav = new List<Nav>();
        /// <summary>
        /// sel indexes nav, with -1 for none. focusIn counts Updates until the search box takes
        /// focus, with -1 for idle.
        /// </summary>
        int sel = -1, focusIn = -1;

        /// <summary>
        /// One dropdown option. Index is its dropdown value, Key the portal's truncated position
        /// (empty for 'none'), Meters its distance from this portal (-1 for none).
        /// </summary>
        sealed class Entry { public int Index; public string Key, Name; public float Meters; public Vector3 Pos; }

        string tab = "quick";                 // quick | list | map; the last one is remembered
        string mode = "az";                   // List mode: az | recent | pinned | nearest
        string lastSearch = "";

        // background and panels
        static readonly Color Ink = Hex(0xF2EBDD), Dim = Hex(0xBFB3A0), Faint = Hex(0x9C917F), Orange = Hex(0xF0A43A), PinOn = Hex(0xF0A43A), PinOff = Hex(0x7A705F);
        static readonly Color Backdrop = Hex(0x16130F, 0.98f);
        static readonly Color Box = Hex(0x100E0B), RowCol = Hex(0x221D17), SelCol = Hex(0x3A2A14), PinBox = Hex(0x1C1712), TileCol = Hex(0x2E2418);
        static readonly Color Field = Hex(0x221D17);
        static readonly Color Border = Hex(0x4A3F31), BtnCol = Hex(0x2A241C), TabOff = Hex(0x1F1A15), DarkBtn = Hex(0x16130F);
        static readonly Color FriendBlue = Hex(0x9FD3FF);     // other players
        static readonly Color HoverGlow = Hex(0xFFE3A3);      // hover wash; see Glow

        /// <summary>
        /// Turns 0xRRGGBB into a Color with alpha a; 0xFF8000 gives (1, 0.5, 0).
        /// </summary>
        static Color Hex(int rgb, float a = 1f) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a);

        /// <summary>
        /// True only while the panel is built and shown.
        /// </summary>
        bool Active => root && root.activeInHierarchy;

        void Awake()
        {
            instance = this;
            uiScale = Config.Bind("Panel", "Size", 1f, new ConfigDescription("Size of the portal panel. 1 = as big as Valheim's own menus at your resolution and GUI scale (the same on a 1080p and a 4K screen).", new AcceptableValueRange<float>(0.6f, 1.6f)));
            scrollRows = Config.Bind("Panel", "Rows per scroll step", 4, new ConfigDescription("How many rows of the list one notch of the mouse wheel scrolls.", new AcceptableValueRange<int>(1, 12)));
            // If XPortal has not started yet, Update retries once a second for up to 120 seconds,
            // and the last try logs.
            if (!TryInit(false))
            {
                initWait = 120f;
            }
        }

        bool TryInit(bool final)
        {
            if (initDone)
            {
                return true;
            }
            // XPortal must be loaded and have a live plugin instance.
            if (!Chainloader.PluginInfos.TryGetValue(XPortalGuid, out PluginInfo xportal) || !xportal.Instance)
            {
                if (final)
                {
                    Logger.LogError("XPortal never started. Portal Compass stays off.");
                }
                return false;
            }
            Type panelType = AccessTools.TypeByName("XPortal.UI.PortalConfigurationPanel");
            Type managerType = AccessTools.TypeByName("XPortal.KnownPortalsManager");
            // Each lookup tolerates a missing type; the single check below decides whether to go
            // on.
            pPanelInstance = panelType == null ? null : AccessTools.Property(panelType, "Instance");
            MethodInfo configure = panelType == null ? null : AccessTools.Method(panelType, "ConfigurePortal");
            MethodInfo handleInput = panelType == null ? null : AccessTools.Method(panelType, "HandleInput");
            fMainPanel = AccessTools.Field(panelType, "mainPanel");
            fDropdown = AccessTools.Field(panelType, "targetPortalDropdown");
            fMapping = AccessTools.Field(panelType, "dropdownIndexToZDOIDMapping");
            fThisPortal = AccessTools.Field(panelType, "thisPortal");
            fNameInput = AccessTools.Field(panelType, "portalNameInputField");
            fDefaultToggle = AccessTools.Field(panelType, "defaultPortalToggle");
            fPingButton = AccessTools.Field(panelType, "pingMapButtonObject");
            portalsManager = managerType == null ? null : AccessTools.Property(managerType, "Instance")?.GetValue(null);
            mGetById = managerType == null ? null : AccessTools.Method(managerType, "GetKnownPortalById");
            try
            {
                // The config object is optional; ServerFlag treats its absence as false.
                xpConfig = AccessTools.Property(AccessTools.TypeByName("XPortal.XPortalConfig"), "Instance")?.GetValue(null);
            }
            catch
            {
            }
            // If any required member is missing, init ends with no patches, so XPortal's own panel
            // keeps working. initDone stops further retries.
            if (configure == null || handleInput == null || fMainPanel == null || fDropdown == null || fMapping == null || fThisPortal == null
                || fNameInput == null || fDefaultToggle == null || fPingButton == null || portalsManager == null || mGetById == null)
            {
                Logger.LogError("XPortal internals not found (expected XPortal 1.2.26). Portal Compass stays off; XPortal's own panel works as before.");
                initDone = true;
                return true;
            }
            // A fresh GUID makes this instance's Harmony id unique, and UnpatchSelf in OnDestroy
            // removes only its patches.
            harmony = new Harmony(Id + "." + Guid.NewGuid().ToString("N"));
            harmony.Patch(configure, postfix: new HarmonyMethod(typeof(Plugin), "AfterConfigure"));
            harmony.Patch(handleInput, prefix: new HarmonyMethod(typeof(Plugin), "BeforeHandleInput"));
            MethodInfo teleport = AccessTools.Method(typeof(TeleportWorld), "Teleport", new[] { typeof(Player) });
            // Recording trips is optional; the panel works without it.
            if (teleport != null)
            {
                harmony.Patch(teleport, postfix: new HarmonyMethod(typeof(Plugin), "AfterTeleport"));
            }
            else
            {
                Logger.LogWarning("TeleportWorld.Teleport(Player) not found: 'last used' will not be recorded.");
            }
            Logger.LogInfo("Portal Compass " + Version + " on top of XPortal.");
            initDone = true;
            return true;
        }

        /// <summary>
        /// A Harmony postfix; __instance is XPortal's panel. If opening fails, this panel closes so
        /// XPortal's shows again.
        /// </summary>
        static void AfterConfigure(object __instance)
        {
            if (!instance)
            {
                return;
            }
            try
            {
                instance.Open(__instance);
            }
            catch (Exception e)
            {
                instance.Logger.LogError(string.Format("Picker failed to open, falling back to XPortal's own panel: {0}", e));
                instance.Close();
            }
        }

        // XPortal's own key handling is skipped while this panel is open.
        static bool BeforeHandleInput() => !instance || !instance.Active;

        /// <summary>
        /// ___m_nview is Harmony's injection of the teleporting portal's m_nview field.
        /// </summary>
        static void AfterTeleport(Player player, ZNetView ___m_nview)
        {
            try
            {
                // Only teleports of the local player, while teleporting, are recorded.
                if (!player || player != Player.m_localPlayer || !player.IsTeleporting() || !___m_nview || ___m_nview.GetZDO() == null)
                {
                    return;
                }
                XpPortal from = Portal(___m_nview.GetZDO().m_uid);
                // The destination is this portal's target as XPortal's manager knows it.
                XpPortal to = from == null || !from.HasTarget() ? null : Portal(from.Target);
                if (to == null)
                {
                    return;
                }
                Store.Entry s = Store.For(StoreKey());
                // Keyed by the destination's position, the same key Open gives its entry, so
                // UsedAt can match them.
                string key = KeyOf(to.Location);
                // Moving the key to the front, removing any duplicate, and trimming to UsedMax
                // keeps the newest 50 trips.
                s.used.RemoveAll(u => u.k == key);
                s.used.Insert(0, new Store.Used { k = key, t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                if (s.used.Count > UsedMax)
                {
                    s.used.RemoveRange(UsedMax, s.used.Count - UsedMax);
                }
                Store.Save();
            }
            catch (Exception e)
            {
                instance.Logger.LogWarning("Could not record the teleport: " + e.Message);
            }
        }

        static XpPortal Portal(ZDOID id)
        {
            try
            {
                // A lookup that throws gives null, so the caller skips that portal.
                return XpPortal.Of(mGetById.Invoke(portalsManager, new object[] { id }));
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Truncated to whole metres: (12.7, 30.2, -5.9) gives "12,30,-5". Store.Load keeps only
        /// keys containing a comma.
        /// </summary>
        static string KeyOf(Vector3 p) => string.Format("{0},{1},{2}", (int)p.x, (int)p.y, (int)p.z);

        static string StoreKey()
        {
            // Gives "player@world", with fallbacks while the profile or network is not up.
            string player = Game.instance?.GetPlayerProfile()?.GetName() ?? "player";
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : "world";
            return player + "@" + world;
        }

        void Open(object panel)
        {
            mainPanel = (GameObject)fMainPanel.GetValue(panel);
            dropdown = (Dropdown)fDropdown.GetValue(panel);
            xpName = (InputField)fNameInput.GetValue(panel);
            xpDefault = (Toggle)fDefaultToggle.GetValue(panel);
            thisPortal = XpPortal.Of(fThisPortal.GetValue(panel));
            GameObject pingObject = (GameObject)fPingButton.GetValue(panel);
            // Does nothing if XPortal's panel fields are not set.
            if (!mainPanel || !dropdown || !xpName || !xpDefault || thisPortal == null)
            {
                return;
            }
            xpPing = pingObject ? pingObject.GetComponent<Button>() : null;
            xpOk = mainPanel.transform.Find("XPortal_OkayButton")?.GetComponent<Button>();
            xpCancel = mainPanel.transform.Find("XPortal_CancelButton")?.GetComponent<Button>();
            if (!xpOk || !xpCancel)
            {
                // Throwing here sends AfterConfigure to its fallback, so XPortal's panel stays in
                // use.
                throw new Exception("XPortal's OK/Cancel buttons not found");
            }
            font = dropdown.captionText ? dropdown.captionText.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            entries.Clear();
            // Each dropdown index maps to a portal id, and ZDOID.None is the "no target" option.
            // Portals the manager cannot resolve get no entry.
            foreach (KeyValuePair<int, ZDOID> pair in (Dictionary<int, ZDOID>)fMapping.GetValue(panel))
            {
                if (pair.Value == ZDOID.None)
                {
                    entries.Add(new Entry { Index = pair.Key, Key = "", Name = Localization.instance.Localize("$piece_portal_target_none"), Meters = -1f });
                }
                else
                {
                    XpPortal p = Portal(pair.Value);
                    if (p != null)
                    {
                        entries.Add(new Entry { Index = pair.Key, Key = KeyOf(p.Location), Name = p.GetFriendlyName(), Pos = p.Location, Meters = Vector3.Distance(thisPortal.Location, p.Location) });
                    }
                }
            }

            // Builds on first use, after the canvas is lost, or when XPortal hands over a
            // different panel object.
            if (!root || !canvasGo || builtFor != mainPanel)
            {
                Build();
            }
            xpWidgets.Clear();
            xpHidden.Clear();
            // Children already inactive are remembered, so Close leaves them off.
            foreach (Transform child in mainPanel.transform)
            {
                xpWidgets.Add(child.gameObject);
                if (!child.gameObject.activeSelf)
                {
                    xpHidden.Add(child.gameObject);
                }
            }
            HideXPortalWidgets();
            mainImg = mainPanel.GetComponent<Image>();
            if (mainImg && mainImg.enabled)
            {
                mainImg.enabled = false;
                hidMainImg = true;
            }
            ApplyScale();
            canvasGo.SetActive(true);

            store = Store.For(StoreKey());
            // Read on every Open, so a server change applies the next time.
            noDistance = ServerFlag("HidePortalDistance");
            foreach (var (id, back, _) in chips)
            {
                if (id == "nearest")
                {
                    // Nearest sorting needs distances.
                    back.gameObject.SetActive(!noDistance);
                }
            }
            root.SetActive(true);
            // Fills the name field without firing its listener, which would write back to XPortal.
            nameField.SetTextWithoutNotify(xpName.text);
            defaultOn = xpDefault.isOn;
            ShowDefault();
            // Each Open refits the map and, below, drops the material copy so BuildMap makes a new
            // one.
            mapFitted = false;
            if (mapMat)
            {
                Destroy(mapMat);
                mapMat = null;
            }
            foreach (var (id, back, _) in tabs)
            {
                if (id == "map")
                {
                    // Offered only while the map is available.
                    back.GetComponent<Button>().interactable = MapAvailable();
                }
            }
            // Reopens the last tab. Map is chosen only if it is available now; anything else falls
            // back to Quick.
            tab = Store.Data.lastTab == "list" ? "list" : Store.Data.lastTab == "map" && MapAvailable() ? "map" : "quick";
            mode = "az";
            search.SetTextWithoutNotify("");
            lastSearch = "";
            Refresh(true);
            focusIn = 1;
        }

        // As large as Valheim's own menus at this resolution and GUI scale, never beyond the screen.
        void ApplyScale()
        {
            if (!scaler)
            {
                return;
            }
            float gui = 1f;
            try
            {
                gui = PlatformPrefs.GetFloat("GuiScale", 1f);
            }
            catch
            {
            }
            // At 1920×1080 with GUI scale 1 and Size 1 the factor is 1, and at 3840×2160 it is 2.
            // fits caps it so the 980×720 panel uses at most 97% of the width and 96% of the
            // height.
            float wanted = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * gui * uiScale.Value;
            float fits = Mathf.Min(Screen.height * 0.96f / H, Screen.width * 0.97f / W);
            // Never below 0.1.
            float factor = Mathf.Max(0.1f, Mathf.Min(wanted, fits));
            if (!Mathf.Approximately(scaler.scaleFactor, factor))
            {
                scaler.scaleFactor = factor;
            }
        }

        void HideXPortalWidgets()
        {
            foreach (GameObject w in xpWidgets)
            {
                // Only active ones are touched.
                if (w && w.activeSelf)
                {
                    w.SetActive(false);
                }
            }
        }

        void Close()
        {
            CloseContext();
            if (canvasGo)
            {
                canvasGo.SetActive(false);
            }
            // Zoom changes from the wheel are written here.
            if (mapZoomDirty)
            {
                Store.Save();
                mapZoomDirty = false;
            }
            // Children that were active at Open are shown again.
            foreach (GameObject w in xpWidgets)
            {
                if (w && !xpHidden.Contains(w))
                {
                    w.SetActive(true);
                }
            }
            if (hidMainImg && mainImg)
            {
                mainImg.enabled = true;
            }
            hidMainImg = false;
            // XPortal's ping button stays visible only if the chosen target could be pinged.
            if (xpPing)
            {
                Entry e = SelectedEntry();
                xpPing.gameObject.SetActive(e != null && e.Key != "" && PingAllowed());
            }
            xpWidgets.Clear();
        }

        /// <summary>
        /// Needs no "nomap" world key and a server that has not disabled map pings.
        /// </summary>
        bool PingAllowed() => (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey("nomap")) && !ServerFlag("PingMapDisabled");

        static bool ServerFlag(string field)
        {
            try
            {
                // Reads XPortal's config Server.<field> by reflection. Anything missing, or any
                // value other than a true bool, counts as false.
                object value = Traverse.Create(Traverse.Create(xpConfig).Property("Server").GetValue()).Field(field).GetValue();
                return value is bool on && on;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads by key if it is read before Open has set it.
        /// </summary>
        Store.Entry CharacterStore => store ?? (store = Store.For(StoreKey()));

        /// <summary>
        /// Every entry except 'none'.
        /// </summary>
        IEnumerable<Entry> Portals => entries.Where(e => e.Key != "");

        /// <summary>
        /// 'none' is never pinned.
        /// </summary>
        bool Pinned(Entry e) => e.Key != "" && CharacterStore.pinned.Contains(e.Key);

        /// <summary>
        /// 0 for a portal that has never been used.
        /// </summary>
        long UsedAt(Entry e) => CharacterStore.used.FirstOrDefault(u => u.k == e.Key)?.t ?? 0L;

        /// <summary>
        /// Empty until the search field exists.
        /// </summary>
        string Query => search ? search.text.Trim() : "";

        // 0 = name starts with the query, 1 = a word does, 2 = anywhere, -1 = no match.
        static int Rank(Entry e, string q)
        {
            int at = e.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                return -1;
            }
            if (at == 0)
            {
                return 0;
            }
            // A later place where a word starts counts, such as "Iron" in "Biron Iron".
            while (at > 0 && char.IsLetterOrDigit(e.Name[at - 1]))
            {
                // Skips matches inside words. If none is left, IndexOf returns -1 and the result
                // is 2.
                at = e.Name.IndexOf(q, at + 1, StringComparison.OrdinalIgnoreCase);
            }
            return at > 0 ? 1 : 2;
        }

        /// <summary>
        /// Sorted by rank, then by distance unless distances are hidden, then by name.
        /// </summary>
        List<Entry> Matches(string q) => Portals
            .Select(e => (entry: e, rank: Rank(e, q)))
            .Where(x => x.rank >= 0)
            .OrderBy(x => x.rank)
            .ThenBy(x => noDistance ? 0f : x.entry.Meters)
            .ThenBy(x => x.entry.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.entry)
            .ToList();

        void Update()
        {
            // Until init is done, only the retry timer runs.
            if (!initDone && initWait > 0f)
            {
                initWait -= Time.unscaledDeltaTime;
                initRetry -= Time.unscaledDeltaTime;
                if (initRetry <= 0f || initWait <= 0f)
                {
                    initRetry = 1f;
                    TryInit(initWait <= 0f);
                }
                return;
            }
            // While this panel is closed, it checks whether XPortal's panel was already open.
            if (!Active)
            {
                AdoptOpenPanel();
                return;
            }
            // Closes once XPortal's panel is gone.
            if (!mainPanel || !mainPanel.activeInHierarchy)
            {
                Close();
                return;
            }
            // Done every frame, so XPortal's children stay hidden however they get shown.
            HideXPortalWidgets();
            if (mainImg && mainImg.enabled)
            {
                mainImg.enabled = false;
                hidMainImg = true;
            }
            // Runs every frame, so resolution and Size changes apply while open.
            ApplyScale();
            PaintRail();
            // Other players' markers are refreshed once a second on the map tab.
            if (tab == "map" && (playerRefresh -= Time.unscaledDeltaTime) <= 0f)
            {
                playerRefresh = 1f;
                PlacePlayers();
            }
            // Moves the caret to the end once the field reports focus, so typing appends to the
            // search.
            if (caretEnd && search.isFocused)
            {
                search.MoveTextEnd(false);
                caretEnd = false;
            }
            if (focusIn >= 0 && focusIn-- == 0)
            {
                Focus(search);
                caretEnd = true;
            }

            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel != 0f && tab == "list")
            {
                ScrollRows(listContent, listViewport, wheel, RowH);
            }
            // The map list scrolls by wheel only while the pointer is off the map, where the wheel
            // zooms instead.
            if (wheel != 0f && tab == "map" && !mapView.Hovered)
            {
                ScrollRows(mapListContent, mapListViewport, wheel, CompactH);
            }

            bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
            // Uses the search as it stood at the end of the last frame.
            bool typing = lastSearch.Trim().Length > 0;
            bool up = ZInput.GetKeyDown(KeyCode.UpArrow, true);
            bool down = ZInput.GetKeyDown(KeyCode.DownArrow, true);

            // XPortal's dropdown bindings are ignored in a frame where the arrow key itself was
            // pressed; that key is handled below.
            if (ZInput.GetButtonDown("JoyDPadUp") || !up && ZInput.GetButtonDown("XPortal_DropdownScrollUp"))
            {
                MoveRow(-1);
            }
            else if (ZInput.GetButtonDown("JoyDPadDown") || !down && ZInput.GetButtonDown("XPortal_DropdownScrollDown"))
            {
                MoveRow(1);
            }
            else if (ZInput.GetButtonDown("JoyDPadLeft"))
            {
                Move(-1);
            }
            else if (ZInput.GetButtonDown("JoyDPadRight"))
            {
                Move(1);
            }
            else if (ZInput.GetButtonDown("JoyButtonA"))
            {
                Link();
                return;
            }
            else if (ZInput.GetButtonDown("JoyButtonB"))
            {
                Cancel();
                return;
            }
            else if (ZInput.GetButtonDown("JoyButtonY"))
            {
                if (pingButton.activeSelf)
                {
                    Ping();
                    return;
                }
            }
            else if (ZInput.GetButtonDown("JoyButtonX"))
            {
                TogglePin();
            }
            else if (ZInput.GetButtonDown("JoyTabLeft"))
            {
                // Tab left and right step Quick ↔ List ↔ Map.
                SetTab(tab == "map" ? "list" : "quick");
            }
            else if (ZInput.GetButtonDown("JoyTabRight"))
            {
                SetTab(tab == "quick" ? "list" : "map");
            }

            // While the name field has focus, only pad buttons act. Enter or Esc hands focus back
            // to the search.
            if (nameField.isFocused)
            {
                if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true) || ZInput.GetKeyDown(KeyCode.Escape, true))
                {
                    focusIn = 1;
                }
                lastSearch = search.text;
                return;
            }

            if (ctrl && ZInput.GetKeyDown(KeyCode.Alpha1, true))
            {
                SetTab("quick");
            }
            else if (ctrl && ZInput.GetKeyDown(KeyCode.Alpha2, true))
            {
                SetTab("list");
            }
            else if (ctrl && ZInput.GetKeyDown(KeyCode.Alpha3, true))
            {
                SetTab("map");
            }
            else if (ctrl && ZInput.GetKeyDown(KeyCode.P, true))
            {
                TogglePin();
            }
            else if (up)
            {
                MoveRow(-1);
            }
            else if (down)
            {
                MoveRow(1);
            }
            else if (!typing && ZInput.GetKeyDown(KeyCode.LeftArrow, true))
            {
                Move(-1);
            }
            else if (!typing && ZInput.GetKeyDown(KeyCode.RightArrow, true))
            {
                Move(1);
            }
            else if (ZInput.GetKeyDown(KeyCode.PageUp, true))
            {
                // Page Up and Page Down move ten places in nav order.
                Move(-10);
            }
            else if (ZInput.GetKeyDown(KeyCode.PageDown, true))
            {
                Move(10);
            }
            else if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true))
            {
                // Enter while typing: no match does nothing, one match links to it, and several
                // link to the selected row, or to the top match when nothing shown is selected
                // (Refresh leaves the target alone when the top match is not shown).
                if (typing)
                {
                    // Counts matches for last frame's query, which is what is on screen.
                    List<Entry> found = Matches(lastSearch.Trim());
                    if (found.Count == 0)
                    {
                        lastSearch = search.text;
                        focusIn = 1;
                        return;
                    }
                    // With several matches, an existing selection is kept.
                    if (found.Count == 1 || sel < 0)
                    {
                        SetTarget(found[0]);
                    }
                }
                Link();
                return;
            }
            else if (ZInput.GetKeyDown(KeyCode.Escape, true) && ContextOpen)
            {
                CloseContext();
            }
            else if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                // A first Esc with a search clears it and restores the earlier target; with no
                // search, Esc cancels.
                if (lastSearch.Length > 0)
                {
                    search.DeactivateInputField();
                    search.text = "";
                    if (targetBeforeSearch != null)
                    {
                        SetTarget(targetBeforeSearch);
                        Refresh(false, targetBeforeSearch);
                    }
                    focusIn = 1;
                }
                else
                {
                    Cancel();
                    return;
                }
            }
            else if (!ctrl && !typing && tab == "quick")
            {
                // Keys 1-6 jump to the pinned tile with that number, when not typing.
                for (int k = 0; k < MaxPins; k++)
                {
                    if (ZInput.GetKeyDown(KeyCode.Alpha1 + k, true) || ZInput.GetKeyDown(KeyCode.Keypad1 + k, true))
                    {
                        string tileName = "Tile" + (k + 1);
                        int i = nav.FindIndex(n => n.Back.name == tileName);
                        if (i >= 0)
                        {
                            Select(i, true);
                        }
                    }
                }
            }
            // Saved after handling, so next frame can see what the search was before that frame's
            // input. The target is saved only while the search is empty, so Esc brings back the
            // one from before typing.
            lastSearch = search.text;
            // Saved only while the search is empty.
            if (lastSearch.Length == 0)
            {
                targetBeforeSearch = SelectedEntry();
            }
        }

        // Ctrl shortcuts and the quick tab's 1-6 keys are not typed into the search (AltGr still is).
        char ValidateSearch(string text, int index, char c)
        {
            bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
            bool alt = ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
            // Returning '\0' makes the input field drop the character. AltGr sets both keys, so it
            // still types.
            if (ctrl && !alt && (c == 'p' || c == 'P' || c == '1' || c == '2' || c == '3'))
            {
                return '\0';
            }
            // On the Quick tab, a leading digit 1-6 is a tile key. Digits after other text are
            // typed.
            if (tab == "quick" && text.Length == 0 && c >= '1' && c <= '6')
            {
                return '\0';
            }
            return c;
        }

        /// <summary>
        /// A reflection wrapper over XPortal's portal objects. Members are looked up from the first
        /// object's type and cached in statics for all later objects.
        /// </summary>
        sealed class XpPortal
        {
            static PropertyInfo pLocation, pTarget;
            static MethodInfo mFriendly, mHasTarget;

            readonly object o;
            XpPortal(object o)
            {
                this.o = o;
                if (pLocation != null)
                {
                    return;
                }
                Type t = o.GetType();
                pLocation = AccessTools.Property(t, "Location");
                pTarget = AccessTools.Property(t, "Target");
                mFriendly = AccessTools.Method(t, "GetFriendlyName");
                mHasTarget = AccessTools.Method(t, "HasTarget");
            }

            public static XpPortal Of(object o) => o == null ? null : new XpPortal(o);
            public Vector3 Location => (Vector3)pLocation.GetValue(o);
            public ZDOID Target => (ZDOID)pTarget.GetValue(o);
            public string GetFriendlyName() => (string)mFriendly.Invoke(o, null);
            public bool HasTarget() => (bool)mHasTarget.Invoke(o, null);
        }

        // Pins, travel history, last tab and map zoom, in one JSON file next to the config.
        static class Store
        {
            static File data;

            public static File Data
            {
                get
                {
                    // Loads lazily on first access.
                    Load();
                    return data;
                }
            }

            public static Entry For(string key)
            {
                Load();
                // A new key gets a new entry; it reaches disk on the next Save.
                Entry e = data.entries.FirstOrDefault(x => x.key == key);
                if (e == null)
                {
                    e = new Entry { key = key };
                    data.entries.Add(e);
                }
                return e;
            }

            static void Load()
            {
                if (data != null)
                {
                    return;
                }
                try
                {
                    data = System.IO.File.Exists(Path) ? JsonConvert.DeserializeObject<File>(System.IO.File.ReadAllText(Path)) : null;
                    if (data != null)
                    {
                        foreach (Entry e in data.entries)
                        {
                            if (e.pinned == null)
                            {
                                e.pinned = new List<string>();
                            }
                            // Drops keys with no comma, since KeyOf always writes one.
                            e.pinned.RemoveAll(k => k == null || !k.Contains(","));
                            if (e.used == null)
                            {
                                e.used = new List<Used>();
                            }
                            e.used.RemoveAll(u => u == null || u.k == null || !u.k.Contains(","));
                        }
                    }
                }
                catch (Exception e)
                {
                    // An unreadable file is copied to .bak and an empty store is used.
                    instance.Logger.LogWarning("Could not read " + Path + ", starting empty (the old file is kept as .bak): " + e.Message);
                    try
                    {
                        System.IO.File.Copy(Path, Path + ".bak", true);
                    }
                    catch
                    {
                    }
                    data = null;
                }
                if (data == null)
                {
                    data = new File();
                }
            }

            public static void Save()
            {
                try
                {
                    // Written to a temporary file first, which is then moved into place.
                    string tmp = Path + ".tmp";
                    System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(data, Formatting.Indented));
                    if (System.IO.File.Exists(Path))
                    {
                        System.IO.File.Delete(Path);
                    }
                    System.IO.File.Move(tmp, Path);
                }
                catch (Exception e)
                {
                    instance.Logger.LogWarning("Could not save " + Path + ": " + e.Message);
                }
            }

            /// <summary>
            /// Next to BepInEx's config files.
            /// </summary>
            static readonly string Path = System.IO.Path.Combine(Paths.ConfigPath, Id + ".json");

            [Serializable]
            public sealed class Used
            {
                /// <summary>
                /// t is in Unix seconds; k is a KeyOf key.
                /// </summary>
                public long t;
                public string k = "";
            }

            [Serializable]
            public sealed class Entry
            {
                public string key = "";
                public List<string> pinned = new List<string>();
                public List<Used> used = new List<Used>();
            }

            [Serializable]
            public sealed class File
            {
                public float mapZoom;
                public int version = 2;
                /// <summary>
                /// Only "list" and "map" are acted on; any other value opens Quick.
                /// </summary>
                public string lastTab = "quick";
                public List<Entry> entries = new List<Entry>();
            }
        }

        void OnDestroy()
        {
            try
            {
                // Each step is guarded, so one failure does not stop the rest.
                if (Active)
                {
                    Close();
                }
            }
            catch
            {
            }
            try
            {
                harmony?.UnpatchSelf();
            }
            catch
            {
            }
            if (canvasGo)
            {
                Destroy(canvasGo);
            }
            if (mapMat)
            {
                Destroy(mapMat);
            }
            // Cleared only if it still points at this instance.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
