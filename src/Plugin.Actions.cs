/*
 * Handles selection, targeting and the small actions of the picker, plus the helpers that build
 * its UI pieces. The selection is sel, an index into nav, which each Refresh rebuilds. Select
 * clamps sel, can make that entry XPortal's dropdown value through SetTarget, repaints, scrolls
 * the item into view and rewrites the bottom line. The pin, link, ping, cancel, tab and mode
 * actions either invoke XPortal's own buttons or change stored state and call Refresh. Most of
 * them then set focusIn, which makes Update give the search box focus again a couple of frames
 * later. The static helpers create RectTransform objects, place them in panel pixels and add
 * outlines, glows, underlines and selection bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Calsato.PortalCompass
{
public sealed partial class Plugin
{
    // ------------------------------------------------------------------------------- selection

    Entry SelectedEntry() => dropdown ? entries.FirstOrDefault(e => e.Index == dropdown.value) : null;

    void Select(int i, bool setTarget)
    {
        // An empty nav or any negative index gives -1, meaning nothing is selected. Any other
        // index is clamped to the last item: with 9 items, Move(10) from index 6 asks for 16 and
        // lands on 8.
        sel = nav.Count == 0 || i < 0 ? -1 : Mathf.Clamp(i, 0, nav.Count - 1);
        if (sel >= 0 && setTarget)
        {
            // Only now does the dropdown change. Callers that pass false, such as the Ping context
            // item, have already set the target themselves.
            SetTarget(nav[sel].Entry);
        }
        Paint();
        if (sel >= 0 && tab == "list")
        {
            // The Quick tab has no scroll view, so only List rows and map-list rows are scrolled
            // into view.
            EnsureVisible(nav[sel].Back.rectTransform, listContent, listViewport);
        }
        if (tab == "map")
        {
            if (sel >= 0)
            {
                EnsureVisible(nav[sel].Back.rectTransform, mapListContent, mapListViewport);
            }
            // This runs even with nothing selected, because it ends in PlaceMap, which lays out
            // the dots and the label.
            MapFollowSelection();
        }
        // ShowBottom reads the dropdown through SelectedEntry, so it must come after SetTarget.
        ShowBottom();
    }

    // The target is XPortal's own dropdown value, so its OK button links to it.
    void SetTarget(Entry e)
    {
        // Assigning value raises the dropdown's change event. The early return skips that, and the
        // re-hiding below, when the target is already this entry.
        if (dropdown.value == e.Index)
        {
            return;
        }
        dropdown.value = e.Index;
        // Brings the caption text in line with the new value.
        dropdown.RefreshShownValue();
        // Hides XPortal's own panel children again after the change, as Update also does every
        // frame.
        HideXPortalWidgets();
    }

    void Paint()
    {
        for (int i = 0; i < nav.Count; i++)
        {
            // Each item gets back its own Normal colour, because List rows and Quick tiles use
            // different backgrounds.
            nav[i].Back.color = i == sel ? SelCol : nav[i].Normal;
            if (nav[i].Bar)
            {
                nav[i].Bar.SetActive(i == sel);
            }
        }
    }

    void Move(int d)
    {
        if (nav.Count == 0)
        {
            return;
        }
        // Steps d places in nav order. With no selection it starts at the first item. Stepping
        // past the start stops at 0, and Select clamps the far end.
        Select(sel < 0 ? 0 : Mathf.Max(0, sel + d), true);
    }

    // Up/Down: the item in the next row nearest in column.
    void MoveRow(int d)
    {
        if (nav.Count == 0)
        {
            return;
        }
        if (sel < 0)
        {
            Select(0, true);
            return;
        }
        Nav from = nav[sel];
        // Row numbers come from navRow during Refresh: one per List or map-list row, and one per
        // line of Quick tiles.
        int row = from.Row + d;
        int best = -1;
        float bestGap = float.MaxValue;
        for (int i = 0; i < nav.Count; i++)
        {
            if (nav[i].Row == row)
            {
                // Col is the tile's centre as a 0-1 fraction of the width. From the middle pinned
                // tile (0.5) down to a four-wide recent row, the tiles at 0.375 and 0.625 tie at
                // 0.125. The left one wins, because only a strictly smaller gap replaces the best.
                float gap = Mathf.Abs(nav[i].Col - from.Col);
                if (gap < bestGap)
                {
                    best = i;
                    bestGap = gap;
                }
            }
        }
        // If no item has that row, as at the top or bottom edge, the selection stays where it is.
        if (best >= 0)
        {
            Select(best, true);
        }
    }

    void EnsureVisible(RectTransform item, RectTransform content, RectTransform viewport)
    {
        // Forces layout groups and size fitters to run first; otherwise freshly built rows may not
        // have their final position and height yet.
        Canvas.ForceUpdateCanvases();
        // Gives the item's top edge as a positive distance down from the content top.
        // anchoredPosition.y is negative below the top, and the pivot term moves the point from
        // the pivot to the top edge.
        float top = -item.anchoredPosition.y - item.rect.height * (1f - item.pivot.y);
        float bottom = top + item.rect.height, h = viewport.rect.height;
        // The content's y is how far it has been scrolled up, so the visible band runs from y to y
        // + h.
        float y = content.anchoredPosition.y;
        // An item above the band is scrolled to the top; an item below is scrolled until its
        // bottom meets the viewport bottom. For example, an item spanning 400 to 440 in a 300 px
        // viewport scrolled to 0 gives y = 440 − 300 = 140.
        if (top < y)
        {
            y = top;
        }
        else if (bottom > y + h)
        {
            y = bottom - h;
        }
        // Scrolling never goes above the top of the content.
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Max(0f, y));
    }

    /// <summary>
    /// The 'none' entry stores -1 m. It, and every entry when the server hides distances, show as
    /// empty. Otherwise 1500 m reads "1.5 km" and 999.6 m reads "999 m", because the cast
    /// truncates.
    /// </summary>
    string Dist(float m) => m < 0 || noDistance ? "" : m >= 1000 ? $"{m / 1000:0.0} km" : $"{(int)m} m";

    // Eight compass sectors centred on the headings.
    string Direction(Entry e)
    {
        // Portals closer than 50 m get no bearing.
        if (noDistance || e.Meters < 50f)
        {
            return "";
        }
        float dx = e.Pos.x - thisPortal.Location.x, dz = e.Pos.z - thisPortal.Location.z;
        // Atan2(dx, dz) is 0 along +z and grows toward +x, so +z reads as north. Adding 360 keeps
        // the angle positive, and adding 22.5 centres each 45° sector on its heading. For example,
        // dx = dz = 10 gives 45 + 22.5 = 67.5°, which falls in sector 1, north-east.
        float deg = (Mathf.Atan2(dx, dz) * Mathf.Rad2Deg + 360f + 22.5f) % 360f;
        string[] word = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        return word[(int)(deg / 45f) % 8];
    }

    static string When(long t)
    {
        // A stamp of zero or less means the portal has never been used.
        if (t <= 0)
        {
            return "";
        }
        long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t;
        // Each step uses truncating division. 7300 s reads "2 h ago", 100000 s reads "yesterday"
        // and 200000 s reads "2 days ago".
        return age < 60 ? "just now" : age < 3600 ? $"{age / 60} min ago" : age < 86400 ? $"{age / 3600} h ago" : age < 172800 ? "yesterday" : $"{age / 86400} days ago";
    }

    void ShowBottom()
    {
        Entry e = SelectedEntry();
        // An empty Key marks the 'none' destination. The Link button still applies to it, but Pin
        // and Ping do not.
        bool usable = e != null && e.Key != "";
        selName.text = e == null ? "" : e.Name;
        if (!usable)
        {
            selInfo.text = "No destination: this portal leads nowhere";
        }
        else
        {
            string dir = Direction(e);
            string ago = When(UsedAt(e));
            selInfo.text = Dist(e.Meters) + (dir != "" ? " " + dir : "") + (ago == "" ? "" : " · last used " + ago);
        }
        // This hides the whole Pin button (the label's parent), not just its text.
        pinLabel.transform.parent.gameObject.SetActive(usable);
        pinLabel.text = usable && Pinned(e) ? "Unpin" : "Pin";
        if (pinButtonIcon)
        {
            // The icon colour is the reverse of the label: a pinned portal shows the dim icon next
            // to "Unpin".
            pinButtonIcon.color = usable && Pinned(e) ? PinOff : PinOn;
        }
        // Ping needs a destination, XPortal's ping button, and a world and server that allow
        // pinging.
        pingButton.SetActive(usable && xpPing != null && PingAllowed());
    }

    void TogglePin()
    {
        TogglePinFor(SelectedEntry());
    }

    void TogglePinFor(Entry e)
    {
        if (e == null || e.Key == "")
        {
            return;
        }
        Store.Entry s = CharacterStore;
        // The limit counts only pins whose portal is in the current list, so pins of portals that
        // are absent here take no slot. Unpinning is never blocked.
        if (!s.pinned.Contains(e.Key) && s.pinned.Count(k => Portals.Any(p => p.Key == k)) >= MaxPins)
        {
            selInfo.text = $"{MaxPins} pins at most: unpin one first";
            // focusIn = 1 gives focus back to the search box two Updates later: the first Update
            // counts it down to 0 and the second one acts.
            focusIn = 1;
            return;
        }
        // Remove returns false when the key is absent, so this single call both unpins and decides
        // whether to add.
        if (!s.pinned.Remove(e.Key))
        {
            s.pinned.Add(e.Key);
        }
        Store.Save();
        // The refresh keeps the dropdown's current entry, or falls back to the entry just toggled.
        Refresh(false, SelectedEntry() ?? e);
        focusIn = 1;
    }

    // Linking goes through XPortal's own OK button, with the name and default flag copied over.
    void Link()
    {
        xpName.text = nameField.text;
        xpDefault.isOn = defaultOn;
        // Invoking onClick runs the same listeners a real click on XPortal's button would run.
        xpOk.onClick.Invoke();
    }

    void Cancel()
    {
        xpCancel.onClick.Invoke();
    }

    void LinkTo(Entry e)
    {
        if (e == null)
        {
            return;
        }
        // Used by double-clicks; the target is set before Link so this entry is the one sent.
        CloseContext();
        SetTarget(e);
        Link();
    }

    void Ping()
    {
        if (xpPing)
        {
            xpPing.onClick.Invoke();
        }
    }

    void SetTab(string t)
    {
        CloseContext();
        // Any open context menu closes even when the tab stays the same. A switch to the map tab
        // is refused while MapAvailable is false.
        if (t == tab || t == "map" && !MapAvailable())
        {
            return;
        }
        tab = t;
        // Written at once, so the next Open reopens this tab.
        Store.Data.lastTab = t;
        Store.Save();
        Refresh(false, SelectedEntry());
        focusIn = 1;
    }

    void SetMode(string m)
    {
        mode = m;
        Refresh(false, SelectedEntry());
        focusIn = 1;
    }

    public void ClearSearch()
    {
        // The entry is read before the text is cleared. Clearing fires the search listener, which
        // refreshes with an empty query. The second Refresh below then rebuilds around this
        // earlier entry as the kept one.
        Entry was = SelectedEntry();
        search.text = "";
        if (was != null)
        {
            SetTarget(was);
            Refresh(false, was);
        }
        focusIn = 1;
    }

    // ------------------------------------------------------------------------------ plumbing

    static void Focus(InputField f)
    {
        if (f && f.gameObject.activeInHierarchy)
        {
            // EventSystem.current can be null, so the null-conditional skips the call rather than
            // throwing.
            EventSystem.current?.SetSelectedGameObject(f.gameObject);
            f.ActivateInputField();
        }
    }
    Text Label(Transform parent, string text, int size, Color color)
    {
        Text t = NewUi("Text", parent).AddComponent<Text>();
        t.font = font;
        // Every size is scaled by FontScale: 16 becomes 18 (18.4 rounded).
        t.fontSize = Mathf.RoundToInt(size * FontScale);
        t.color = color;
        t.text = text;
        t.alignment = TextAnchor.MiddleLeft;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        // Labels never catch pointer events, so clicks pass through to the button behind them.
        t.raycastTarget = false;
        RectTransform r = t.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        // The label fills its parent; callers then trim the offsets.
        r.offsetMin = r.offsetMax = Vector2.zero;
        return t;
    }
    static GameObject NewUi(string name, Transform parent)
    {
        GameObject g = new(name, typeof(RectTransform));
        // worldPositionStays false keeps the new object's local values as set, rather than
        // preserving its world placement.
        g.transform.SetParent(parent, false);
        return g;
    }

    // Sizes are panel pixels from the top left; ApplyScale sets the canvas scale factor.
    static void Place(RectTransform r, float x, float y, float w, float h)
    {
        r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
        r.pivot = new Vector2(0f, 1f);
        r.sizeDelta = new Vector2(w, h);
        // Panel y grows downward, so it is negated. Place(r, 20, 72, 640, 48) puts the top-left
        // corner 20 px right of and 72 px below the panel's top-left.
        r.anchoredPosition = new Vector2(x, -y);
    }

    static void PlaceBottom(RectTransform r, float x, float y, float w, float h)
    {
        r.anchorMin = r.anchorMax = new Vector2(0f, 0f);
        r.pivot = new Vector2(0f, 0f);
        r.sizeDelta = new Vector2(w, h);
        // Works like Place, but measured up from the bottom-left corner.
        r.anchoredPosition = new Vector2(x, y);
    }

    static void Stretch(RectTransform r, float left, float top, float right, float bottom)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.offsetMin = new Vector2(left, bottom);
        // These are insets from each edge. right and top are negated because offsetMax is measured
        // from the top-right corner.
        r.offsetMax = new Vector2(-right, -top);
    }

    // A one-pixel outline in the border colour.
    static void Bordered(GameObject go)
    {
        Outline o = go.AddComponent<Outline>();
        o.effectColor = Border;
        // The offset draws the outline one pixel right and one below. useGraphicAlpha false keeps
        // it opaque even on near-transparent images.
        o.effectDistance = new Vector2(1f, -1f);
        o.useGraphicAlpha = false;
    }

    // The selected row or tile is marked by a bar as well as by colour.
    static GameObject SelBar(Transform parent)
    {
        GameObject g = NewUi("SelBar", parent);
        RectTransform r = (RectTransform)g.transform;
        r.anchorMin = new Vector2(0f, 0f);
        r.anchorMax = new Vector2(0f, 1f);
        r.pivot = new Vector2(0f, 0.5f);
        // Stretched vertically with -12 height, the bar leaves 6 px clear at the top and bottom.
        // It is 4 px wide and sits 3 px from the left edge.
        r.sizeDelta = new Vector2(4f, -12f);
        r.anchoredPosition = new Vector2(3f, 0f);
        Image img = g.AddComponent<Image>();
        img.color = PinOn;
        img.raycastTarget = false;
        // Starts hidden; Paint shows it only on the selected item.
        g.SetActive(false);
        return g;
    }

    // A strip under the active tab or chip, created on first use.
    static void Underline(Transform parent, bool on)
    {
        // The strip is found by name, so repeated Refresh calls reuse it instead of stacking new
        // strips.
        Transform r = parent.Find("Underline");
        if (!r)
        {
            GameObject g = NewUi("Underline", parent);
            RectTransform t = (RectTransform)g.transform;
            t.anchorMin = new Vector2(0f, 0f);
            t.anchorMax = new Vector2(1f, 0f);
            t.pivot = new Vector2(0.5f, 0f);
            t.sizeDelta = new Vector2(0f, 3f);
            t.anchoredPosition = Vector2.zero;
            Image img = g.AddComponent<Image>();
            img.color = PinOn;
            img.raycastTarget = false;
            r = g.transform;
        }
        r.gameObject.SetActive(on);
    }

    static void NoNav(Selectable s)
    {
        // Arrow keys are handled in Update, so Unity's own selectable navigation is switched off.
        s.navigation = new Navigation { mode = Navigation.Mode.None };
        s.transition = Selectable.Transition.None;   // no blue highlight competing with the styling
    }

    // Pointer enter/exit callbacks.
    sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Both are optional; a null action is skipped.
        /// </summary>
        public Action Show, Hide;
        public void OnPointerEnter(PointerEventData e) => Show?.Invoke();
        public void OnPointerExit(PointerEventData e) => Hide?.Invoke();
        void OnDisable() => Hide?.Invoke();   // closed while hovered: the next open must not inherit a lit row
    }

    // A warm wash over the control while the pointer is on it.
    static void Glow(GameObject go, float alpha)
    {
        GameObject glow = NewUi("Glow", go.transform);
        RectTransform r = (RectTransform)glow.transform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        glow.transform.SetAsFirstSibling();      // behind the control's text
        Image gi = glow.AddComponent<Image>();
        gi.color = new Color(HoverGlow.r, HoverGlow.g, HoverGlow.b, alpha);
        gi.raycastTarget = false;
        // Hidden until the pointer enters.
        glow.SetActive(false);

        Hover h = go.AddComponent<Hover>();
        h.Show = () => { if (glow) { glow.SetActive(true); } };
        h.Hide = () => { if (glow) { glow.SetActive(false); } };   // by level, not toggle: missed enters happen
    }

    static void Clear(Transform t)
    {
        foreach (Transform c in t)
        {
            // Destroy takes effect only at the end of the frame. Deactivating first hides the
            // child at once and takes it out of the layout groups in this frame's layout pass.
            c.gameObject.SetActive(false);
            Destroy(c.gameObject);
        }
    }
}
}
