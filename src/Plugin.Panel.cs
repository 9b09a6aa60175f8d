/*
 * Builds the picker's canvas and fills it with portal entries. Build creates one overlay canvas
 * for each XPortal panel object: the header, default toggle, search box, tab strip, the three
 * content areas and the bottom buttons. Refresh empties every content container and the nav list,
 * rebuilds the active tab's rows, tiles or map dots, and selects again. Each navigable row or tile
 * appends a Nav record with a row number from navRow; Select, MoveRow and the number keys depend
 * on this. The map tab draws the game's minimap texture through a copy of its material. Panning
 * and zooming move a uv window, and PlaceMap recomputes every dot, tag and ring from that window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    // ------------------------------------------------------------------------------- building

    void Build()
    {
        // The old tab and chip tuples point into the canvas about to be destroyed, and the loops
        // below add fresh ones.
        tabs.Clear();
        chips.Clear();
        if (canvasGo)
        {
            // A rebuild replaces the whole canvas, not individual parts.
            Destroy(canvasGo);
        }
        canvasGo = new GameObject("PortalCompassCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        // Puts the canvas on Unity's built-in UI layer.
        canvasGo.layer = 5;
        // The canvas survives scene loads, so it is created once and reused across Opens.
        DontDestroyOnLoad(canvasGo);
        Canvas canvas = canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 2100;
        scaler = canvasGo.GetComponent<CanvasScaler>();
        // Constant pixel size lets ApplyScale set scaleFactor directly, from the screen size and
        // the game's GUI scale.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.referencePixelsPerUnit = 50f;
        // Open compares this with the current XPortal panel and rebuilds only when the panel
        // object has changed.
        builtFor = mainPanel;

        GameObject frame = NewUi("Frame", canvasGo.transform);
        RectTransform fr = (RectTransform)frame.transform;
        // The frame is W × H (980 × 720) panel pixels, centred on the screen.
        fr.pivot = fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0.5f);
        fr.sizeDelta = new Vector2(W, H);
        fr.anchoredPosition = Vector2.zero;
        Image frameImg = frame.AddComponent<Image>();
        // The frame copies the look of XPortal's panel background when it has one; otherwise it
        // uses a plain fill.
        Image xpImg = mainPanel.GetComponent<Image>();
        if (xpImg)
        {
            frameImg.sprite = xpImg.sprite;
            frameImg.type = xpImg.type;
            frameImg.color = xpImg.color;
            frameImg.material = xpImg.material;
            frameImg.pixelsPerUnitMultiplier = xpImg.pixelsPerUnitMultiplier;
        }
        else
        {
            frameImg.color = Hex(0x5D3B21);
        }

        root = NewUi("PortalCompass", frame.transform);
        RectTransform rr = (RectTransform)root.transform;
        rr.anchorMin = Vector2.zero;
        rr.anchorMax = Vector2.one;
        rr.offsetMin = rr.offsetMax = Vector2.zero;

        GameObject backdrop = NewUi("Backdrop", root.transform);
        RectTransform br = (RectTransform)backdrop.transform;
        br.anchorMin = Vector2.zero;
        br.anchorMax = Vector2.one;
        // The backdrop is inset 10 px so the frame's border shows around it.
        br.offsetMin = new Vector2(10f, 10f);
        br.offsetMax = new Vector2(-10f, -10f);
        backdrop.AddComponent<Image>().color = Backdrop;

        Text title = Label(root.transform, Localization.instance.Localize("$hud_xportal_title"), 26, Orange);
        Place(title.rectTransform, Pad, 16f, 280f, 44f);
        title.fontStyle = FontStyle.Bold;
        Place(Label(root.transform, Localization.instance.Localize("$piece_portal_tag"), 16, Orange).rectTransform, 306f, Pad, 64f, 38f);
        // The name field is bordered and sits in the header row, 372 px from the left.
        nameField = Input(root.transform, Localization.instance.Localize("$piece_portal_tag.."), 17, false);
        Place((RectTransform)nameField.transform, 372f, Pad, 300f, 38f);
        // Mirrors each edit into XPortal's name field without firing that field's own listeners.
        // Link copies the text over again just before OK.
        nameField.onValueChanged.AddListener(v =>
        {
            if (xpName)
            {
                xpName.SetTextWithoutNotify(v);
            }
        });

        // Default-portal checkbox, with XPortal's meaning spelled out on hover.
        GameObject def = NewUi("Default", root.transform);
        Place((RectTransform)def.transform, 730f, Pad, 230f, 38f);
        Image defImg = def.AddComponent<Image>();
        // A near-invisible image gives the button a click target over its whole area. Its alpha is
        // below RoundAll's 0.05 cut, so it is not rounded either.
        defImg.color = new Color(0f, 0f, 0f, 0.01f);
        Button defButton = def.AddComponent<Button>();
        defButton.targetGraphic = defImg;
        NoNav(defButton);
        GameObject box = NewUi("Box", def.transform);
        RectTransform boxRect = (RectTransform)box.transform;
        boxRect.anchorMin = boxRect.anchorMax = new Vector2(0f, 0.5f);
        boxRect.pivot = new Vector2(0f, 0.5f);
        boxRect.sizeDelta = new Vector2(22f, 22f);
        boxRect.anchoredPosition = new Vector2(4f, 0f);
        defaultBox = box.AddComponent<Image>();
        // The box only draws; clicks go to the parent button.
        defaultBox.raycastTarget = false;
        Bordered(box);
        // The caption starts 32 px in, just right of the 22 px box placed at 4 px.
        Label(def.transform, Localization.instance.Localize("$piece_portal_defaultportal"), 16, Ink).rectTransform.offsetMin = new Vector2(32f, 0f);
        defButton.onClick.AddListener(() =>
        {
            // This flag stays local until Link copies it to XPortal's toggle.
            defaultOn = !defaultOn;
            ShowDefault();
            focusIn = 1;
        });

        GameObject tip = NewUi("DefaultTip", root.transform);
        RectTransform tipRect = (RectTransform)tip.transform;
        tipRect.anchorMin = tipRect.anchorMax = new Vector2(1f, 1f);
        tipRect.pivot = new Vector2(1f, 1f);
        tipRect.sizeDelta = new Vector2(420f, 128f);
        // Anchored top-right and placed 62 px down, the tip opens just below the header row.
        tipRect.anchoredPosition = new Vector2(-20f, -62f);
        tip.AddComponent<Image>().color = Hex(0x0C0A08, 0.99f);
        Bordered(tip);
        Text tipText = Label(tip.transform, "When this box is on, this portal is the default portal.\nEach new portal that you build connects to the default portal immediately.\nYou can have only one default portal. This setting is on your computer only.", 15, Ink);
        tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
        tipText.alignment = TextAnchor.UpperLeft;
        tipText.rectTransform.offsetMin = new Vector2(12f, 10f);
        tipText.rectTransform.offsetMax = new Vector2(-12f, -10f);
        tip.SetActive(false);
        Hover tipHover = def.AddComponent<Hover>();
        tipHover.Show = () =>
        {
            tip.SetActive(true);
            // Made the last sibling so the tip draws over the search box and tabs.
            tip.transform.SetAsLastSibling();
        };
        tipHover.Hide = () => tip.SetActive(false);

        // Search box with match count and clear button.
        GameObject searchBox = NewUi("SearchBox", root.transform);
        Place((RectTransform)searchBox.transform, Pad, 72f, 640f, 48f);
        searchBox.AddComponent<Image>().color = Field;
        Bordered(searchBox);
        Underline(searchBox.transform, true);
        search = Input(searchBox.transform, "Search portals: just start typing", 19, true);
        RectTransform sr = (RectTransform)search.transform;
        sr.anchorMin = Vector2.zero;
        sr.anchorMax = Vector2.one;
        sr.offsetMin = new Vector2(6f, 0f);
        // The input stops 250 px short of the right edge, leaving room for the match count and the
        // clear button.
        sr.offsetMax = new Vector2(-250f, 0f);
        // The input's own image is transparent, so the search box's fill and underline show
        // through.
        search.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        // Every edit refreshes with no kept entry. During a search, that makes the top match the
        // target.
        search.onValueChanged.AddListener(_ => Refresh(false, null));
        // Filters the keys the panel uses as shortcuts out of the search text.
        search.onValidateInput = ValidateSearch;
        countLabel = Label(searchBox.transform, "", 14, Dim);
        countLabel.alignment = TextAnchor.MiddleRight;
        // The count ends 56 px from the right, just left of the 48 px clear button that sits 3 px
        // in.
        countLabel.rectTransform.offsetMax = new Vector2(-56f, 0f);
        clearButton = NewUi("Clear", searchBox.transform);
        RectTransform cr = (RectTransform)clearButton.transform;
        cr.anchorMin = new Vector2(1f, 0f);
        cr.anchorMax = new Vector2(1f, 1f);
        cr.pivot = new Vector2(1f, 0.5f);
        // Full height minus 6 px, so 3 px of the box shows above and below.
        cr.sizeDelta = new Vector2(48f, -6f);
        cr.anchoredPosition = new Vector2(-3f, 0f);
        Image clearImg = clearButton.AddComponent<Image>();
        clearImg.color = BtnCol;
        Button clear = clearButton.AddComponent<Button>();
        clear.targetGraphic = clearImg;
        NoNav(clear);
        Text clearX = Label(clearButton.transform, "x", 20, Ink);
        clearX.alignment = TextAnchor.MiddleCenter;
        clearX.fontStyle = FontStyle.Bold;
        Hover clearHover = clearButton.AddComponent<Hover>();
        clearHover.Show = () => clearX.color = Orange;
        clearHover.Hide = () => clearX.color = Ink;
        clear.onClick.AddListener(ClearSearch);
        // Refresh shows it only while the search has text.
        clearButton.SetActive(false);
        // Adds the right-click clear and the double-click select-all.
        search.gameObject.AddComponent<SearchClicks>().Owner = this;

        // Tabs
        float x = 670f;
        foreach (var (id, caption) in new[] { ("quick", "Quick"), ("list", "List"), ("map", "Map") })
        {
            float width = id == "map" ? 126 : 82;
            GameObject tabGo = NewUi("Tab_" + id, root.transform);
            Place((RectTransform)tabGo.transform, x, 72f, width, 48f);
            x += width;
            Image back = tabGo.AddComponent<Image>();
            Button button = tabGo.AddComponent<Button>();
            button.targetGraphic = back;
            NoNav(button);
            Glow(tabGo, 0.22f);
            Text text = Label(tabGo.transform, caption, 17, Ink);
            text.alignment = TextAnchor.MiddleCenter;
            // id is a fresh variable on each pass of foreach, so each listener keeps its own tab
            // id.
            button.onClick.AddListener(() => SetTab(id));
            // Kept so Refresh can recolour and underline the active tab.
            tabs.Add((id, back, text));
        }

        Place(Label(root.transform, "Up/Down move · Left/Right across tiles (not while typing) · Enter link · Esc clear, then close", 13, Faint).rectTransform, 24f, 126f, 680f, 22f);
        Text tabHint = Label(root.transform, "Last tab reopens · Ctrl+1/2/3", 13, Faint);
        tabHint.alignment = TextAnchor.MiddleRight;
        Place(tabHint.rectTransform, 716f, 126f, 240f, 22f);

        // Quick tab
        GameObject quick = NewUi("Quick", root.transform);
        quickArea = (RectTransform)quick.transform;
        // The Quick area runs from ContentTop (156) to 80 px above the bottom, 940 × 484 px. The
        // mask hides tiles that would overflow it.
        Stretch(quickArea, Pad, ContentTop, Pad, 80f);
        quick.AddComponent<RectMask2D>();
        VerticalLayoutGroup qv = quick.AddComponent<VerticalLayoutGroup>();
        qv.spacing = 10f;
        qv.childControlHeight = qv.childControlWidth = true;
        qv.childForceExpandHeight = false;
        qv.childForceExpandWidth = true;

        // List tab: sort chips, scrolling list, letter rail
        chipsRow = NewUi("Chips", root.transform);
        // The chips sit at the top of the list region; the list itself starts below them, at 200.
        Place((RectTransform)chipsRow.transform, Pad, ContentTop, 940f, 34f);
        float cx = 0f;
        foreach (var (id, caption) in new[] { ("az", "A-Z"), ("recent", "Recent"), ("pinned", "Pinned"), ("nearest", "Nearest") })
        {
            GameObject chip = NewUi("Chip_" + id, chipsRow.transform);
            Place((RectTransform)chip.transform, cx, 0f, 108f, 34f);
            // Chips are 108 px wide on a 116 px step, so each gap is 8 px.
            cx += 116f;
            Image back = chip.AddComponent<Image>();
            Button button = chip.AddComponent<Button>();
            button.targetGraphic = back;
            NoNav(button);
            Glow(chip, 0.22f);
            Text text = Label(chip.transform, caption, 15, Ink);
            text.alignment = TextAnchor.MiddleCenter;
            button.onClick.AddListener(() => SetMode(id));
            chips.Add((id, back, text));
        }

        GameObject list = NewUi("List", root.transform);
        listArea = (RectTransform)list.transform;
        Stretch(listArea, Pad, 200f, Pad, 80f);
        GameObject scroll = NewUi("Scroll", list.transform);
        RectTransform scrollRect = (RectTransform)scroll.transform;
        scrollRect.anchorMin = Vector2.zero;
        scrollRect.anchorMax = Vector2.one;
        scrollRect.offsetMin = Vector2.zero;
        // 30 px are left free on the right for the letter rail.
        scrollRect.offsetMax = new Vector2(-30f, 0f);
        scroll.AddComponent<Image>().color = Box;
        listScroll = scroll.AddComponent<ScrollRect>();
        listScroll.horizontal = false;
        listScroll.movementType = ScrollRect.MovementType.Clamped;
        // Zero sensitivity turns off the ScrollRect's own wheel handling. Update scrolls instead,
        // through ScrollRows, a set number of rows per notch.
        listScroll.scrollSensitivity = 0f;
        GameObject viewport = NewUi("Viewport", scroll.transform);
        listViewport = (RectTransform)viewport.transform;
        listViewport.anchorMin = Vector2.zero;
        listViewport.anchorMax = Vector2.one;
        listViewport.offsetMin = new Vector2(6f, 6f);
        listViewport.offsetMax = new Vector2(-6f, -6f);
        viewport.AddComponent<RectMask2D>();
        // A near-invisible graphic lets the viewport receive pointer events over empty space. Its
        // alpha is under RoundAll's cut, so it stays square.
        viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
        GameObject content = NewUi("Content", viewport.transform);
        listContent = (RectTransform)content.transform;
        listContent.anchorMin = new Vector2(0f, 1f);
        listContent.anchorMax = new Vector2(1f, 1f);
        listContent.pivot = new Vector2(0.5f, 1f);
        // The content is anchored to the top. Its width follows the viewport and its height comes
        // from the size fitter below.
        listContent.sizeDelta = Vector2.zero;
        VerticalLayoutGroup lv = content.AddComponent<VerticalLayoutGroup>();
        lv.spacing = 4f;
        lv.childControlHeight = lv.childControlWidth = true;
        lv.childForceExpandHeight = false;
        lv.childForceExpandWidth = true;
        // Preferred height makes the content as tall as its rows, which gives EnsureVisible and
        // ScrollRows their scroll range.
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        listScroll.viewport = listViewport;
        listScroll.content = listContent;

        BuildMapArea();

        GameObject rail = NewUi("Rail", list.transform);
        railArea = (RectTransform)rail.transform;
        railArea.anchorMin = new Vector2(1f, 0f);
        railArea.anchorMax = new Vector2(1f, 1f);
        railArea.pivot = new Vector2(1f, 0.5f);
        // 24 px wide, pinned to the right edge of the list region, in the gap left beside the
        // scroll view.
        railArea.sizeDelta = new Vector2(24f, 0f);
        railArea.anchoredPosition = Vector2.zero;
        VerticalLayoutGroup rv = rail.AddComponent<VerticalLayoutGroup>();
        rv.childControlHeight = rv.childControlWidth = true;
        // Each letter cell gets an equal share of the rail's height. RailLetterAt relies on that
        // when it turns a pointer y into a letter index.
        rv.childForceExpandHeight = true;
        rail.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
        // Clicks and drags on the rail jump the list to a letter.
        rail.AddComponent<RailScrub>().Owner = this;

        // Bottom bar
        GameObject line = NewUi("Line", root.transform);
        RectTransform lr = (RectTransform)line.transform;
        lr.anchorMin = new Vector2(0f, 0f);
        lr.anchorMax = new Vector2(1f, 0f);
        lr.pivot = new Vector2(0.5f, 0f);
        // Runs from BottomBar (72) to 74 px above the bottom: a 2 px line above the action row.
        lr.offsetMin = new Vector2(Pad, BottomBar);
        lr.offsetMax = new Vector2(-Pad, 74f);
        line.AddComponent<Image>().color = Border;

        selName = Label(root.transform, "", 15, Ink);
        // Kept hidden; ShowBottom still writes the selected name into it.
        selName.gameObject.SetActive(false);
        selInfo = Label(root.transform, "", 15, Dim);
        PlaceBottom(selInfo.rectTransform, 24f, 14f, 440f, 44f);
        selInfo.horizontalOverflow = HorizontalWrapMode.Wrap;

        // Buttons are placed right to left from x = 960: Link 830–960, Cancel 700–820, Ping
        // 590–690, Pin 470–580.
        float right = 960f;
        BottomButton("Link", 130f, ref right, Orange, DarkBtn, LinkSprite()).onClick.AddListener(Link);
        BottomButton(Localization.instance.Localize("$menu_cancel"), 120f, ref right, BtnCol, Ink, CancelSprite()).onClick.AddListener(Cancel);
        Button ping = BottomButton(Localization.instance.Localize("$hud_ping"), 100f, ref right, BtnCol, Ink, PingSprite());
        ping.onClick.AddListener(Ping);
        pingButton = ping.gameObject;
        Button pin = BottomButton("Pin", 110f, ref right, BtnCol, Ink, PinSprite());
        pin.onClick.AddListener(TogglePin);
        pinLabel = pin.GetComponentInChildren<Text>();
        // Every icon passed to BottomButton creates a child named Icon, which ShowBottom recolours
        // for pinned entries.
        pinButtonIcon = pin.transform.Find("Icon").GetComponent<Image>();
        pinButtonIcon.color = PinOn;

        // Runs last, so every plain image built above gets the rounded sprite.
        RoundAll(root.transform);
    }

    // Bottom-bar buttons, laid out right to left.
    Button BottomButton(string text, float w, ref float right, Color back, Color ink, Sprite icon = null)
    {
        // Reserves w pixels for this button, then a 10 px gap for the next one to its left.
        right -= w;
        GameObject go = NewUi("Btn", root.transform);
        PlaceBottom((RectTransform)go.transform, right, 14f, w, 44f);
        right -= 10f;
        Image img = go.AddComponent<Image>();
        img.color = back;
        // The orange Link button gets no outline and a stronger glow than the others.
        if (back != Orange)
        {
            Bordered(go);
        }
        Button b = go.AddComponent<Button>();
        b.targetGraphic = img;
        NoNav(b);
        Glow(go, back == Orange ? 0.45f : 0.22f);
        Text t = Label(go.transform, text, 16, ink);
        t.alignment = TextAnchor.MiddleCenter;
        t.fontStyle = FontStyle.Bold;
        if (icon)
        {
            Icon(go.transform, icon, ink, 14f, 20f);
            // When there is an icon, the text moves right to clear it.
            t.rectTransform.offsetMin = new Vector2(28f, 0f);
        }
        return b;
    }

    void ShowDefault()
    {
        if (defaultBox)
        {
            // The box is filled orange while the default flag is on.
            defaultBox.color = defaultOn ? PinOn : Field;
        }
    }

    /// <summary>
    /// dark marks the search input. It sits inside its own bordered box, so it gets no border of
    /// its own.
    /// </summary>
    InputField Input(Transform parent, string placeholder, int size, bool dark)
    {
        GameObject go = NewUi("Input", parent);
        Image img = go.AddComponent<Image>();
        img.color = Field;
        if (!dark)
        {
            Bordered(go);
        }
        InputField f = go.AddComponent<InputField>();
        NoNav(f);
        Text text = Label(go.transform, "", size, Ink);
        // With rich text off, names containing angle brackets show exactly as typed.
        text.supportRichText = false;
        text.rectTransform.offsetMin = new Vector2(8f, 0f);
        text.rectTransform.offsetMax = new Vector2(-8f, 0f);
        Text hint = Label(go.transform, placeholder, size - 1, Faint);
        hint.fontStyle = FontStyle.Italic;
        hint.rectTransform.offsetMin = new Vector2(8f, 0f);
        hint.rectTransform.offsetMax = new Vector2(-8f, 0f);
        // The placeholder shows while the text is empty.
        f.textComponent = text;
        f.placeholder = hint;
        f.targetGraphic = img;
        f.lineType = InputField.LineType.SingleLine;
        f.caretColor = Ink;
        return f;
    }

    // ------------------------------------------------------------------------------- contents

    void Refresh(bool selectCurrent = false, Entry keep = null)
    {
        // The query is trimmed, so spaces alone count as no search.
        string q = Query;
        // Every container is emptied and every reference into the old map layer is dropped,
        // because Clear destroys those objects.
        Clear(quickArea);
        Clear(listContent);
        Clear(railArea);
        railLetters.Clear();
        Clear(mapListContent);
        dots.Clear();
        unexplored.Clear();
        nameTags.Clear();
        playerDots.Clear();
        hereDot = null;
        youTag = null;
        selRing = null;
        hoverRing = null;
        Clear(dotLayer);
        // Both restart here; the Build calls below append items in display order, and Select
        // indexes into the result.
        nav.Clear();
        navRow = 0;

        quickArea.gameObject.SetActive(tab == "quick");
        listArea.gameObject.SetActive(tab == "list");
        chipsRow.SetActive(tab == "list");
        mapArea.gameObject.SetActive(tab == "map");
        foreach (var (id, back, label) in tabs)
        {
            bool on = id == tab;
            // While the map is unavailable, its tab is drawn greyed out.
            bool off = id == "map" && !MapAvailable();
            back.color = off ? Hex(0x15130F) : on ? SelCol : TabOff;
            label.color = off ? Faint : on ? Orange : Dim;
            Underline(back.transform, on);
        }
        foreach (var (id, back, label) in chips)
        {
            bool on = id == mode;
            back.color = on ? SelCol : TabOff;
            label.color = on ? Orange : Dim;
            Underline(back.transform, on);
        }

        int total = Portals.Count();
        // With a query, Matches returns hits in rank order; without one, every portal is returned
        // in dropdown order, and each tab sorts its own.
        List<Entry> hits = q.Length > 0 ? Matches(q) : Portals.ToList();
        clearButton.SetActive(search.text.Length > 0);
        countLabel.text = q.Length == 0 ? $"{total} portals"
            : hits.Count == 0 ? "no match"
            : hits.Count == 1 ? "1 match · Enter to link"
            : $"{hits.Count} of {total} · Enter = top match";

        // Exactly one tab builder runs, filling only the visible area.
        if (tab == "quick")
        {
            BuildQuick(q, hits);
        }
        else if (tab == "map")
        {
            BuildMap(q, hits);
        }
        else
        {
            BuildList(q, hits);
        }

        // While typing, the top match becomes the target; otherwise the selection is kept.
        int pick;
        bool setTarget = false;
        // A kept entry outranks the top match, so actions that refresh during a search (pin, tab,
        // mode, clear) keep their selection.
        if (q.Length > 0 && keep == null)
        {
            // In List's Recent or Pinned mode the top match can be filtered out. Then pick is -1,
            // nothing is selected, and the target stays as it was.
            pick = hits.Count > 0 ? nav.FindIndex(n => n.Entry == hits[0]) : -1;
            setTarget = pick >= 0;
        }
        else
        {
            // Without a query, the dropdown's current entry stays selected. It is -1 if this tab
            // has no row for it.
            Entry want = keep ?? SelectedEntry();
            pick = nav.FindIndex(n => n.Entry == want);
        }
        Select(pick, setTarget);
        RoundAll(quickArea);
        RoundAll(listContent);
        RoundAll(mapListContent);
        // A context menu opened before this rebuild is raised above the new content.
        if (ContextOpen)
        {
            ctxMenu.transform.SetAsLastSibling();
        }
    }

    void BuildQuick(string q, List<Entry> hits)
    {
        // With a query, up to four matches come first, as rows.
        if (q.Length > 0)
        {
            GameObject matches = Panel("Matches", quickArea, Box);
            VerticalLayoutGroup mv = matches.AddComponent<VerticalLayoutGroup>();
            mv.childControlHeight = mv.childControlWidth = true;
            mv.childForceExpandHeight = false;
            mv.spacing = 2f;
            mv.padding = new RectOffset(2, 2, 2, 2);
            matches.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            foreach (Entry e in hits.Take(4))
            {
                Row(matches.transform, e, false);
            }
            if (hits.Count == 0)
            {
                Hint(matches.transform, "No portal matches. Esc clears the search.");
            }
            // For example, 9 hits shows "5 more".
            if (hits.Count > 4)
            {
                Hint(matches.transform, $"{hits.Count - 4} more: keep typing, or see them all on the List tab (Ctrl+2).");
            }
        }

        // Pins appear in stored order. Keys whose portal is not in this list are skipped, and at
        // most six are kept.
        List<Entry> pins = CharacterStore.pinned.Select(k => Portals.FirstOrDefault(e => e.Key == k)).Where(e => e != null).Take(MaxPins).ToList();
        GameObject pinnedPanel = Panel("Pinned", quickArea, PinBox);
        VerticalLayoutGroup pv = pinnedPanel.AddComponent<VerticalLayoutGroup>();
        pv.padding = new RectOffset(12, 12, 8, 12);
        pv.spacing = 8f;
        pv.childControlHeight = pv.childControlWidth = true;
        pv.childForceExpandHeight = false;
        pinnedPanel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // The key hints appear only without a query, since the 1-6 keys only jump while not
        // typing.
        SectionHead(pinnedPanel.transform, "PINNED", q.Length == 0 ? "1-6 to jump · Ctrl+P pins the selected portal" : "");
        if (pins.Count == 0)
        {
            Hint(pinnedPanel.transform, "Nothing pinned yet. Select a portal and press Pin.");
        }
        else
        {
            // Three columns of 76 px tiles.
            Transform grid = Grid(pinnedPanel.transform, 3, 76f);
            for (int i = 0; i < pins.Count; i++)
            {
                // Tile i goes on row navRow + i/3, with column (i%3 + 0.5)/3. The fifth pin (i =
                // 4) is on row navRow + 1, column 0.5. Pins are navigable only without a query, so
                // during a search Up and Down stay on the match rows.
                Tile(grid, pins[i], (i + 1).ToString(), Dist(pins[i].Meters), TileCol, true, q.Length == 0, navRow + i / 3, (i % 3 + 0.5f) / 3f);
            }
            // The ceiling of pins / 3: 4 pins take 2 rows.
            navRow += (pins.Count + 2) / 3;
        }
        // During a search, only matches and pins are shown.
        if (q.Length > 0)
        {
            return;
        }

        // Recent leaves out pinned portals, newest first, at most four.
        List<Entry> recent = Portals.Where(e => !Pinned(e) && UsedAt(e) > 0).OrderByDescending(UsedAt).Take(RecentTiles).ToList();
        GameObject recentPanel = Panel("Recent", quickArea, new Color(0f, 0f, 0f, 0f));
        VerticalLayoutGroup rv = recentPanel.AddComponent<VerticalLayoutGroup>();
        rv.padding = new RectOffset(12, 12, 4, 4);
        rv.spacing = 6f;
        rv.childControlHeight = rv.childControlWidth = true;
        rv.childForceExpandHeight = false;
        recentPanel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        SectionHead(recentPanel.transform, "RECENT", "");
        if (recent.Count == 0)
        {
            Hint(recentPanel.transform, "Portals you travel to show up here.");
        }
        else
        {
            Transform grid = Grid(recentPanel.transform, 4, 62f);
            for (int i = 0; i < recent.Count; i++)
            {
                // Empty parts are dropped, so a tile without a distance shows only the time, with
                // no stray separator.
                string sub = string.Join(" · ", new[] { When(UsedAt(recent[i])), Dist(recent[i].Meters) }.Where(s => s != ""));
                // Four columns: the sixth recent tile (i = 5) is row navRow + 1, column 1.5/4 =
                // 0.375.
                Tile(grid, recent[i], "", sub, RowCol, false, true, navRow + i / 4, (i % 4 + 0.5f) / 4f);
            }
            navRow += (recent.Count + 3) / 4;
        }
        // The Nearest section needs distances.
        if (noDistance)
        {
            return;
        }

        // As many nearest portals as fit below the other sections.
        int pinRows = (pins.Count + 2) / 3;
        // used estimates the height taken so far. An empty pinned panel counts 84; otherwise 50,
        // plus 76 per tile row, plus 10 between rows. Recent counts 70 when empty, 98 otherwise,
        // and Pad is added.
        float used = (pins.Count == 0 ? 84f : 50f + pinRows * 76f + (pinRows - 1) * 10f) + (recent.Count == 0 ? 70f : 98f) + Pad;
        // 484 is the Quick area's height (720 − 156 − 80). What remains after 10 + 22 + 14 px is
        // split into 42 px rows, capped at six. With 3 pins and some recent: used = 126 + 98 + 20
        // = 244, so (484 − 290)/42 = 4.6, giving 4 rows.
        int room = Mathf.Clamp(Mathf.FloorToInt((484f - used - 10f - 22f - 14f) / 42f), 0, 6);
        // Skips portals already shown as pinned or recent tiles.
        List<Entry> nearest = Portals.Where(e => !Pinned(e) && !recent.Contains(e)).OrderBy(e => e.Meters).Take(room).ToList();
        if (nearest.Count == 0)
        {
            return;
        }
        GameObject nearestPanel = Panel("Nearest", quickArea, new Color(0f, 0f, 0f, 0f));
        VerticalLayoutGroup nv = nearestPanel.AddComponent<VerticalLayoutGroup>();
        nv.padding = new RectOffset(12, 12, 4, 4);
        nv.spacing = 2f;
        nv.childControlHeight = nv.childControlWidth = true;
        nv.childForceExpandHeight = false;
        nearestPanel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        SectionHead(nearestPanel.transform, "NEAREST", "");
        // Nearest rows are navigable too and continue the navRow count after the tiles.
        foreach (Entry e in nearest)
        {
            Row(nearestPanel.transform, e, false);
        }
    }

    void BuildList(string q, List<Entry> hits)
    {
        // In A-Z mode with a query, hits keep their rank order from Matches.
        IEnumerable<Entry> shown = hits;
        if (mode == "recent")
        {
            // Recent lists only portals used before, newest first.
            shown = hits.Where(e => UsedAt(e) > 0).OrderByDescending(UsedAt);
        }
        else if (mode == "pinned")
        {
            shown = hits.Where(Pinned).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
        }
        else if (mode == "nearest")
        {
            shown = hits.OrderBy(e => e.Meters);
        }
        else if (q.Length == 0)
        {
            shown = hits.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);
        }
        List<Entry> rows = shown.ToList();

        // The 'none' entry heads the list only in plain A-Z with no query; it is never part of
        // Portals, so the filters above never include it.
        if (mode == "az" && q.Length == 0)
        {
            Entry none = entries.FirstOrDefault(e => e.Key == "");
            if (none != null)
            {
                Row(listContent, none, false);
            }
        }
        foreach (Entry e in rows)
        {
            // List rows also show when each portal was last used.
            Row(listContent, e, true);
        }
        if (rows.Count == 0)
        {
            Hint(listContent, mode == "recent" ? "No portal used yet." : mode == "pinned" ? "Nothing pinned yet." : "No portal matches.");
        }
        // Each rebuild starts scrolled to the top.
        listScroll.verticalNormalizedPosition = 1f;

        // The letter rail appears only for the unfiltered A-Z list.
        bool rail = mode == "az" && q.Length == 0;
        railArea.gameObject.SetActive(rail);
        if (!rail)
        {
            return;
        }
        // One cell per distinct first letter, in the order letters first appear in the sorted
        // rows. All names that start with a non-letter share "#".
        foreach (string letter in rows.Select(e => Letter(e.Name)).Distinct())
        {
            GameObject cell = NewUi("L", railArea);
            cell.AddComponent<LayoutElement>().flexibleHeight = 1f;
            Text t = Label(cell.transform, letter, 13, Dim);
            t.alignment = TextAnchor.MiddleCenter;
            t.fontStyle = FontStyle.Bold;
            // Best fit shrinks letters as small as 8 when many cells share a short rail.
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 8;
            t.resizeTextMaxSize = Mathf.RoundToInt(13 * FontScale);
            railLetters.Add((letter, t));
        }
    }

    void Row(Transform parent, Entry e, bool withWhen, bool compact = false)
    {
        GameObject row = NewUi("Row", parent);
        // Compact rows (32 px) are for the map list; others are 40 px.
        row.AddComponent<LayoutElement>().preferredHeight = compact ? CompactH : RowH;
        Image back = row.AddComponent<Image>();
        back.color = RowCol;
        Button button = row.AddComponent<Button>();
        button.targetGraphic = back;
        NoNav(button);
        Glow(row, 0.09f);
        // Every row is navigable and takes the next row number.
        nav.Add(new Nav { Entry = e, Back = back, Bar = SelBar(row.transform), Normal = RowCol, Row = navRow++ });
        RightClick click = row.AddComponent<RightClick>();
        // Right-click opens the context menu at the pointer; double-click links at once.
        click.OnRight = pos => ShowContext(e, pos);
        click.OnDouble = () => LinkTo(e);
        button.onClick.AddListener(() =>
        {
            // The row finds its current nav index by its background image.
            Select(nav.FindIndex(n => n.Back == back), true);
            focusIn = 1;
        });

        // The 'none' entry gets no pin control.
        if (e.Key != "")
        {
            GameObject hit = NewUi("PinHit", row.transform);
            RectTransform hr = (RectTransform)hit.transform;
            hr.anchorMin = new Vector2(0f, 0f);
            hr.anchorMax = new Vector2(0f, 1f);
            hr.pivot = new Vector2(0f, 0.5f);
            // A 48 px strip down the left edge takes clicks on the pin mark.
            hr.sizeDelta = new Vector2(48f, 0f);
            hr.anchoredPosition = Vector2.zero;
            Image hitImg = hit.AddComponent<Image>();
            hitImg.color = new Color(1f, 1f, 1f, 0.001f);
            Button pinHit = hit.AddComponent<Button>();
            pinHit.targetGraphic = hitImg;
            NoNav(pinHit);
            GameObject mark = NewUi("PinMark", hit.transform);
            RectTransform mr = (RectTransform)mark.transform;
            mr.anchorMin = mr.anchorMax = new Vector2(0.5f, 0.5f);
            mr.pivot = new Vector2(0.5f, 0.5f);
            mr.sizeDelta = compact ? new Vector2(20f, 20f) : new Vector2(24f, 24f);
            mr.anchoredPosition = new Vector2(2f, 0f);
            Image pinImg = mark.AddComponent<Image>();
            pinImg.sprite = PinSprite();
            pinImg.preserveAspect = true;
            pinImg.raycastTarget = false;
            pinImg.color = Pinned(e) ? PinOn : PinOff;
            Hover hover = hit.AddComponent<Hover>();
            hover.Show = () => pinImg.color = PinOn;
            // On exit the colour is read from the stored pins again, so a click that toggled the
            // pin is shown right away.
            hover.Hide = () => pinImg.color = Pinned(e) ? PinOn : PinOff;
            pinHit.onClick.AddListener(() =>
            {
                // Selects first, because TogglePin acts on the dropdown's entry.
                Select(nav.FindIndex(n => n.Back == back), true);
                TogglePin();
            });
        }

        Text name = Label(row.transform, e.Name, compact ? 16 : 17, Ink);
        name.rectTransform.offsetMin = new Vector2(50f, 0f);
        // The right offset leaves room for the when and distance columns (200), or for the
        // distance alone: 72 px compact, 90 px otherwise.
        name.rectTransform.offsetMax = new Vector2(withWhen ? -200 : compact ? -72 : -90, 0f);
        name.horizontalOverflow = HorizontalWrapMode.Wrap;
        name.verticalOverflow = VerticalWrapMode.Truncate;
        if (compact)
        {
            // Compact names shrink to fit, down to 13 × FontScale (15).
            name.resizeTextForBestFit = true;
            name.resizeTextMaxSize = name.fontSize;
            name.resizeTextMinSize = Mathf.RoundToInt(13 * FontScale);
        }
        if (withWhen)
        {
            Text when = Label(row.transform, When(UsedAt(e)), 13, Dim);
            when.rectTransform.anchorMin = new Vector2(1f, 0f);
            when.rectTransform.anchorMax = new Vector2(1f, 1f);
            when.rectTransform.pivot = new Vector2(1f, 0.5f);
            when.rectTransform.sizeDelta = new Vector2(110f, 0f);
            // The when column is 110 px wide and ends 84 px from the right, just left of the
            // distance.
            when.rectTransform.anchoredPosition = new Vector2(-84f, 0f);
        }
        Text dist = Label(row.transform, Dist(e.Meters), compact ? 14 : 15, Dim);
        dist.alignment = TextAnchor.MiddleRight;
        // The distance is right-aligned and ends 16 px from the row's right edge.
        dist.rectTransform.offsetMax = new Vector2(-16f, 0f);
    }

    void Tile(Transform grid, Entry e, string key, string sub, Color normal, bool pinned, bool navigable, int row, float col)
    {
        // Pinned tiles are named Tile1 to Tile6. Update finds the 1-6 key targets by these names.
        GameObject tile = NewUi(key != "" ? "Tile" + key : "Tile", grid);
        Image back = tile.AddComponent<Image>();
        back.color = normal;
        Button button = tile.AddComponent<Button>();
        button.targetGraphic = back;
        NoNav(button);
        Glow(tile, 0.09f);
        if (navigable)
        {
            // Tiles take the row and column passed in, so MoveRow can move between grid lines.
            nav.Add(new Nav { Entry = e, Back = back, Bar = SelBar(tile.transform), Normal = normal, Row = row, Col = col });
        }
        RightClick click = tile.AddComponent<RightClick>();
        click.OnRight = pos => ShowContext(e, pos);
        click.OnDouble = () => LinkTo(e);
        button.onClick.AddListener(() =>
        {
            // A tile with no nav entry (a pin tile during a search) sets the target directly and
            // clears sel, so no row shows as selected.
            int i = nav.FindIndex(n => n.Back == back);
            if (i >= 0)
            {
                Select(i, true);
            }
            else
            {
                SetTarget(e);
                sel = -1;
                Paint();
                ShowBottom();
            }
            focusIn = 1;
        });

        if (key != "")
        {
            Text k = Label(tile.transform, key, 12, Orange);
            k.fontStyle = FontStyle.Bold;
            k.alignment = TextAnchor.UpperLeft;
            k.rectTransform.offsetMin = new Vector2(10f, 0f);
            k.rectTransform.offsetMax = new Vector2(0f, -6f);
        }
        if (pinned)
        {
            GameObject mark = NewUi("PinMark", tile.transform);
            RectTransform mr = (RectTransform)mark.transform;
            mr.anchorMin = mr.anchorMax = new Vector2(1f, 1f);
            mr.pivot = new Vector2(1f, 1f);
            mr.sizeDelta = new Vector2(18f, 18f);
            mr.anchoredPosition = new Vector2(-8f, -6f);
            Image img = mark.AddComponent<Image>();
            img.sprite = PinSprite();
            img.preserveAspect = true;
            img.color = PinOn;
            img.raycastTarget = false;
        }
        Text name = Label(tile.transform, e.Name, 16, Ink);
        name.fontStyle = FontStyle.Bold;
        name.alignment = TextAnchor.LowerLeft;
        name.horizontalOverflow = HorizontalWrapMode.Wrap;
        name.verticalOverflow = VerticalWrapMode.Truncate;
        Text subText = Label(tile.transform, sub, 12, Dim);
        // Pinned tiles put the bold name at the bottom left and the distance at the bottom right.
        if (pinned)
        {
            name.rectTransform.offsetMin = new Vector2(10f, 6f);
            name.rectTransform.offsetMax = new Vector2(-80f, 0f);
            subText.alignment = TextAnchor.LowerRight;
            subText.rectTransform.offsetMin = new Vector2(0f, 8f);
            subText.rectTransform.offsetMax = new Vector2(-10f, 0f);
            return;
        }
        // Recent tiles put the name at the top and the time and distance line below it.
        name.alignment = TextAnchor.UpperLeft;
        name.rectTransform.offsetMin = new Vector2(10f, 0f);
        name.rectTransform.offsetMax = new Vector2(-8f, -6f);
        subText.alignment = TextAnchor.LowerLeft;
        subText.rectTransform.offsetMin = new Vector2(10f, 6f);
        subText.rectTransform.offsetMax = new Vector2(-8f, 0f);
    }

    GameObject Panel(string name, Transform parent, Color color)
    {
        GameObject go = NewUi(name, parent);
        // Callers pass a transparent colour for sections that should have no fill.
        go.AddComponent<Image>().color = color;
        return go;
    }

    void SectionHead(Transform parent, string left, string right)
    {
        GameObject go = NewUi("Head", parent);
        // A 22 px header line: bold orange title on the left, optional faint hint on the right.
        go.AddComponent<LayoutElement>().preferredHeight = 22f;
        Label(go.transform, left, 13, Orange).fontStyle = FontStyle.Bold;
        if (right != "")
        {
            Label(go.transform, right, 13, Faint).alignment = TextAnchor.MiddleRight;
        }
    }

    void Hint(Transform parent, string text)
    {
        GameObject go = NewUi("Hint", parent);
        // A 34 px italic line for empty sections and overflow notes.
        go.AddComponent<LayoutElement>().preferredHeight = 34f;
        Text t = Label(go.transform, text, 15, Faint);
        t.rectTransform.offsetMin = new Vector2(12f, 0f);
        t.fontStyle = FontStyle.Italic;
    }

    Transform Grid(Transform parent, int columns, float height)
    {
        GameObject go = NewUi("Grid", parent);
        GridLayoutGroup g = go.AddComponent<GridLayoutGroup>();
        // 916 is the Quick area's 940 px minus the panels' 12 px side padding.
        float width = 916f;
        g.spacing = new Vector2(10f, 10f);
        // Cells share that width after 10 px gaps: 3 columns give (916 − 20)/3 ≈ 298.7 px, and 4
        // give (916 − 30)/4 = 221.5 px.
        g.cellSize = new Vector2((width - 10 * (columns - 1)) / columns, height);
        g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        g.constraintCount = columns;
        go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return go.transform;
    }

    // ------------------------------------------------------------------------------------ map

    bool MapAvailable()
    {
        // The map needs the game's large-map image and texture, no "nomap" world key, and
        // distances not hidden by the server.
        if (Minimap.instance && Minimap.instance.m_mapImageLarge && Minimap.instance.m_mapTexture)
        {
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey("nomap"))
            {
                return !noDistance;
            }
        }
        return false;
    }

    void BuildMapArea()
    {
        GameObject area = NewUi("Map", root.transform);
        mapArea = (RectTransform)area.transform;
        // Takes the same region as the Quick area.
        Stretch(mapArea, Pad, ContentTop, Pad, 80f);

        GameObject list = NewUi("MapList", area.transform);
        RectTransform lr = (RectTransform)list.transform;
        lr.anchorMin = new Vector2(0f, 0f);
        lr.anchorMax = new Vector2(0f, 1f);
        lr.pivot = new Vector2(0f, 0.5f);
        // A 260 px list column down the left side.
        lr.sizeDelta = new Vector2(260f, 0f);
        lr.anchoredPosition = Vector2.zero;
        list.AddComponent<Image>().color = Box;
        ScrollRect scroll = list.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // The ScrollRect's own wheel is off here too. Update scrolls this list only while the
        // pointer is not over the map.
        scroll.scrollSensitivity = 0f;
        GameObject viewport = NewUi("Viewport", list.transform);
        mapListViewport = (RectTransform)viewport.transform;
        mapListViewport.anchorMin = Vector2.zero;
        mapListViewport.anchorMax = Vector2.one;
        mapListViewport.offsetMin = new Vector2(6f, 6f);
        mapListViewport.offsetMax = new Vector2(-6f, -6f);
        viewport.AddComponent<RectMask2D>();
        viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
        GameObject content = NewUi("Content", viewport.transform);
        mapListContent = (RectTransform)content.transform;
        mapListContent.anchorMin = new Vector2(0f, 1f);
        mapListContent.anchorMax = new Vector2(1f, 1f);
        mapListContent.pivot = new Vector2(0.5f, 1f);
        mapListContent.sizeDelta = Vector2.zero;
        VerticalLayoutGroup v = content.AddComponent<VerticalLayoutGroup>();
        v.spacing = 4f;
        v.childControlWidth = v.childControlHeight = true;
        v.childForceExpandHeight = false;
        v.childForceExpandWidth = true;
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.viewport = mapListViewport;
        scroll.content = mapListContent;

        GameObject frame = NewUi("MapFrame", area.transform);
        mapFrame = (RectTransform)frame.transform;
        mapFrame.anchorMin = Vector2.zero;
        mapFrame.anchorMax = Vector2.one;
        // The map frame starts 276 px in, leaving a 16 px gap after the list.
        mapFrame.offsetMin = new Vector2(276f, 0f);
        mapFrame.offsetMax = Vector2.zero;
        frame.AddComponent<Image>().color = Box;
        // The mask clips the map image, dots and tags to the frame.
        frame.AddComponent<RectMask2D>();
        // MapView turns wheel and drag on the frame into ZoomMap and PanMap.
        mapView = frame.AddComponent<MapView>();
        mapView.Owner = this;

        GameObject image = NewUi("MapImage", frame.transform);
        RectTransform ir = (RectTransform)image.transform;
        ir.anchorMin = Vector2.zero;
        ir.anchorMax = Vector2.one;
        ir.offsetMin = ir.offsetMax = Vector2.zero;
        mapImage = image.AddComponent<RawImage>();
        // The image never catches pointer events, so clicks reach the dots above it and drags
        // reach the frame.
        mapImage.raycastTarget = false;

        GameObject dotsGo = NewUi("Dots", frame.transform);
        // Dots, tags, rings and player markers all live on this layer, which Refresh empties.
        dotLayer = (RectTransform)dotsGo.transform;
        dotLayer.anchorMin = Vector2.zero;
        dotLayer.anchorMax = Vector2.one;
        dotLayer.offsetMin = dotLayer.offsetMax = Vector2.zero;

        mapLabel = NewUi("Label", frame.transform);
        RectTransform labelRect = (RectTransform)mapLabel.transform;
        // Anchored bottom-left like the dots, so both use the frame-local coordinates from
        // MapLocal.
        labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
        labelRect.pivot = new Vector2(0f, 0.5f);
        Image labelBack = mapLabel.AddComponent<Image>();
        labelBack.color = Hex(0x0C0A08, 0.92f);
        labelBack.raycastTarget = false;
        HorizontalLayoutGroup lh = mapLabel.AddComponent<HorizontalLayoutGroup>();
        lh.padding = new RectOffset(10, 10, 4, 4);
        lh.childControlWidth = lh.childControlHeight = true;
        ContentSizeFitter lf = mapLabel.AddComponent<ContentSizeFitter>();
        // The label's background box sizes itself to its text.
        lf.horizontalFit = lf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        mapLabelText = Label(mapLabel.transform, "", 16, Ink);
        mapLabelText.fontStyle = FontStyle.Bold;
        // ShowMapLabel shows and places it.
        mapLabel.SetActive(false);

        GameObject hint = NewUi("Hint", frame.transform);
        RectTransform hr = (RectTransform)hint.transform;
        hr.anchorMin = hr.anchorMax = new Vector2(0f, 1f);
        hr.pivot = new Vector2(0f, 1f);
        hr.anchoredPosition = new Vector2(10f, -10f);
        Image hintBack = hint.AddComponent<Image>();
        hintBack.color = Hex(0x0C0A08, 0.85f);
        hintBack.raycastTarget = false;
        HorizontalLayoutGroup hh = hint.AddComponent<HorizontalLayoutGroup>();
        hh.padding = new RectOffset(10, 10, 4, 4);
        hh.childControlWidth = hh.childControlHeight = true;
        ContentSizeFitter hf = hint.AddComponent<ContentSizeFitter>();
        hf.horizontalFit = hf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Label(hint.transform, "Click a dot to pick · wheel to zoom · drag to move", 13, Dim);

        mapOff = NewUi("Off", frame.transform);
        RectTransform or = (RectTransform)mapOff.transform;
        or.anchorMin = Vector2.zero;
        or.anchorMax = Vector2.one;
        or.offsetMin = or.offsetMax = Vector2.zero;
        Label(mapOff.transform, "The map is off on this server.", 17, Faint).alignment = TextAnchor.MiddleCenter;
        mapOff.SetActive(false);
    }

    void BuildMap(string q, List<Entry> hits)
    {
        // With the map unavailable, only the notice is shown; the list and dots are not built.
        bool on = MapAvailable();
        mapOff.SetActive(!on);
        mapImage.enabled = on;
        if (!on)
        {
            return;
        }
        // The material copy is made on first use after each Open; Open destroys the previous copy.
        EnsureMapMaterial();
        // Alphabetical without a query, in rank order with one.
        List<Entry> shown = q.Length > 0 ? hits : hits.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Entry none = entries.FirstOrDefault(e => e.Key == "");
        if (q.Length == 0 && none != null)
        {
            // 'none' leads the map list but never gets a dot.
            Row(mapListContent, none, false, true);
        }
        foreach (Entry e in shown)
        {
            Row(mapListContent, e, false, true);
        }

        foreach (Entry e in shown)
        {
            // Unexplored portals still get a dot; PlaceMap hides it unless it is selected.
            if (!Explored(e.Pos))
            {
                unexplored.Add(e);
            }
            GameObject dot = NewUi("Dot", dotLayer);
            RectTransform rt = (RectTransform)dot.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image img = dot.AddComponent<Image>();
            img.preserveAspect = true;
            Button button = dot.AddComponent<Button>();
            button.targetGraphic = img;
            NoNav(button);
            button.onClick.AddListener(() =>
            {
                // Clicking a dot selects the matching row in the map list.
                int i = nav.FindIndex(n => n.Entry == e);
                if (i >= 0)
                {
                    Select(i, true);
                }
                focusIn = 1;
            });
            RightClick click = dot.AddComponent<RightClick>();
            click.OnRight = pos => ShowContext(e, pos);
            click.OnDouble = () => LinkTo(e);
            Hover hover = dot.AddComponent<Hover>();
            hover.Show = () =>
            {
                ShowMapLabel(e, rt);
                ShowHoverRing(rt);
            };
            hover.Hide = () =>
            {
                // Moving off a dot puts the label back on the selected portal.
                ShowMapLabel(SelectedEntry(), null);
                ShowHoverRing(null);
            };
            // dots and nameTags are filled in step, so index i is the same portal in both lists.
            dots.Add((e, rt, img));
            nameTags.Add(NameTag(e.Name));
        }

        GameObject here = NewUi("Here", dotLayer);
        hereDot = (RectTransform)here.transform;
        hereDot.anchorMin = hereDot.anchorMax = Vector2.zero;
        hereDot.pivot = new Vector2(0.5f, 0.5f);
        hereDot.sizeDelta = new Vector2(44f, 44f);
        Image hereImg = here.AddComponent<Image>();
        hereImg.raycastTarget = false;
        hereImg.preserveAspect = true;
        // Uses the game's large-map player marker when there is one, otherwise a plain ring.
        Image marker = Minimap.instance.m_largeMarker ? Minimap.instance.m_largeMarker.GetComponent<Image>() : null;
        if (marker && marker.sprite)
        {
            hereImg.sprite = marker.sprite;
            hereImg.color = marker.color;
        }
        else
        {
            hereImg.sprite = RingSprite();
            hereImg.color = Ink;
        }
        youTag = NameTag("You");
        // includeInactive is needed because the tag starts inactive.
        youTag.GetComponentInChildren<Text>(true).color = Orange;

        GameObject hoverRingGo = NewUi("HoverRing", dotLayer);
        hoverRing = (RectTransform)hoverRingGo.transform;
        hoverRing.anchorMin = hoverRing.anchorMax = Vector2.zero;
        hoverRing.pivot = new Vector2(0.5f, 0.5f);
        hoverRing.sizeDelta = new Vector2(34f, 34f);
        Image hoverImg = hoverRingGo.AddComponent<Image>();
        hoverImg.sprite = RingSprite();
        hoverImg.color = new Color(1f, 1f, 1f, 0.85f);
        hoverImg.raycastTarget = false;
        hoverRingGo.SetActive(false);

        GameObject ring = NewUi("SelRing", dotLayer);
        selRing = (RectTransform)ring.transform;
        selRing.anchorMin = selRing.anchorMax = Vector2.zero;
        selRing.pivot = new Vector2(0.5f, 0.5f);
        Image ringImg = ring.AddComponent<Image>();
        ringImg.sprite = RingSprite();
        ringImg.color = PinOn;
        ringImg.raycastTarget = false;

        // The view is fitted once per Open: centred on the selected portal, or else on the player
        // or this portal. The zoom is the saved one clamped to MinZoom..1, or DefaultZoom if none
        // was saved.
        if (!mapFitted)
        {
            // Forces layout now, so Aspect reads the frame's real size rather than its fallback.
            Canvas.ForceUpdateCanvases();
            Entry s = SelectedEntry();
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : thisPortal.Location;
            mapCenter = ToUv(s != null && s.Key != "" ? s.Pos : me);
            mapZoom = Store.Data.mapZoom > 0f ? Mathf.Clamp(Store.Data.mapZoom, MinZoom, 1f) : DefaultZoom;
            mapFitted = true;
            // Tells the Select at the end of this Refresh not to move the centre that was just
            // fitted.
            mapJustFitted = true;
        }
        PlaceMap();
    }

    // Minimap's own fog test; without it every portal counts as explored.
    bool Explored(Vector3 p)
    {
        if (mIsExplored == null)
        {
            // Looked up once and kept in a static.
            mIsExplored = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
        }
        try
        {
            // If the method is missing, or the call fails, the portal counts as explored.
            return mIsExplored == null || (bool)mIsExplored.Invoke(Minimap.instance, new object[] { p });
        }
        catch
        {
            return true;
        }
    }

    void EnsureMapMaterial()
    {
        if (mapMat)
        {
            return;
        }
        // Works on a copy, so setting zoom and centre here does not change the game's own large
        // map.
        mapMat = Instantiate(Minimap.instance.m_mapImageLarge.material);
        mapImage.material = mapMat;
        mapImage.texture = Minimap.instance.m_mapTexture;
    }

    Vector2 ToUv(Vector3 p)
    {
        Minimap m = Minimap.instance;
        float half = m.m_textureSize / 2f;
        // Maps world x/z to 0-1 texture coordinates with the world origin at the centre. With a
        // 2048-pixel texture of 12 m pixels, x = 1200 gives (100 + 1024)/2048 ≈ 0.549.
        return new Vector2((p.x / m.m_pixelSize + half) / m.m_textureSize, (p.z / m.m_pixelSize + half) / m.m_textureSize);
    }

    Vector3 ToWorld(Vector2 uv)
    {
        Minimap m = Minimap.instance;
        float half = m.m_textureSize / 2f;
        // The inverse of ToUv; height is left at 0.
        return new Vector3((uv.x * m.m_textureSize - half) * m.m_pixelSize, 0f, (uv.y * m.m_textureSize - half) * m.m_pixelSize);
    }

    /// <summary>
    /// Width over height of the map frame, with a fixed fallback until layout has given the frame a
    /// height.
    /// </summary>
    float Aspect => mapFrame.rect.height > 0f ? mapFrame.rect.width / mapFrame.rect.height : 1.36f;

    // Zooms around the pointer: the point under it stays put.
    public void ZoomMap(float steps, Vector2 pointer01)
    {
        float before = mapZoom;
        // Each step multiplies the window by 0.8 (in) or 1.25 (out): one step in from 0.1 gives
        // 0.08.
        mapZoom = Mathf.Clamp(mapZoom * Mathf.Pow(0.8f, steps), MinZoom, 1f);
        // Changed in memory only; Close writes it once, as mapZoomDirty records.
        Store.Data.mapZoom = mapZoom;
        mapZoomDirty = true;
        Vector2 offset = pointer01 - new Vector2(0.5f, 0.5f);
        // under is the texture point beneath the pointer before the zoom; the new centre puts that
        // point back under the pointer. With Aspect 1.36, zoom 0.1 going to 0.08 and the pointer
        // at the right edge (offset 0.5): under.x = 0.5 + 0.068 = 0.568, and the new centre is
        // 0.568 − 0.0544 = 0.5136.
        Vector2 under = mapCenter + Vector2.Scale(offset, new Vector2(before * Aspect, before));
        mapCenter = under - Vector2.Scale(offset, new Vector2(mapZoom * Aspect, mapZoom));
        PlaceMap();
    }

    public void PanMap(Vector2 delta01)
    {
        // The centre moves the opposite way to the drag, by the same fraction of the window, so
        // the map follows the pointer.
        mapCenter -= Vector2.Scale(delta01, new Vector2(mapZoom * Aspect, mapZoom));
        PlaceMap();
    }

    void PlaceMap()
    {
        Rect TagRect(Vector2 pos, string text)
        {
            // A rough width of 7.5 px per character plus padding. The rect spans the 18 px just
            // below pos, matching the tags' top pivot.
            float width = text.Length * 7.5f + 12f;
            return new Rect(pos.x - width / 2f, pos.y - 18f, width, 18f);
        }

        // Nothing is placed until the map material exists.
        if (!mapMat || !mapFrame)
        {
            return;
        }
        // The centre stays on the texture; the window around it may still reach past the texture's
        // edges.
        mapCenter = new Vector2(Mathf.Clamp01(mapCenter.x), Mathf.Clamp01(mapCenter.y));
        float w = mapZoom * Aspect, h = mapZoom;
        // The window is mapZoom tall and mapZoom × Aspect wide in texture units, so the map is not
        // stretched in the frame.
        mapImage.uvRect = new Rect(mapCenter.x - w / 2f, mapCenter.y - h / 2f, w, h);
        mapMat.SetFloat("_zoom", mapZoom);
        mapMat.SetFloat("_pixelSize", 200f / mapZoom);
        // The copied material receives the zoom, a pixel size derived from it, and the world point
        // at the window's centre.
        mapMat.SetVector("_mapCenter", ToWorld(mapCenter));
        Vector2 size = mapFrame.rect.size;
        Entry selected = SelectedEntry();

        // The same mapping as MapLocal, using this pass's w, h and frame size.
        Vector2 Local(Vector3 p)
        {
            Vector2 uv = ToUv(p);
            return new Vector2((uv.x - (mapCenter.x - w / 2f)) / w * size.x, (uv.y - (mapCenter.y - h / 2f)) / h * size.y);
        }
        // A 20 px margin keeps dots just past an edge partly visible instead of popping out.
        bool OnMap(Vector2 v) => v.x > -20f && v.y > -20f && v.x < size.x + 20f && v.y < size.y + 20f;

        // Name tags fade in between TagsFrom and TagsFull zoom.
        float tags = Mathf.Clamp01((TagsFrom - mapZoom) / (TagsFrom - TagsFull));
        for (int i = 0; i < dots.Count; i++)
        {
            var (e, rt, img) = dots[i];
            Vector2 at = Local(e.Pos);
            // Dots outside the window are hidden, and so are unexplored ones unless selected.
            rt.gameObject.SetActive(OnMap(at) && (e == selected || !unexplored.Contains(e)));
            // All tags start hidden; the pass below shows only those that fit.
            nameTags[i].gameObject.SetActive(false);
            rt.anchoredPosition = at;
            bool isSel = e == selected;
            bool pin = Pinned(e);
            img.sprite = pin ? PinSprite() : DotSprite();
            img.color = pin || isSel ? PinOn : Ink;
            // Pins are 28 px, the selected dot 18 px and the others 14 px.
            rt.sizeDelta = pin ? new Vector2(28f, 28f) : new Vector2(isSel ? 18 : 14, isSel ? 18 : 14);
            if (isSel)
            {
                rt.SetAsLastSibling();
            }
        }

        // tags is 0 at zoom 0.08 or wider and 1 at 0.06 or closer; zoom 0.07 gives 0.5. Tags are
        // placed only once they are faintly visible.
        if (tags > 0.01f)
        {
            // Pinned first, then nearest the centre; a tag that overlaps anything drawn is skipped.
            List<Rect> taken = new List<Rect>();
            Vector2 mid = size / 2f;
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : thisPortal.Location;
            Vector2 meAt = MapLocal(me);
            // The player's marker and its "You" tag are reserved first, then each other player's
            // dot and name, so portal tags never cover them.
            taken.Add(new Rect(meAt.x - 22f, meAt.y - 22f, 44f, 44f));
            taken.Add(TagRect(meAt + new Vector2(0f, -24f), "You"));
            tmpPlayers.Clear();
            try
            {
                ZNet.instance?.GetOtherPublicPlayers(tmpPlayers);
            }
            catch
            {
            }
            foreach (ZNet.PlayerInfo other in tmpPlayers)
            {
                Vector2 otherAt = MapLocal(other.m_position);
                taken.Add(new Rect(otherAt.x - 15f, otherAt.y - 15f, 30f, 30f));
                taken.Add(TagRect(otherAt + new Vector2(0f, -18f), other.m_name ?? ""));
            }
            // The selected dot gets no tag, because ShowMapLabel names it.
            IEnumerable<int> order = Enumerable.Range(0, dots.Count)
                .Where(n => dots[n].Item2.gameObject.activeSelf && dots[n].Item1 != selected)
                .OrderBy(n => Pinned(dots[n].Item1) ? 0 : 1)
                .ThenBy(n => (dots[n].Item2.anchoredPosition - mid).sqrMagnitude);
            foreach (int i in order)
            {
                Entry e = dots[i].Item1;
                // Tags hang 18 px below pins and 12 px below plain dots, clearing each size.
                Vector2 tagAt = dots[i].Item2.anchoredPosition + new Vector2(0f, -(Pinned(e) ? 18 : 12));
                Rect r = TagRect(tagAt, e.Name);
                // taken grows as tags are placed, so a later tag loses to any earlier one it
                // touches.
                if (!taken.Any(o => o.Overlaps(r)))
                {
                    taken.Add(r);
                    CanvasGroup tag = nameTags[i];
                    tag.gameObject.SetActive(true);
                    tag.alpha = tags;
                    ((RectTransform)tag.transform).anchoredPosition = tagAt;
                }
            }
        }

        if (selRing)
        {
            // With no dot for the selection, the default tuple's null transform hides the ring.
            var hit = dots.FirstOrDefault(d => d.Item1 == selected);
            bool show = hit.Item2 && hit.Item2.gameObject.activeSelf;
            selRing.gameObject.SetActive(show);
            if (show)
            {
                selRing.anchoredPosition = hit.Item2.anchoredPosition;
                selRing.sizeDelta = new Vector2(40f, 40f);
                // The ring, then its dot, move to the top, so the dot draws over its own ring.
                selRing.SetAsLastSibling();
                hit.Item2.SetAsLastSibling();
            }
        }

        if (hereDot)
        {
            Vector2 hereAt = Local(Player.m_localPlayer ? Player.m_localPlayer.transform.position : thisPortal.Location);
            hereDot.anchoredPosition = hereAt;
            hereDot.gameObject.SetActive(OnMap(hereAt));
            hereDot.SetAsLastSibling();
            if (youTag)
            {
                youTag.gameObject.SetActive(OnMap(hereAt));
                youTag.alpha = 1f;
                ((RectTransform)youTag.transform).anchoredPosition = hereAt + new Vector2(0f, -24f);
                youTag.transform.SetAsLastSibling();
            }
            if (Player.m_localPlayer)
            {
                // Turns the marker with the player's heading. It is negated because a positive UI
                // z rotation turns counter-clockwise.
                hereDot.localRotation = Quaternion.Euler(0f, 0f, -Player.m_localPlayer.transform.rotation.eulerAngles.y);
            }
        }
        // Player dots and the selection label are placed after everything else, so they draw on
        // top.
        PlacePlayers();
        ShowMapLabel(selected, null);
    }

    Vector2 MapLocal(Vector3 p)
    {
        float w = mapZoom * Aspect;
        float h = mapZoom;
        Vector2 size = mapFrame.rect.size;
        Vector2 uv = ToUv(p);
        // Maps the window's left edge to 0 and its right edge to the frame width, and likewise for
        // y from the bottom. With centre 0.5 and w = 0.136, uv 0.5 lands at half the frame width.
        return new Vector2((uv.x - (mapCenter.x - w / 2f)) / w * size.x, (uv.y - (mapCenter.y - h / 2f)) / h * size.y);
    }

    // Other players on the map, refreshed once a second while the map is shown.
    void PlacePlayers()
    {
        if (!dotLayer || !ZNet.instance || !mapMat)
        {
            return;
        }
        tmpPlayers.Clear();
        try
        {
            ZNet.instance.GetOtherPublicPlayers(tmpPlayers);
        }
        catch
        {
            return;
        }
        // Player dots are only ever added, one per player seen. Extra dots are hidden when fewer
        // players are listed.
        while (playerDots.Count < tmpPlayers.Count)
        {
            GameObject go = NewUi("Player", dotLayer);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(30f, 30f);
            Image img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            Sprite icon = PlayerIcon();
            if (icon)
            {
                img.sprite = icon;
            }
            else
            {
                img.sprite = DotSprite();
                img.color = FriendBlue;
            }
            CanvasGroup tag = NameTag("");
            Text label = tag.GetComponentInChildren<Text>(true);
            label.color = FriendBlue;
            playerDots.Add((r, tag, label));
        }
        Vector2 size = mapFrame.rect.size;
        for (int i = 0; i < playerDots.Count; i++)
        {
            var (dot, tag, label) = playerDots[i];
            bool show = i < tmpPlayers.Count;
            Vector2 at = show ? MapLocal(tmpPlayers[i].m_position) : Vector2.zero;
            // The same 20 px margin as OnMap in PlaceMap.
            show = show && at.x > -20f && at.y > -20f && at.x < size.x + 20f && at.y < size.y + 20f;
            dot.gameObject.SetActive(show);
            tag.gameObject.SetActive(show);
            if (!show)
            {
                continue;
            }
            dot.anchoredPosition = at;
            dot.SetAsLastSibling();
            string playerName = tmpPlayers[i].m_name;
            try
            {
                // The name goes through the game's user-generated name filter; if that throws, the
                // raw name stays.
                playerName = CensorShittyWords.FilterUGC(playerName, UGCType.CharacterName, tmpPlayers[i].m_characterID.UserID);
            }
            catch
            {
            }
            label.text = playerName;
            tag.alpha = 1f;
            ((RectTransform)tag.transform).anchoredPosition = at + new Vector2(0f, -18f);
            tag.transform.SetAsLastSibling();
        }
    }

    static Sprite PlayerIcon()
    {
        // Looked up once. If the icon is missing, it stays null and player dots fall back to blue
        // circles.
        if (playerIconLooked)
        {
            return playerIcon;
        }
        playerIconLooked = true;
        try
        {
            playerIcon = Minimap.instance.m_icons.Find(x => x.m_name == Minimap.PinType.Player).m_icon;
        }
        catch
        {
        }
        return playerIcon;
    }

    CanvasGroup NameTag(string name)
    {
        GameObject go = NewUi("Tag", dotLayer);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = Vector2.zero;
        // The pivot is at the top centre, so a tag hangs below the point it is placed at.
        r.pivot = new Vector2(0.5f, 1f);
        Image back = go.AddComponent<Image>();
        back.color = new Color(0f, 0f, 0f, 0.35f);
        back.raycastTarget = false;
        HorizontalLayoutGroup hl = go.AddComponent<HorizontalLayoutGroup>();
        hl.padding = new RectOffset(5, 5, 1, 1);
        hl.childControlWidth = hl.childControlHeight = true;
        ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        Label(go.transform, name, 11, Ink);
        CanvasGroup group = go.AddComponent<CanvasGroup>();
        // The group lets PlaceMap fade tags by alpha, and keeps them from catching clicks meant
        // for the dots underneath.
        group.blocksRaycasts = false;
        group.interactable = false;
        go.SetActive(false);
        return group;
    }

    void ShowHoverRing(RectTransform at)
    {
        if (!hoverRing)
        {
            return;
        }
        bool show = at && at.gameObject.activeSelf;
        hoverRing.gameObject.SetActive(show);
        if (show)
        {
            hoverRing.anchoredPosition = at.anchoredPosition;
            // The ring is 14 px wider than the dot, counting the dot as at least 14: a 28 px pin
            // gets a 42 px ring.
            float d = Mathf.Max(at.sizeDelta.x, 14f) + 14f;
            hoverRing.sizeDelta = new Vector2(d, d);
            hoverRing.SetAsLastSibling();
            at.SetAsLastSibling();
        }
    }

    // The name beside a dot, flipped to its left where it would leave the frame.
    void ShowMapLabel(Entry e, RectTransform at)
    {
        if (!mapLabel)
        {
            return;
        }
        if (at == null)
        {
            // Finds e's dot; with none, the default tuple yields null.
            at = dots.FirstOrDefault(d => d.Item1 == e).Item2;
        }
        // No label for 'none', or while its dot is hidden.
        bool show = e != null && e.Key != "" && at && at.gameObject.activeSelf;
        mapLabel.SetActive(show);
        if (!show)
        {
            return;
        }
        mapLabelText.text = e.Name;
        RectTransform r = (RectTransform)mapLabel.transform;
        float width = mapLabelText.preferredWidth + 20f;
        // Starts 6 px past the dot's edge, counting at least 20 px of half-width.
        float x = at.anchoredPosition.x + Mathf.Max(at.sizeDelta.x / 2f, 20f) + 6f;
        // Kept at least 18 px inside the frame's top and bottom.
        float y = Mathf.Clamp(at.anchoredPosition.y, 18f, mapFrame.rect.height - 18f);
        // For example, in a 700 px frame with x = 620 and a 120 px label, 740 > 700, so the label
        // flips to the dot's left, its right edge 26 px from the dot's centre.
        bool flip = x + width > mapFrame.rect.width;
        r.pivot = new Vector2(flip ? 1 : 0, 0.5f);
        r.anchoredPosition = new Vector2(flip ? at.anchoredPosition.x - Mathf.Max(at.sizeDelta.x / 2f, 20f) - 6f : x, y);
        mapLabel.transform.SetAsLastSibling();
    }

    // Re-centres only when the selection is near or beyond the edge.
    void MapFollowSelection()
    {
        Entry e = SelectedEntry();
        if (mapJustFitted)
        {
            mapJustFitted = false;
        }
        else if (e != null && e.Key != "" && mapMat)
        {
            Vector2 uv = ToUv(e.Pos);
            float w = mapZoom * Aspect;
            float h = mapZoom;
            // Re-centres once the selection is more than 45% of the window from the centre: inside
            // the last 5% at an edge, or off screen.
            if (Mathf.Abs(uv.x - mapCenter.x) > w * 0.45f || Mathf.Abs(uv.y - mapCenter.y) > h * 0.45f)
            {
                mapCenter = uv;
            }
        }
        PlaceMap();
    }

    // ----------------------------------------------------------------------------------- rail

    public string RailLetterAt(Vector2 screen)
    {
        if (railLetters.Count == 0)
        {
            return null;
        }
        // The null camera fits the Screen Space Overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(railArea, screen, null, out Vector2 local);
        Rect r = railArea.rect;
        // Cells share the rail equally, so the fraction down from the top picks the letter: with
        // 10 letters and the pointer 35% down, the index is 3.
        int i = Mathf.Clamp(Mathf.FloorToInt((r.yMax - local.y) / r.height * railLetters.Count), 0, railLetters.Count - 1);
        return railLetters[i].Item1;
    }

    public void ScrollToLetter(string l)
    {
        // Skips the 'none' row, whose name could start with the same letter.
        Nav first = nav.FirstOrDefault(x => x.Entry.Key != "" && Letter(x.Entry.Name) == l);
        if (first == null)
        {
            return;
        }
        Canvas.ForceUpdateCanvases();
        RectTransform r = first.Back.rectTransform;
        // Measures the top the same way EnsureVisible does, then puts that row at the top of the
        // viewport, clamped to the scroll range.
        float top = -r.anchoredPosition.y - r.rect.height * (1f - r.pivot.y);
        float max = Mathf.Max(0f, listContent.rect.height - listViewport.rect.height);
        listContent.anchoredPosition = new Vector2(listContent.anchoredPosition.x, Mathf.Clamp(top, 0f, max));
        focusIn = 1;
    }

    public void RailHover(string l)
    {
        // PaintRail shows this on the next Update.
        railHover = l;
    }

    // Lights the letter of the first visible row, and the hovered one.
    void PaintRail()
    {
        if (railLetters.Count == 0 || tab != "list")
        {
            return;
        }
        string current = null;
        float top = listContent.anchoredPosition.y;
        foreach (Nav n in nav)
        {
            if (n.Entry.Key == "")
            {
                continue;
            }
            RectTransform r = n.Back.rectTransform;
            // The first row whose bottom edge lies more than 1 px below the scrolled top is the
            // first one visible.
            if (-r.anchoredPosition.y + r.rect.height * r.pivot.y > top + 1f)
            {
                current = Letter(n.Entry.Name);
                break;
            }
        }
        foreach (var (letter, text) in railLetters)
        {
            // A hovered letter outranks the current one.
            text.color = letter == railHover ? Ink : letter == current ? Orange : Dim;
        }
    }

    /// <summary>
    /// Empty names, and names starting with a digit or symbol, give "#".
    /// </summary>
    static string Letter(string name) => name.Length > 0 && char.IsLetter(name[0]) ? char.ToUpperInvariant(name[0]).ToString() : "#";

    // --------------------------------------------------------------------------- context menu

    void ShowContext(Entry e, Vector2 screen)
    {
        // The 'none' entry has no menu.
        if (e == null || e.Key == "")
        {
            return;
        }
        CloseContext();
        // A near-invisible blocker covers the panel under the menu, so any left or right click
        // outside it closes the menu.
        ctxBlocker = NewUi("CtxBlocker", root.transform);
        RectTransform br = (RectTransform)ctxBlocker.transform;
        br.anchorMin = Vector2.zero;
        br.anchorMax = Vector2.one;
        br.offsetMin = br.offsetMax = Vector2.zero;
        Image blockImg = ctxBlocker.AddComponent<Image>();
        blockImg.color = new Color(0f, 0f, 0f, 0.001f);
        Button block = ctxBlocker.AddComponent<Button>();
        block.targetGraphic = blockImg;
        NoNav(block);
        block.onClick.AddListener(CloseContext);
        ctxBlocker.AddComponent<RightClick>().OnRight = _ => CloseContext();

        ctxMenu = NewUi("CtxMenu", root.transform);
        RectTransform mr = (RectTransform)ctxMenu.transform;
        mr.anchorMin = mr.anchorMax = new Vector2(0.5f, 0.5f);
        // With the pivot at the top-left, the menu opens down and to the right of the pointer.
        mr.pivot = new Vector2(0f, 1f);
        ctxMenu.AddComponent<Image>().color = Hex(0x0C0A08, 0.98f);
        Bordered(ctxMenu);
        VerticalLayoutGroup v = ctxMenu.AddComponent<VerticalLayoutGroup>();
        v.padding = new RectOffset(4, 4, 4, 4);
        v.spacing = 2f;
        v.childControlWidth = v.childControlHeight = true;
        v.childForceExpandHeight = false;
        ContentSizeFitter fit = ctxMenu.AddComponent<ContentSizeFitter>();
        fit.verticalFit = fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        Text title = Label(ctxMenu.transform, e.Name, 14, Faint);
        title.gameObject.AddComponent<LayoutElement>().minHeight = 26f;
        title.alignment = TextAnchor.MiddleLeft;

        CtxItem(Pinned(e) ? "Unpin" : "Pin", () =>
        {
            CloseContext();
            TogglePinFor(e);
        }, PinSprite(), Pinned(e) ? PinOff : PinOn);
        // Ping appears only where the bottom-bar Ping would.
        if (PingAllowed() && xpPing)
        {
            CtxItem(Localization.instance.Localize("$hud_ping"), () =>
            {
                CloseContext();
                SetTarget(e);
                // The pinged portal is selected too, so the row, the bottom line, Link and Pin agree.
                Select(nav.FindIndex(n => n.Entry == e), false);
                Ping();
            }, PingSprite(), Ink);
        }
        CtxItem("Link", () =>
        {
            CloseContext();
            SetTarget(e);
            Link();
        }, LinkSprite(), Orange);
        RoundAll(ctxMenu.transform);

        // At the pointer, kept inside the panel.
        RectTransform rootRect = (RectTransform)root.transform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, screen, null, out Vector2 at);
        // Layout must run so the menu's fitted size is known before clamping.
        Canvas.ForceUpdateCanvases();
        Rect bounds = rootRect.rect;
        Vector2 size = mr.rect.size;
        // Keeps the menu at least 8 px inside the root's right and bottom edges. The root's local
        // origin is its centre with y up, so yMin is the bottom.
        at.x = Mathf.Min(at.x + 2f, bounds.xMax - size.x - 8f);
        at.y = Mathf.Max(at.y - 2f, bounds.yMin + size.y + 8f);
        mr.anchoredPosition = at;
        focusIn = 1;
    }

    void CtxItem(string text, Action act, Sprite icon, Color iconColor)
    {
        GameObject item = NewUi("Item", ctxMenu.transform);
        LayoutElement le = item.AddComponent<LayoutElement>();
        le.minHeight = 34f;
        // The minimum sizes set each item's height and the menu's width.
        le.minWidth = 170f;
        Image back = item.AddComponent<Image>();
        back.color = BtnCol;
        Button b = item.AddComponent<Button>();
        b.targetGraphic = back;
        NoNav(b);
        Glow(item, 0.12f);
        Label(item.transform, text, 16, Ink).rectTransform.offsetMin = new Vector2(40f, 0f);
        Icon(item.transform, icon, iconColor, 12f, 20f);
        b.onClick.AddListener(() => act());
    }

    void CloseContext()
    {
        if (ctxMenu)
        {
            Destroy(ctxMenu);
        }
        if (ctxBlocker)
        {
            Destroy(ctxBlocker);
        }
        // Both are cleared, so ContextOpen is false until the next ShowContext.
        ctxMenu = ctxBlocker = null;
    }

    /// <summary>
    /// Unity's object-to-bool test is false once the menu is destroyed.
    /// </summary>
    bool ContextOpen => ctxMenu;

    // -------------------------------------------------------------------------------- sprites

    static Image Icon(Transform parent, Sprite sprite, Color color, float left, float size)
    {
        GameObject go = NewUi("Icon", parent);
        RectTransform r = (RectTransform)go.transform;
        r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
        r.pivot = new Vector2(0f, 0.5f);
        r.sizeDelta = new Vector2(size, size);
        // left is the icon's offset from the parent's left edge, vertically centred.
        r.anchoredPosition = new Vector2(left, 0f);
        Image img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.preserveAspect = true;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    static Image PinIcon(Transform parent, Color color, float left, float size) => Icon(parent, PinSprite(), color, left, size);

    /// <summary>
    /// Created once and cached; the same holds for RingSprite.
    /// </summary>
    static Sprite DotSprite() => dotSprite ? dotSprite : dotSprite = CircleSprite(false);

    static Sprite RingSprite() => ringSprite ? ringSprite : ringSprite = CircleSprite(true);

    // A filled or hollow circle with a darker rim.
    static Sprite CircleSprite(bool ring)
    {
        float r = 24f;
        Texture2D tex = new Texture2D(48, 48, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[48 * 48];
        for (int y = 0; y < 48; y++)
        {
            for (int x = 0; x < 48; x++)
            {
                // Distance of each pixel centre from the middle. Each mask below ramps over one
                // pixel for soft edges.
                float d = Mathf.Sqrt((x + 0.5f - r) * (x + 0.5f - r) + (y + 0.5f - r) * (y + 0.5f - r));
                // Opaque inside a 23 px radius.
                float outer = Mathf.Clamp01(r - 1f - d + 0.5f);
                // For a ring, a hole of radius 15 px is cut out.
                float inner = ring ? Mathf.Clamp01(d - (r - 9f) + 0.5f) : 1f;
                // The outer 6 px band is darkened to 15% brightness.
                float rim = Mathf.Clamp01(d - (r - 6f) + 0.5f);
                byte shade = (byte)(255f * (1f - rim * 0.85f));
                px[y * 48 + x] = new Color32(shade, shade, shade, (byte)(255f * outer * inner));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 48f, 48f), new Vector2(0.5f, 0.5f), 100f);
    }

    // A white 64x64 sprite from a signed distance function centred on the middle.
    static Sprite SdfSprite(Func<float, float, float> sdf)
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Alpha is 1 where the distance is below −0.5 and 0 above 0.5, with a one-pixel
                // ramp between.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - sdf(x + 0.5f - 32f, y + 0.5f - 32f)) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
    }

    // Distance from a point to a line segment.
    static float Seg(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        // t is the projection onto the segment, clamped to its two ends.
        float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
        float ex = px - ax - dx * t, ey = py - ay - dy * t;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }

    static Sprite LinkSprite()
    {
        if (!linkSprite)
        {
            return linkSprite = SdfSprite((x, y) =>
            {
                // Rotated 45°, so the shape lies along a diagonal: two short segments, each drawn
                // as a 6 px thick loop around it 8 px out.
                float u = (x + y) * 0.7071f;
                float v = (x - y) * 0.7071f;
                float a = Mathf.Abs(Seg(u, v, -17f, 0f, -3f, 0f) - 8f) - 3f;
                float b = Mathf.Abs(Seg(u, v, 3f, 0f, 17f, 0f) - 8f) - 3f;
                return Mathf.Min(a, b);
            });
        }
        return linkSprite;
    }

    static Sprite CancelSprite()
    {
        if (!cancelSprite)
        {
            // Two diagonals 3.5 px thick, making an X.
            return cancelSprite = SdfSprite((x, y) => Mathf.Min(Seg(x, y, -16f, -16f, 16f, 16f), Seg(x, y, -16f, 16f, 16f, -16f)) - 3.5f);
        }
        return cancelSprite;
    }

    // Valheim's own ping icon, or a drawn one if it cannot be found.
    static Sprite PingSprite()
    {
        // Looked up once. The drawn fallback is cached in the same field, so it is drawn only
        // once.
        if (!pingLooked)
        {
            pingLooked = true;
            try
            {
                pingSprite = Minimap.instance.m_icons.Find(x => x.m_name == Minimap.PinType.Ping).m_icon;
            }
            catch
            {
            }
        }
        if (pingSprite)
        {
            return pingSprite;
        }
        return pingSprite = SdfSprite((x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float dot = r - 5f;
            float ring1 = Mathf.Abs(r - 14f) - 2.5f;
            float ring2 = Mathf.Abs(r - 24f) - 2.5f;
            // The rings are kept only within 0.9 rad of the +x axis, giving a fan of arcs beside a
            // centre dot.
            float cone = Mathf.Abs(Mathf.Atan2(y, x)) > 0.9f ? 99f : 0f;
            return Mathf.Min(dot, Mathf.Max(Mathf.Min(ring1, ring2), cone));
        });
    }

    static Sprite PinSprite()
    {
        if (pinSprite)
        {
            return pinSprite;
        }
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float lx = x + 0.5f - 32f;
                float ly = y + 0.5f - 32f;
                // Drawn on a 45° axis u: a round head 13 px along u, a tapering body, a crossbar,
                // and a thin needle toward −u.
                float u = (lx + ly) * 0.7071f;
                float v = (lx - ly) * 0.7071f;
                float d = 99f;
                d = Mathf.Min(d, Mathf.Sqrt(v * v + (u - 13f) * (u - 13f)) - 11f);
                d = Mathf.Min(d, Mathf.Max(Mathf.Abs(v) - (4f + (u + 2f) * 0.25f), Mathf.Abs(u - 2f) - 5f));
                d = Mathf.Min(d, Mathf.Max(Mathf.Abs(v) - 9f, Mathf.Abs(u + 4f) - 2.5f));
                d = Mathf.Min(d, Mathf.Max(Mathf.Abs(v) - 1.6f, Mathf.Abs(u + 16f) - 11f));
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return pinSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
    }

    // A sliced rounded rectangle.
    static Sprite RoundSprite()
    {
        if (roundSprite)
        {
            return roundSprite;
        }
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - 16f) - 9f);
                float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - 16f) - 9f);
                // A 32 px square whose corners have a 7 px radius.
                float d = Mathf.Sqrt(dx * dx + dy * dy) - 7f;
                px[y * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        // The 10 px border on each side makes it a sliced sprite, so corners keep their size
        // however large the image.
        return roundSprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(10f, 10f, 10f, 10f));
    }

    // Rounds the corners of every plain, visible image, except strips that must stay square.
    static void RoundAll(Transform t)
    {
        foreach (Image img in t.GetComponentsInChildren<Image>(true))
        {
            // Images that have a sprite, and nearly transparent ones (hit areas, blockers), are
            // left as they are.
            if (img.sprite || img.color.a < 0.05f)
            {
                continue;
            }
            string n = img.gameObject.name;
            if (n == "Underline" || n == "SelBar" || n == "Line" || n == "Backdrop")
            {
                continue;
            }
            img.sprite = RoundSprite();
            img.type = Image.Type.Sliced;
            // A multiplier of 1.6 draws the corners smaller.
            img.pixelsPerUnitMultiplier = 1.6f;
        }
    }

    static void ScrollRows(RectTransform content, RectTransform viewport, float wheel, float rowH = RowH)
    {
        float over = Mathf.Max(0f, content.rect.height - viewport.rect.height);
        // Moves by the configured number of rows per notch: 4 rows of 40 px plus 4 px spacing is
        // 176 px.
        float y = content.anchoredPosition.y - Mathf.Sign(wheel) * scrollRows.Value * (rowH + 4f);
        // Kept between the top and the content's overflow height.
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(y, 0f, over));
    }

    // ---------------------------------------------------------------------------- components

    // Wheel zooms around the pointer, drag pans.
    sealed class MapView : MonoBehaviour, IScrollHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Plugin Owner;
        public bool Hovered;

        RectTransform Rt => (RectTransform)transform;

        public void OnPointerEnter(PointerEventData e) => Hovered = true;
        public void OnPointerExit(PointerEventData e) => Hovered = false;
        void OnDisable() => Hovered = false;

        public void OnScroll(PointerEventData e)
        {
            if (e.scrollDelta.y == 0f)
            {
                return;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(Rt, e.position, e.enterEventCamera, out Vector2 local);
            Rect r = Rt.rect;
            // Converts the pointer to 0-1 across the frame, so ZoomMap keeps that point still.
            Owner.ZoomMap(Mathf.Sign(e.scrollDelta.y), new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height));
        }

        public void OnDrag(PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(Rt, e.position, e.pressEventCamera, out Vector2 now);
            // The previous pointer position is position minus delta. Both are converted, so the
            // pan is a fraction of the frame.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(Rt, e.position - e.delta, e.pressEventCamera, out Vector2 before);
            Rect r = Rt.rect;
            // With the frame 700 px wide, a 70 px drag right is 0.1 of the frame, and the centre
            // moves back by 0.1 of the window width.
            Owner.PanMap(new Vector2((now.x - before.x) / r.width, (now.y - before.y) / r.height));
        }
    }

    // Click or drag on the letter rail jumps the list to that letter.
    sealed class RailScrub : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerMoveHandler, IPointerExitHandler
    {
        public Plugin Owner;

        public void OnPointerDown(PointerEventData e)
        {
            string l = Owner.RailLetterAt(e.position);
            if (l != null)
            {
                Owner.ScrollToLetter(l);
            }
        }

        public void OnDrag(PointerEventData e)
        {
            string l = Owner.RailLetterAt(e.position);
            Owner.RailHover(l);
            if (l != null)
            {
                Owner.ScrollToLetter(l);
            }
        }

        public void OnPointerMove(PointerEventData e) => Owner.RailHover(Owner.RailLetterAt(e.position));
        public void OnPointerExit(PointerEventData e) => Owner.RailHover(null);
        /// <summary>
        /// Clears the hover when the rail is hidden, so the letter does not stay lit.
        /// </summary>
        void OnDisable() => Owner?.RailHover(null);
    }

    sealed class RightClick : MonoBehaviour, IPointerClickHandler
    {
        public Action<Vector2> OnRight;
        public Action OnDouble;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right)
            {
                OnRight?.Invoke(e.position);
                return;
            }
            // clickCount 2 fires only on the second click; the first still acts as a normal click
            // through the Button.
            if (e.button == PointerEventData.InputButton.Left && e.clickCount == 2)
            {
                OnDouble?.Invoke();
            }
        }
    }

    // Right-click clears the search; double-click selects all of it (a frame later, after the
    // input field has placed its caret).
    sealed class SearchClicks : MonoBehaviour, IPointerClickHandler
    {
        public Plugin Owner;
        /// <summary>
        /// -1 means idle; a double-click sets 1.
        /// </summary>
        int selectAllIn = -1;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right)
            {
                Owner.ClearSearch();
                return;
            }
            if (e.button == PointerEventData.InputButton.Left && e.clickCount >= 2)
            {
                selectAllIn = 1;
            }
        }

        void LateUpdate()
        {
            // The first LateUpdate counts 1 down to 0 and returns; the next one selects all.
            if (selectAllIn < 0 || selectAllIn-- > 0)
            {
                return;
            }
            InputField f = Owner.search;
            f.selectionAnchorPosition = 0;
            f.selectionFocusPosition = f.text.Length;
            f.ForceLabelUpdate();
            // Stops Update from moving the caret to the end, which would undo the selection.
            Owner.caretEnd = false;
        }
    }
}
}
