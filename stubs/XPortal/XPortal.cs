// Stand-in for the XPortal mod (1.2.26), written from the plugin's calls: its BepInEx plugin, the
// known portals, its server config and its own destination panel, which does XPortal's work: OK
// saves the name, the target and the default portal; Cancel and Escape close; Ping pings.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace XPortal
{
    [BepInPlugin("yay.spikehimself.xportal", "XPortal", "1.2.26")]
    public sealed class XPortalPlugin : BaseUnityPlugin
    {
        internal static XPortalPlugin instance;

        void Awake()
        {
            instance = this;
            new Harmony("yay.spikehimself.xportal").Patch(AccessTools.Method(typeof(TeleportWorld), "Awake"), postfix: new HarmonyMethod(typeof(XPortalPlugin), nameof(AfterPortalBuilt)));
            new GameObject("XPortal_Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).AddComponent<UI.PortalConfigurationPanel>();
            Logger.LogInfo("XPortal 1.2.26 loaded.");
        }

        internal void Log(string text) => Logger.LogInfo(text);

        // A new portal links to the default portal.
        static void AfterPortalBuilt(TeleportWorld __instance)
        {
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            if (KnownPortalsManager.Instance.DefaultPortal != ZDOID.None && zdo.GetConnectionZDOID() == ZDOID.None)
            {
                zdo.SetConnection(KnownPortalsManager.Instance.DefaultPortal);
            }
        }
    }

    public sealed class KnownPortal
    {
        readonly TeleportWorld portal;

        internal KnownPortal(TeleportWorld portal) => this.portal = portal;

        ZDO Zdo => portal.GetComponent<ZNetView>().GetZDO();
        public ZDOID Id => Zdo.m_uid;
        public string Name => Zdo.GetString("tag");
        public Vector3 Location => portal.transform.position;
        public ZDOID Target => Zdo.GetConnectionZDOID();
        public string GetFriendlyName() => Name == "" ? "Unnamed portal" : Name;
        public bool HasTarget() => Target != ZDOID.None;
    }

    public sealed class KnownPortalsManager
    {
        public static KnownPortalsManager Instance { get; } = new KnownPortalsManager();

        // Kept on this computer only.
        public ZDOID DefaultPortal { get; internal set; }

        public List<KnownPortal> Portals => Object.FindObjectsOfType<TeleportWorld>().Select(t => new KnownPortal(t)).ToList();

        public KnownPortal GetKnownPortalById(ZDOID id) => Portals.FirstOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException("Unknown portal " + id);
    }

    public sealed class XPortalConfig
    {
        public sealed class ServerConfig
        {
            public bool HidePortalDistance, PingMapDisabled;
        }

        public static XPortalConfig Instance { get; } = new XPortalConfig();
        public ServerConfig Server { get; } = new ServerConfig();
    }
}

namespace XPortal.UI
{
    public sealed class PortalConfigurationPanel : MonoBehaviour
    {
        public static PortalConfigurationPanel Instance { get; private set; }

        GameObject mainPanel, pingMapButtonObject;
        Dropdown targetPortalDropdown;
        Dictionary<int, ZDOID> dropdownIndexToZDOIDMapping = new Dictionary<int, ZDOID>();
        KnownPortal thisPortal;
        InputField portalNameInputField;
        Toggle defaultPortalToggle;

        void Awake()
        {
            Instance = this;
            mainPanel = Widget("XPortal_MainPanel", transform, "");
            RectTransform r = (RectTransform)mainPanel.transform;
            r.sizeDelta = new Vector2(420f, 330f);
            mainPanel.AddComponent<Image>();
            VerticalLayoutGroup v = mainPanel.AddComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset(10, 10, 10, 10);
            v.spacing = 6f;
            Widget("XPortal_Title", mainPanel.transform, Localization.instance.Localize("$hud_xportal_title"));
            targetPortalDropdown = Widget("XPortal_TargetDropdown", mainPanel.transform, "").AddComponent<Dropdown>();
            targetPortalDropdown.captionText = targetPortalDropdown.GetComponentInChildren<Text>();
            targetPortalDropdown.captionText.font = new Font("Norse");
            targetPortalDropdown.onValueChanged.AddListener(_ => ShowWidgets());
            portalNameInputField = Widget("XPortal_NameInput", mainPanel.transform, "").AddComponent<InputField>();
            portalNameInputField.textComponent = portalNameInputField.GetComponentInChildren<Text>();
            defaultPortalToggle = Widget("XPortal_DefaultToggle", mainPanel.transform, Localization.instance.Localize("$piece_portal_defaultportal")).AddComponent<Toggle>();
            pingMapButtonObject = Widget("XPortal_PingButton", mainPanel.transform, Localization.instance.Localize("$hud_ping"));
            pingMapButtonObject.AddComponent<Button>().onClick.AddListener(Ping);
            Widget("XPortal_OkayButton", mainPanel.transform, Localization.instance.Localize("$menu_ok")).AddComponent<Button>().onClick.AddListener(Save);
            Widget("XPortal_CancelButton", mainPanel.transform, Localization.instance.Localize("$menu_cancel")).AddComponent<Button>().onClick.AddListener(Hide);
            mainPanel.SetActive(false);
        }

        static GameObject Widget(string name, Transform parent, string caption)
        {
            GameObject g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            g.AddComponent<LayoutElement>().preferredHeight = 36f;
            Text t = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
            t.transform.SetParent(g.transform, false);
            t.text = caption;
            return g;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConfigurePortal(ZDOID portalId)
        {
            thisPortal = KnownPortalsManager.Instance.GetKnownPortalById(portalId);
            dropdownIndexToZDOIDMapping.Clear();
            dropdownIndexToZDOIDMapping[0] = ZDOID.None;
            targetPortalDropdown.options.Clear();
            targetPortalDropdown.options.Add(new Dropdown.OptionData(Localization.instance.Localize("$piece_portal_target_none")));
            foreach (KnownPortal p in KnownPortalsManager.Instance.Portals.Where(p => p.Id != portalId).OrderBy(p => p.GetFriendlyName()))
            {
                dropdownIndexToZDOIDMapping[targetPortalDropdown.options.Count] = p.Id;
                targetPortalDropdown.options.Add(new Dropdown.OptionData(p.GetFriendlyName()));
            }
            portalNameInputField.SetTextWithoutNotify(thisPortal.Name);
            defaultPortalToggle.isOn = KnownPortalsManager.Instance.DefaultPortal == portalId;
            int index = dropdownIndexToZDOIDMapping.FirstOrDefault(m => m.Value == thisPortal.Target).Key;
            targetPortalDropdown.value = index;
            targetPortalDropdown.RefreshShownValue();
            mainPanel.SetActive(true);
            ShowWidgets();
        }

        // Run each frame while the panel is open.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInput()
        {
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                Hide();
            }
        }

        void Update()
        {
            if (mainPanel.activeSelf)
            {
                HandleInput();
            }
        }

        ZDOID Target => dropdownIndexToZDOIDMapping.TryGetValue(targetPortalDropdown.value, out ZDOID id) ? id : ZDOID.None;

        void ShowWidgets()
        {
            foreach (Transform child in mainPanel.transform)
            {
                child.gameObject.SetActive(true);
            }
            bool noPing = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey("nomap") || XPortalConfig.Instance.Server.PingMapDisabled;
            pingMapButtonObject.SetActive(Target != ZDOID.None && !noPing);
        }

        void Save()
        {
            ZDO zdo = FindObjectsOfType<ZNetView>().First(v => v.GetZDO().m_uid == thisPortal.Id).GetZDO();
            zdo.Set("tag", portalNameInputField.text);
            zdo.SetConnection(Target);
            KnownPortalsManager manager = KnownPortalsManager.Instance;
            if (defaultPortalToggle.isOn)
            {
                manager.DefaultPortal = thisPortal.Id;
            }
            else if (manager.DefaultPortal == thisPortal.Id)
            {
                manager.DefaultPortal = ZDOID.None;
            }
            Hide();
        }

        void Ping()
        {
            KnownPortal target = KnownPortalsManager.Instance.GetKnownPortalById(Target);
            // Only writes a log line; XPortal's own button pings the target on the map.
            XPortalPlugin.instance.Log($"Ping: {target.GetFriendlyName()} at {target.Location.x:0}, {target.Location.z:0}");
        }

        public void Hide() => mainPanel.SetActive(false);
    }
}
