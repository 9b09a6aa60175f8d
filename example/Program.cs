// The host: plays the game and the player around the plugin. It reads one command a line from
// standard input, loads XPortal's stand-in and the plugin through the BepInEx stand-in, and prints
// what the player would see. The only argument is the config folder (BepInEx/config by default).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XPortal;
using XPortal.UI;

static class Host
{
    /// <summary>
    /// Portals made by the portal command, keyed by the tag given there; a repeated tag replaces
    /// the entry, but the earlier portal object stays in the scene.
    /// </summary>
    static readonly Dictionary<string, TeleportWorld> portals = new();
    /// <summary>
    /// The chain MoveTo last entered, from its target up to the root. The next move compares
    /// against it by reference to decide which objects get exit and which get enter events.
    /// </summary>
    static List<GameObject> hovered = new();

    static int Main(string[] args)
    {
        // Set for this thread before anything runs, so numbers formatted or parsed without a
        // culture, here and in code loaded later, use a dot as the decimal point.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Made absolute before any plugin binds its config. With no argument this is
        // BepInEx/config under the working folder.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // The scene has to exist before the first command, since player, other, fog, world and
        // character go straight to the singletons made here.
        BuildWorld();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits the line into words, where a double-quoted run is one word without its
            // quotes: click "Save As" gives the two words click and Save As, and "" gives an empty
            // word.
            List<string> w = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
            // Blank lines and lines whose first word starts with # are skipped.
            if (w.Count == 0 || w[0].StartsWith("#"))
            {
                continue;
            }
            // A failing command is printed and the rest still run. Run returns false only for
            // quit, which has already called Engine.Quit, so Main returns at once.
            try
            {
                if (!Run(w, line.Trim()))
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"! {line.Trim()}: {e.Message}");
            }
        }
        // End of input: every object is destroyed, so their OnDisable and OnDestroy run, as quit
        // also does.
        Engine.Quit();
        return 0;
    }

    // The scene the game has before any mod loads.
    static void BuildWorld()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("Game").AddComponent<Game>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("Player").AddComponent<Player>();
        Minimap map = new GameObject("Minimap").AddComponent<Minimap>();
        map.m_textureSize = 2048;
        map.m_pixelSize = 12f;
        map.m_mapTexture = new Texture2D(256, 256);
        map.m_mapImageLarge = new GameObject("map_large", typeof(RectTransform)).AddComponent<RawImage>();
        map.m_mapImageLarge.material = new Material();
        // A 32-pixel sprite over its whole texture with a centred pivot, told apart by the
        // texture's name.
        Sprite Icon(string name) => Sprite.Create(new Texture2D(32, 32) { name = name }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        map.m_largeMarker = (RectTransform)new GameObject("player_marker", typeof(RectTransform)).transform;
        map.m_largeMarker.gameObject.AddComponent<Image>().sprite = Icon("marker");
        map.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Player, m_icon = Icon("player") });
        map.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Ping, m_icon = Icon("ping") });
    }

    /// <summary>
    /// Always invariant: 1.5 parses, while 1,5 throws a FormatException that Main prints.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// An unknown tag throws KeyNotFoundException, reported by Main's catch.
    /// </summary>
    static ZDO Zdo(string portal) => portals[portal].GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Gives a readable error while Instance is null, e.g. for open or close before load xportal.
    /// </summary>
    static PortalConfigurationPanel Panel => PortalConfigurationPanel.Instance ?? throw new Exception("XPortal is not loaded");

    static bool Run(List<string> w, string line)
    {
        // The line after its first word, with quotes and inner spaces kept; only type uses it.
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "portal":
                // portal TAG X Y Z: the ZNetView and its tag come before TeleportWorld is added,
                // so the tag is already on the ZDO when that component's Awake runs.
                GameObject g = new GameObject("Portal", typeof(ZNetView));
                g.transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                g.GetComponent<ZNetView>().GetZDO().Set("tag", w[1]);
                portals[w[1]] = g.AddComponent<TeleportWorld>();
                break;
            case "link":
                // One way only: link A B points A at B and leaves B's own link alone; link A none
                // clears A's.
                Zdo(w[1]).SetConnection(w[2] == "none" ? ZDOID.None : Zdo(w[2]).m_uid);
                break;
            case "player":
                Player.m_localPlayer.transform.position = new Vector3(F(w[1]), F(w[2]), F(w[3]));
                // An optional fifth word is the yaw in degrees; without it the player faces 0.
                Player.m_localPlayer.transform.rotation = Quaternion.Euler(0f, w.Count > 4 ? F(w[4]) : 0f, 0f);
                break;
            case "other":
                // Ids are 100 plus the count already listed, so each is distinct: the first other
                // player gets 100, the second 101. Height is always 0.
                ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = w[1], m_characterID = new ZDOID(100 + ZNet.instance.m_players.Count, 1), m_position = new Vector3(F(w[2]), 0f, F(w[3])) });
                break;
            case "fog":
                // fog X Z R adds a point at height 0 with radius R to the map's fog list.
                Minimap.instance.m_fog.Add((new Vector3(F(w[1]), 0f, F(w[2])), F(w[3])));
                break;
            // server nomap sets the global key. Any other word falls to the next case, where flags
            // only ever turn on: server hidedistance then server noping leaves both set, and an
            // unknown word changes nothing.
            case "server" when w[1] == "nomap":
                ZoneSystem.instance.SetGlobalKey("nomap");
                break;
            case "server":
                XPortalConfig.Instance.Server.HidePortalDistance |= w[1] == "hidedistance";
                XPortalConfig.Instance.Server.PingMapDisabled |= w[1] == "noping";
                break;
            case "screen":
                // The third argument asks for fullscreen; the new size changes the rect of every
                // root canvas at once.
                Screen.SetResolution(int.Parse(w[1]), int.Parse(w[2]), true);
                break;
            case "guiscale":
                PlatformPrefs.SetFloat("GuiScale", F(w[1]));
                break;
            case "character":
                Game.instance.GetPlayerProfile().m_playerName = w[1];
                break;
            case "world":
                ZNet.instance.m_worldName = w[1];
                break;
            case "load":
                // load xportal loads the XPortal assembly; any other word loads PortalCompass.
                Chainloader.Load(Assembly.Load(w[1] == "xportal" ? "XPortal" : "PortalCompass"));
                break;
            case "quit":
                // Objects are destroyed here, and false tells Main to stop without a second
                // Engine.Quit.
                Engine.Quit();
                return false;
            case "open":
                Panel.ConfigurePortal(Zdo(w[1]).m_uid);
                // Three frames, each with Update, LateUpdate, layout and destroys, so the panel
                // has settled before the next command reads it.
                Frames(3);
                break;
            case "teleport":
                portals[w[1]].Teleport(Player.m_localPlayer);
                Frames(3);
                break;
            case "close":
                Panel.Hide();
                Frames(3);
                break;
            case "wait":
                // Seconds rounded to whole frames of Engine.Step: wait 1 runs 16 frames, and wait
                // 0.1 runs 2 (1.6 rounded).
                Frames((int)Math.Round(F(w[1]) / Engine.Step));
                break;
            case "key":
                // key ctrl+shift+s: the last part is the key, matched without regard to case. Each
                // earlier part is a modifier, ctrl, alt, or anything else, which counts as
                // LeftShift.
                string[] parts = w[1].Split('+');
                KeyCode key = Enum.Parse<KeyCode>(parts[^1], true);
                KeyCode[] held = parts[..^1].Select(m => m == "ctrl" ? KeyCode.LeftControl : m == "alt" ? KeyCode.LeftAlt : KeyCode.LeftShift).ToArray();
                // Only letters and digits type a character. Letter codes equal their lowercase
                // characters (A is 97, a), top-row digits equal theirs, and keypad digits are
                // shifted down: Keypad3 is 259, giving '0' + 3, which is 3.
                string typed = key >= KeyCode.A && key <= KeyCode.Z ? ((char)key).ToString()
                    : key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? ((char)key).ToString()
                    : key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9 ? ((char)('0' + key - KeyCode.Keypad0)).ToString() : "";
                // Shift upper-cases the typed text; the key is down for one frame only (see
                // Input).
                Input(() => ZInput.Set(held, key, null, 0f), held.Contains(KeyCode.LeftShift) ? typed.ToUpperInvariant() : typed);
                break;
            case "button":
                // button NAME holds a named button for one frame, with no keys down.
                Input(() => ZInput.Set(new KeyCode[0], null, w[1], 0f));
                break;
            case "type":
                // The rest of the line goes in one frame to whatever is selected, spaces and
                // quotes included.
                Input(null, rest);
                break;
            case "click":
            case "dclick":
            case "rclick":
                // dclick sends two press-and-click pairs in the same frame, with clickCount 1 and
                // then 2.
                Click(Find(w[1]), w[0] == "rclick" ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, w[0] == "dclick" ? 2 : 1);
                break;
            case "hover":
                GameObject over = Find(w[1]);
                // Find runs now, on the current screen, while the pointer move is queued for the
                // start of the next frame.
                Input(null, "", () => MoveTo(over, Centre(over)));
                break;
            case "wheel":
                GameObject under = w.Count > 2 ? Find(w[2]) : null;
                // wheel AMOUNT [TARGET] sets the scroll amount for one frame. With a target, the
                // pointer also moves there and an OnScroll goes to the first scroll handler at or
                // above it.
                Input(() => ZInput.Set(new KeyCode[0], null, null, F(w[1])), "", under == null ? null : () =>
                {
                    MoveTo(under, Centre(under));
                    ExecuteEvents.ExecuteHierarchy<IScrollHandler>(under, new PointerEventData(EventSystem.current) { position = Centre(under), scrollDelta = new Vector2(0f, F(w[1])) }, (h, e) => h.OnScroll((PointerEventData)e));
                });
                break;
            case "drag":
                Drag(Find(w[1]), new Vector2(F(w[2]), F(w[3])));
                break;
            case "show":
                Show();
                break;
            case "portals":
                // Each line gives a portal's tag, its rounded position, the tag of the portal it
                // links to, and (default) when KnownPortalsManager names it. A link to a ZDO none
                // of these portals owns makes First throw, and Main reports that.
                foreach (TeleportWorld portal in portals.Values)
                {
                    ZDO zdo = portal.GetComponent<ZNetView>().GetZDO();
                    ZDOID to = zdo.GetConnectionZDOID();
                    Vector3 p = portal.transform.position;
                    string target = to == ZDOID.None ? "none" : portals.Values.Select(t => t.GetComponent<ZNetView>().GetZDO()).First(z => z.m_uid == to).GetString("tag");
                    Console.WriteLine($"{zdo.GetString("tag")} at {p.x:0},{p.y:0},{p.z:0} -> {target}{(KnownPortalsManager.Instance.DefaultPortal == zdo.m_uid ? " (default)" : "")}");
                }
                break;
            default:
                Console.WriteLine("! unknown command: " + line);
                break;
        }
        return true;
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Engine.Frame();
        }
    }

    // One frame with this input, then two idle ones.
    static void Input(Action set, string chars = "", Action pointer = null)
    {
        // The key state is set before the frame so its Updates see it, and it is cleared right
        // after, so a key is down for exactly one frame.
        set?.Invoke();
        UnityEngine.Input.inputString = chars;
        if (pointer != null)
        {
            // Queued, so pointer events run at the start of the frame, before any Update.
            Engine.Post(pointer);
        }
        if (chars != "")
        {
            // Characters reach only what is selected when the frame starts, through its
            // OnUpdateSelected.
            Engine.Post(() => ExecuteEvents.Execute<IUpdateSelectedHandler>(EventSystem.current.currentSelectedGameObject, new BaseEventData(EventSystem.current), (h, e) => h.OnUpdateSelected(e)));
        }
        Engine.Frame();
        // Reset after the frame, so the idle frames and the next command start with no key,
        // button, wheel or text.
        ZInput.Clear();
        UnityEngine.Input.inputString = "";
        Frames(2);
    }

    // ------------------------------------------------------------------ the pointer

    static Vector2 Centre(GameObject g)
    {
        Vector3[] c = new Vector3[4];
        ((RectTransform)g.transform).GetWorldCorners(c);
        // The midpoint of the bottom-left corner (c[0]) and the top-right corner (c[2]): a 100 by
        // 40 rect with its bottom-left at 10,20 gives 60,40.
        return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
    }

    /// <summary>
    /// Fresh data on each call, so nothing carries over from one event to the next.
    /// </summary>
    static PointerEventData Data(Vector2 at, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clicks = 1) =>
        new PointerEventData(EventSystem.current) { position = at, button = button, clickCount = clicks };

    // Enter and exit as the pointer moves from one object to another, then a move to all it is over.
    static void MoveTo(GameObject target, Vector2 at)
    {
        // The target and each ancestor up to its root count as under the pointer.
        List<GameObject> chain = new();
        for (Transform t = target.transform; t != null; t = t.parent)
        {
            chain.Add(t.gameObject);
        }
        PointerEventData data = Data(at);
        // Exits go first, to objects no longer under the pointer, then enters go to newly reached
        // ones. An object in both the old and the new chain gets neither.
        foreach (GameObject g in hovered.Where(g => !chain.Any(c => ReferenceEquals(c, g))))
        {
            ExecuteEvents.Execute<IPointerExitHandler>(g, data, (h, e) => h.OnPointerExit((PointerEventData)e));
        }
        foreach (GameObject g in chain.Where(g => !hovered.Any(c => ReferenceEquals(c, g))))
        {
            ExecuteEvents.Execute<IPointerEnterHandler>(g, data, (h, e) => h.OnPointerEnter((PointerEventData)e));
        }
        hovered = chain;
        // The move goes to each object of the chain, target first, not just to the first handler.
        chain.ForEach(g => ExecuteEvents.Execute<IPointerMoveHandler>(g, data, (h, e) => h.OnPointerMove((PointerEventData)e)));
    }

    // A press leaves the selection unless it lands on the selected object, as Unity's input module does.
    static void Press(GameObject target, PointerEventData data)
    {
        MoveTo(target, data.position);
        // GetEventHandler gives the nearest object at or above the target with an ISelectHandler.
        // Comparing it with the selection keeps a field selected when the press is inside it.
        if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != EventSystem.current.currentSelectedGameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        // Pointer down goes only to the first handler at or above the target.
        ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, data, (h, e) => h.OnPointerDown((PointerEventData)e));
    }

    static void Click(GameObject target, PointerEventData.InputButton button, int clicks)
    {
        Vector2 at = Centre(target);
        Input(null, "", () =>
        {
            // Press and click once per count, each carrying its own clickCount, so the second
            // event of a double click reports 2.
            for (int n = 1; n <= clicks; n++)
            {
                PointerEventData data = Data(at, button, n);
                Press(target, data);
                ExecuteEvents.ExecuteHierarchy<IPointerClickHandler>(target, data, (h, e) => h.OnPointerClick((PointerEventData)e));
            }
        });
    }

    // Pressed at the centre, moved by delta, released: no click.
    static void Drag(GameObject target, Vector2 delta)
    {
        Vector2 at = Centre(target);
        Input(null, "", () =>
        {
            Press(target, Data(at));
            // One OnDrag carries the whole delta, and its position is the centre plus that delta:
            // starting at 60,40 and moving by 30,0 it reports 90,40.
            ExecuteEvents.ExecuteHierarchy<IDragHandler>(target, new PointerEventData(EventSystem.current) { position = at + delta, delta = delta }, (h, e) => h.OnDrag((PointerEventData)e));
        });
    }

    // ------------------------------------------------------------------ the screen

    static IEnumerable<Canvas> Canvases => UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.transform.parent == null).OrderBy(c => c.sortingOrder);

    static IEnumerable<(GameObject, int)> Drawn(Transform t, int depth)
    {
        // An object inactive by itself ends its branch. Children follow in sibling order, with
        // depth counting from the canvas at 0.
        if (!t.gameObject.activeSelf)
        {
            yield break;
        }
        yield return (t.gameObject, depth);
        foreach (Transform child in t)
        {
            foreach (var d in Drawn(child, depth + 1))
            {
                yield return d;
            }
        }
    }

    // Not cut off by a mask and not faded out.
    static bool Visible(GameObject g)
    {
        // c holds g's corners, and m holds those of each masking ancestor in turn.
        Vector3[] c = new Vector3[4], m = new Vector3[4];
        ((RectTransform)g.transform).GetWorldCorners(c);
        for (Transform t = g.transform; t != null; t = t.parent)
        {
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            // A CanvasGroup on g or on any ancestor with alpha under 0.01 hides it.
            if (group && group.alpha < 0.01f)
            {
                return false;
            }
            // g's own RectMask2D does not clip g itself. An ancestor's mask hides g only when
            // there is no overlap at all, and edges that just touch count as outside.
            if (t != g.transform && t.GetComponent<RectMask2D>())
            {
                ((RectTransform)t).GetWorldCorners(m);
                if (c[2].x <= m[0].x || c[0].x >= m[2].x || c[2].y <= m[0].y || c[0].y >= m[2].y)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Null for no Text, a disabled Text or empty text, so such objects can never be found or shown
    /// by their text.
    /// </summary>
    static string ShownText(GameObject g) => g.GetComponent<Text>() is Text t && t.enabled && !string.IsNullOrEmpty(t.text) ? t.text : null;

    static GameObject Find(string spec)
    {
        // NAME#N picks the Nth match in drawing order, counting from 1; without #N the last match
        // is taken. #0, or an N past the count, throws.
        Match m = Regex.Match(spec, "^(.*)#(\\d+)$");
        string name = m.Success ? m.Groups[1].Value : spec;
        // Matches by object name or by shown text, among visible objects in the active branches of
        // root canvases, taken in sortingOrder.
        List<GameObject> hits = Canvases.SelectMany(c => Drawn(c.transform, 0)).Select(d => d.Item1)
            .Where(g => (g.name == name || ShownText(g) == name) && Visible(g)).ToList();
        if (hits.Count == 0)
        {
            throw new Exception("nothing visible is called " + name);
        }
        return m.Success ? hits[int.Parse(m.Groups[2].Value) - 1] : hits[^1];
    }

    /// <summary>
    /// True when t has a direct child with that name that is active by itself.
    /// </summary>
    static bool Lit(Transform t, string strip) => t.Find(strip) is Transform s && s.gameObject.activeSelf;

    // Each visible text, those of one widget on one line; > marks the selected row or tile, * the tab
    // or chip on. Markers of the map and the context menu give their place in their parent.
    static void Show()
    {
        foreach (Canvas canvas in Canvases)
        {
            List<string> lines = new();
            Transform lastParent = null;
            foreach (var (g, depth) in Drawn(canvas.transform, 0))
            {
                string text = ShownText(g);
                // Objects with these names are printed with their anchored position, whether or
                // not they have text.
                bool marker = g.name is "Dot" or "Here" or "Player" or "SelRing" or "CtxMenu";
                // Objects with neither text nor a marker name, and anything not Visible, are
                // skipped.
                if (text == null && !marker || !Visible(g))
                {
                    continue;
                }
                if (marker)
                {
                    Vector2 p = ((RectTransform)g.transform).anchoredPosition;
                    lines.Add($"{new string(' ', depth * 2)}{g.name} {p.x:0},{p.y:0}");
                    // Reset so that the text after a marker starts a line of its own.
                    lastParent = null;
                    continue;
                }
                Transform parent = g.transform.parent;
                // Texts that follow one another under the same parent join one line, as A | B, but
                // only when that parent has a Graphic or a LayoutElement.
                if (ReferenceEquals(parent, lastParent) && (parent.GetComponent<Graphic>() || parent.GetComponent<LayoutElement>()))
                {
                    lines[^1] += " | " + text;
                    continue;
                }
                lastParent = parent;
                string mark = "";
                for (Transform t = g.transform; t != null; t = t.parent)
                {
                    // Walking up from the text, each match overwrites the mark found below it, so
                    // the outermost ancestor with an active SelBar child, or a Tab_ or Chip_ name
                    // with an active Underline, decides. SelBar wins on the same object.
                    mark = Lit(t, "SelBar") ? "> " : (t.name.StartsWith("Tab_") || t.name.StartsWith("Chip_")) && Lit(t, "Underline") ? "* " : mark;
                }
                lines.Add(new string(' ', depth * 2) + mark + text);
            }
            if (lines.Count > 0)
            {
                // A header with the canvas's CanvasScaler factor, or 1.00 without one; canvases
                // with nothing to show print nothing.
                Console.WriteLine($"== {canvas.name} (scale {canvas.GetComponent<CanvasScaler>()?.scaleFactor ?? 1f:0.00})");
                lines.ForEach(Console.WriteLine);
            }
        }
    }
}
