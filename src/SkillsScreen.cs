/*
 * Builds three inventory tabs (achievements, trophies and found texts) and a passive-powers
 * section under the trophies. Init registers the tabs with the host strip behind a settings toggle
 * and hooks the achievement tracker; a Ledger entry undoes all of it when the scene goes. Each
 * Build method first calls ClaimPages, so filters, queries and selections reset only when the
 * player or world changes, then creates its controls; each Hide method drops the references so
 * later refreshes see null and stop. The achievements page refreshes from a dirty flag through a
 * throttled driver, and either patches numbers in place or rebuilds its rows while keeping scroll
 * and focus. Trophies and texts tear down and recreate their lists whenever a filter, search or
 * selection changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Skills;

/// <summary>
/// Skills screen: achievements, trophies (with their creature sources), texts (found books) and
/// passive-power info.
/// </summary>
public static class SkillsScreen
{
    /// <summary>
    /// Keys under which the three tabs are registered with KitHostStrip.
    /// </summary>
    public const string AchievementsTab = "achievements";
    public const string TrophiesTab = "trophies";
    public const string TextsTab = "texts";

    /// <summary>
    /// Page state that survives closing and reopening the tab; it is reset only by ClaimPages or
    /// the Ledger cleanup.
    /// </summary>
    static AchievementTab _filter;
    /// <summary>
    /// Selected category id, or null for no category filter.
    /// </summary>
    static string _category;

    /// <summary>
    /// Root of the built achievements page; null while the tab is hidden, which turns every refresh
    /// into a no-op.
    /// </summary>
    static RectTransform _achievementsBody;
    /// <summary>
    /// Set by the tracker's TrackingChanged event and cleared at the start of each refresh; the
    /// page driver polls it.
    /// </summary>
    static bool _achievementsDirty;
    /// <summary>
    /// The settings toggle that controls whether the skills tabs appear.
    /// </summary>
    static Setting<bool> _tabs;

    /// <summary>
    /// Runs once per scene: registers the tabs, starts text discovery and subscribes to tracking
    /// changes, with a Ledger entry to reverse each subscription.
    /// </summary>
    public static void Init(SettingsPage page)
    {
        // Defaults to on, so the tabs appear until the player turns them off.
        _tabs = page.Toggle("skills_screen", "Skills tabs in the inventory", true);
        // Re-registering on every change lets the host strip pick up the new visibility.
        _tabs.Changed += RegisterTabs;
        RegisterTabs();

        TextDiscovery.Init();
        AchievementTracker.TrackingChanged += MarkAchievementsDirty;

        // Components registered above die with the scene, so the page deregisters itself
        // rather than leaving dead delegates behind.
        Ledger.Add("achievement page", () =>
        {
            // Unsubscribes first so a later scene's toggle cannot call into this page's old
            // handlers.
            _tabs.Changed -= RegisterTabs;
            _tabs = null;
            AchievementTracker.TrackingChanged -= MarkAchievementsDirty;
            // Also clears every cached control reference, so nothing from the dead scene is
            // touched again.
            HideAchievements();
            _filter = AchievementTab.All;
            _category = null;
            // Clearing the owner makes the next ClaimPages treat the first player as new and reset
            // the filters.
            _pageOwner = null;
            // Forces CharacterTable to scan again in the next scene.
            _characterTable = null;
            _characterScene = null;
        });
    }

    /// <summary>
    /// Registers all three tabs with the same visibility check, build and hide callbacks and panel
    /// width.
    /// </summary>
    static void RegisterTabs()
    {
        // Read on each call rather than captured, so the tabs follow the setting live and vanish
        // once the Ledger has nulled it.
        Func<bool> visible = () => _tabs != null && _tabs.Value;
        KitHostStrip.Register(AchievementsTab, "Achievements", "medal",
            BuildAchievements, HideAchievements, visible, 300,
            panelWidth: 620);
        KitHostStrip.Register(TrophiesTab, "Trophies", "trophy",
            BuildTrophies, HideTrophies, visible, 400,
            panelWidth: 620);
        KitHostStrip.Register(TextsTab, "Texts", "scroll",
            BuildTexts, HideTexts, visible, 500,
            panelWidth: 620);
    }

    /// <summary>
    /// Called by the host strip when the tab closes; drops controls that are about to be destroyed
    /// so no refresh writes to them.
    /// </summary>
    static void HideAchievements()
    {
        _achievementsBody = null;
        _achievementsHeading = null;
        _achievementsTotal = null;
        _achievementsList = null;
        // An empty signature never matches a real visible set, so the next refresh cannot take the
        // in-place path against rows that no longer exist.
        _achievementsShown = "";
        ToggleOrder.Clear();
        FilterChips.Clear();
        CategoryTiles.Clear();
        AchievementRows.Clear();
    }

    static void MarkAchievementsDirty() => _achievementsDirty = true;

    // One save is one life. Every page re-reads the live player, so this is the single place
    // that keeps every choice made on it from carrying over into the next one.
    static string _pageOwner;

    /// <summary>
    /// Resets the per-page filters, queries and selections when the player or world differs from
    /// the last one that opened a page; otherwise it leaves them alone.
    /// </summary>
    static void ClaimPages()
    {
        var player = Player.m_localPlayer;
        // A missing player or network instance counts as 0, so the menu with no player still gets
        // an owner of its own.
        var owner = SkillsPageRules.Owner(player == null ? 0 : player.GetPlayerID(),
            ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID());
        // Same owner means the same life, so earlier choices stay in place.
        if (!SkillsPageRules.IsNewOwner(_pageOwner, owner)) return;
        _pageOwner = owner;

        _filter = AchievementTab.All;
        _category = null;
        _trophyFilter = TrophyFilter.All;
        _trophyQuery = "";
        _selectedTrophy = null;
        _textQuery = "";
        _selectedText = null;
    }

    // --- Achievements ---------------------------------------------------------------------

    static void BuildAchievements(RectTransform body)
    {
        // Runs before any control is built so the filters read below are already reset for a new
        // owner.
        ClaimPages();
        // Brings boss achievements up to date before their states are read.
        AchievementTracker.SyncBosses();

        _achievementsBody = Column(body, "Achievements");
        // The driver checks that it sits on the current body, so a driver left on an older body
        // does nothing.
        _achievementsBody.gameObject.AddComponent<AchievementPageDriver>();

        _achievementsHeading = Kit.Section(_achievementsBody,
            Lang.T("skills.achievements", "Achievements"), "");
        _achievementsTotal = Kit.Progress(_achievementsBody);
        _achievementsTotal.Accent = false;

        var filters = Row(_achievementsBody, "Filters");
        // One chip per enum value, in declaration order; each lambda captures its own tab value.
        foreach (var tab in Enum.GetValues(typeof(AchievementTab)).Cast<AchievementTab>())
        {
            // The Active filter is labelled "In progress"; every other chip shows its enum name.
            FilterChips[tab] = Kit.Chip(filters,
                tab == AchievementTab.Active
                    ? Lang.T("skills.in_progress", "In progress") : tab.ToString(),
                () => { _filter = tab; RefreshAchievements(filterChanged: true); });
        }

        var columns = Row(_achievementsBody, "Categories");
        // The category tiles are spread over a fixed number of list columns, all sized for the
        // full category count.
        var grids = new KitList[SkillsLayoutRules.CategoryColumns];
        for (var column = 0; column < grids.Length; column++)
        {
            grids[column] = Kit.List(columns, SkillsLayoutRules.CategoryGridHeight(
                SkillsLayoutRules.AchievementCategories.Length));
            grids[column].Bare = true;
        }
        // Category index i goes to column CategoryColumn(i), and every tile keeps a reference for
        // refreshing.
        for (var i = 0; i < SkillsLayoutRules.AchievementCategories.Length; i++)
        {
            var category = SkillsLayoutRules.AchievementCategories[i];
            var row = grids[SkillsLayoutRules.CategoryColumn(i)].AddRow(
                SkillsLayoutRules.CategoryText(category));
            row.OnClick = () =>
            {
                // Clicking the selected category clears it; clicking another one selects that one
                // instead.
                _category = _category == category ? null : category;
                RefreshAchievements(filterChanged: true);
            };
            var bar = Kit.Progress(row.transform);
            bar.Accent = false;
            // The bar is taken out of the row's layout and pinned by hand along the tile's bottom
            // edge.
            bar.GetComponent<LayoutElement>().ignoreLayout = true;
            var barRect = (RectTransform)bar.transform;
            // Anchors span the full width at the bottom; the offsets inset both sides and lift the
            // bar by CategoryBarBottom, giving it CategoryBarHeight of height.
            barRect.anchorMin = Vector2.zero;
            barRect.anchorMax = new Vector2(1, 0);
            barRect.pivot = new Vector2(0.5f, 0);
            barRect.offsetMin = new Vector2(SkillsLayoutRules.CategoryBarInset, SkillsLayoutRules.CategoryBarBottom);
            barRect.offsetMax = new Vector2(-SkillsLayoutRules.CategoryBarInset,
                SkillsLayoutRules.CategoryBarBottom + SkillsLayoutRules.CategoryBarHeight);
            CategoryTiles[category] = new CategoryTile { Row = row, Progress = bar };
        }

        // The list gets whatever height is left in the tab body after the header, filters and
        // tiles.
        _achievementsList = Kit.List(_achievementsBody,
            SkillsLayoutRules.AchievementListHeight(BodyHeight(_achievementsBody)));
        _achievementsList.Bare = true;
        // The first fill counts as a filter change, so it fully rebuilds and starts at the top
        // with no focus to restore.
        RefreshAchievements(filterChanged: true);
    }

    /// <summary>
    /// Polls the dirty flag each frame but refreshes at most every half second of unscaled time, so
    /// it keeps working while game time is paused.
    /// </summary>
    sealed class AchievementPageDriver : MonoBehaviour
    {
        float _nextRefresh;

        void Update()
        {
            // Only the driver on the live body reacts, and only after something has marked the
            // page dirty.
            if (_achievementsBody != transform || !_achievementsDirty) return;
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.5f;
            RefreshAchievements();
        }
    }

    /// <summary>
    /// Comma-joined id plus done-mark of the rows last built, used to tell whether the visible set
    /// changed.
    /// </summary>
    static string _achievementsShown = "";
    /// <summary>
    /// Ids of the interactable Track toggles in row order, used to work out where keyboard focus
    /// goes after a rebuild.
    /// </summary>
    static readonly List<string> ToggleOrder = new List<string>();

    /// <summary>
    /// Refreshes totals, filter chips and category tiles, then either updates rows in place or
    /// rebuilds them.
    /// </summary>
    static void RefreshAchievements(bool filterChanged = false)
    {
        // Nothing to refresh while the tab is hidden.
        if (_achievementsBody == null || _achievementsList == null) return;
        // Cleared first, so a tracking change raised during this refresh marks the page dirty
        // again.
        _achievementsDirty = false;
        // With no local player the data is null, and the rules are left to handle that case.
        var data = Player.m_localPlayer?.m_customData;
        var all = AchievementRules.GetStates(data, AchievementTab.All);
        var done = AchievementRules.DoneCount(data);
        _achievementsHeading.SetMeta(done + " of " + all.Count);
        // Guards the divide: no achievements gives 0 instead of NaN, while 12 done of 48 gives
        // 0.25.
        _achievementsTotal.Set(all.Count == 0 ? 0 : (float)done / all.Count);

        // Counts stay absolute no matter which filter is on, so the tabs still announce
        // what is there.
        foreach (var entry in FilterChips)
        {
            entry.Value.On = _filter == entry.Key;
            entry.Value.SetCount(AchievementRules.GetStates(data, entry.Key).Count);
        }
        foreach (var entry in CategoryTiles)
        {
            var category = entry.Key;
            // Each tile counts done achievements and averages their fractions over its own
            // category only; an empty category shows 0.
            var inCategory = all.Where(s => SkillsLayoutRules.AchievementCategory(s.Def.Id) == category).ToList();
            entry.Value.Row.Selected = _category == category;
            entry.Value.Row.Meta = SkillsLayoutRules.CategoryMeta(
                inCategory.Count(s => s.Done), inCategory.Count);
            entry.Value.Progress.Set(inCategory.Count == 0 ? 0 : inCategory.Average(s => s.Fraction));
        }

        // The rows to show under the current filter and category.
        var visible = SkillsLayoutRules.Achievements(data, _filter, _category);
        // For example ids a (done) and b (open) give "a+,b-", so an achievement finishing changes
        // the signature even though its id stays.
        var shown = string.Join(",", visible.Select(
            s => s.Def.Id + (s.Done ? "+" : "-")).ToArray());

        // Nothing visible changed, so the rows keep their place and only the numbers move.
        if (shown == _achievementsShown && !filterChanged)
        {
            UpdateAchievementRows(visible);
            return;
        }

        // Anything else changes which rows exist. Rebuilding wipes the keyboard selection
        // and the scroll position, so both are noted before it and restored after.
        RebuildAchievementRows(visible, shown, keepPlace: !filterChanged);
    }

    /// <summary>
    /// The live controls of one achievement row, kept so numbers can be updated without rebuilding.
    /// </summary>
    sealed class AchievementRow
    {
        public KitRow Row;
        public KitProgress Progress;
        public KitToggle Toggle;
    }

    /// <summary>
    /// Filter chips by tab; they are also used as the focus fallback after a rebuild.
    /// </summary>
    static readonly Dictionary<AchievementTab, KitChip> FilterChips = new Dictionary<AchievementTab, KitChip>();
    static KitSection _achievementsHeading;
    static KitProgress _achievementsTotal;
    static KitList _achievementsList;

    // One tile per category, laid out in two columns, each with its own progress bar.
    sealed class CategoryTile
    {
        public KitRow Row;
        public KitProgress Progress;
    }
    static readonly Dictionary<string, CategoryTile> CategoryTiles = new Dictionary<string, CategoryTile>();
    /// <summary>
    /// Rows by achievement id, rebuilt together with the list.
    /// </summary>
    static readonly Dictionary<string, AchievementRow> AchievementRows = new Dictionary<string, AchievementRow>();

    /// <summary>
    /// Rebuilds the list and puts everything back where the player left it. Taken out before
    /// the first Destroy, because Destroy does not wait for the frame to end.
    /// </summary>
    static void RebuildAchievementRows(List<AchievementState> visible, string shown, bool keepPlace)
    {
        // Scroll position and focused row are read first, while the old rows still exist.
        var list = _achievementsList;
        var scroll = list.GetComponent<ScrollRect>();
        // Without keepPlace the saved offset is 0, which is the top.
        var y = keepPlace && scroll != null ? scroll.content.anchoredPosition.y : 0;

        string focused = null;
        var selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
        // Focus is looked up only when it will be restored.
        if (keepPlace && selected != null)
        {
            foreach (var entry in AchievementRows)
            {
                // A match on either the row or its Track toggle records the achievement id.
                if (entry.Value.Row != null && entry.Value.Row.gameObject == selected
                    || entry.Value.Toggle != null && entry.Value.Toggle.gameObject == selected)
                    focused = entry.Key;
            }
        }

        // Destroy does not wait for the frame to end, so the old rows go inactive first to
        // keep the immediate layout rebuild away from them.
        foreach (Transform child in list.Content)
            child.gameObject.SetActive(false);
        // The list and the row map are emptied together so no entry points at a destroyed row.
        list.Clear();
        AchievementRows.Clear();

        // The previous toggle order is kept, because RestoreFocus compares it with the new one.
        var heldToggles = ToggleOrder.ToArray();
        ToggleOrder.Clear();
        _achievementsShown = shown;

        // An empty result shows a single placeholder row instead of a blank list.
        if (visible.Count == 0)
            list.AddRow(Lang.T("skills.no_achievements", "No achievements")).Hairline = true;

        // GroupBy keeps the order in which each label first appears, so the group order follows
        // the order of the visible list.
        foreach (var group in visible.GroupBy(s => s.Done
            ? Lang.T("skills.done", "Done")
            : Lang.T("skills.closest_to_done", "Closest to done")))
        {
            // Group header with the number of rows in that group.
            list.AddGroup(group.Key, group.Count());
            foreach (var state in group)
            {
                var row = list.AddRow(state.Def.Shown);
                row.Hairline = true;
                // Open rows show formatted progress in the meta text; finished ones just say Done.
                row.Meta = state.Done ? Lang.T("skills.done", "Done") : state.FormattedProgress;

                var bar = Kit.Progress(row.Slot);
                bar.Accent = false;
                bar.Set(state.Fraction);
                // Fixed bar width keeps the bars aligned down the list.
                Width(bar.gameObject, SkillsLayoutRules.ProgressColumnWidth);

                // A finished achievement has nothing left to track, so it gets an empty slot
                // of the toggle's width, which keeps the bars of done and open rows lined up.
                KitToggle track = null;
                if (state.Done)
                {
                    var gap = new GameObject("Track gap", typeof(RectTransform));
                    gap.transform.SetParent(row.Slot, false);
                    Width(gap, SkillsLayoutRules.TrackColumnWidth);
                }
                else
                {
                    // Toggling calls the tracker directly; the pinned state comes from the
                    // achievement state.
                    track = Kit.Toggle(row.Slot, Lang.T("skills.track", "Track"), state.Pinned,
                        on => AchievementTracker.Track(state.Def.Id, on));
                    Width(track.gameObject, SkillsLayoutRules.TrackColumnWidth);
                    // With no local player the toggle is shown but cannot be used.
                    track.interactable = Player.m_localPlayer != null;
                    // Only usable toggles join the order, so focus can only be restored onto one
                    // of them.
                    if (track.interactable) ToggleOrder.Add(state.Def.Id);
                }
                // Overwrites by id, so a duplicate id keeps only its last row.
                AchievementRows[state.Def.Id] = new AchievementRow
                {
                    Row = row, Progress = bar, Toggle = track,
                };
            }
        }

        // Put the scroll position back where it was, clamped to the new content.
        if (!keepPlace || scroll == null) return;
        // Forces layout now so the content height is current before the saved offset is clamped.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(list.Content);

        var viewport = (RectTransform)list.Content.parent;
        var place = list.Content.anchoredPosition;
        // With content 900 high, a 400 viewport and a saved offset of 600, the range is 0 to 500,
        // so the list lands at 500.
        place.y = Mathf.Clamp(y, 0,
            Mathf.Max(0, list.Content.rect.height - viewport.rect.height));
        list.Content.anchoredPosition = place;

        // No recorded focus, or no event system, leaves the selection alone.
        if (focused == null || EventSystem.current == null) return;
        // RestoreFocus turns the old id and the old and new toggle orders into either a toggle to
        // focus or a request to focus the controls above.
        var target = SkillsPageRules.RestoreFocus(focused, heldToggles, ToggleOrder);
        Selectable pick = null;
        if (target.Kind == FocusKind.Toggle)
            pick = AchievementRows[target.Id].Toggle;
        else if (target.Kind == FocusKind.Control && FilterChips.TryGetValue(_filter, out var tab))
            pick = tab;
        if (pick != null)
            EventSystem.current.SetSelectedGameObject(pick.gameObject);
    }

    /// <summary>
    /// Numbers only: the visible set did not change.
    /// </summary>
    static void UpdateAchievementRows(List<AchievementState> visible)
    {
        // Patches text, bar and pin state of rows that already exist; ids without a row are
        // skipped.
        foreach (var state in visible)
        {
            if (!AchievementRows.TryGetValue(state.Def.Id, out var live)) continue;
            live.Row.Meta = state.Done
                ? Lang.T("skills.done", "Done") : state.FormattedProgress;
            live.Progress.Set(state.Fraction);
            // Without notify, so refreshing the state does not track or untrack anything.
            if (live.Toggle != null)
                live.Toggle.SetValueWithoutNotify(state.Pinned);
        }
    }

    internal static RectTransform Row(Transform parent, string name)
        => Layout(parent, name, vertical: false);

    internal static RectTransform Column(Transform parent, string name)
        => Layout(parent, name, vertical: true);

    /// <summary>
    /// Creates a child with a horizontal or vertical layout group and 6 units of spacing; it takes
    /// all spare width in its parent.
    /// </summary>
    static RectTransform Layout(Transform parent, string name, bool vertical)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        HorizontalOrVerticalLayoutGroup group;
        if (vertical) group = go.AddComponent<VerticalLayoutGroup>();
        else group = go.AddComponent<HorizontalLayoutGroup>();
        group.spacing = 6;
        group.childAlignment = TextAnchor.UpperLeft;
        group.childControlWidth = group.childControlHeight = true;
        // Columns stretch children to their width; rows leave child widths to each child's own
        // layout element.
        group.childForceExpandWidth = vertical;
        group.childForceExpandHeight = false;
        go.AddComponent<LayoutElement>().flexibleWidth = 1;
        return (RectTransform)go.transform;
    }

    internal static void Width(GameObject go, float width)
    {
        // Reuses an existing layout element or adds one, so calling this twice does not stack
        // components.
        var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        // Equal preferred and minimum width with zero flexible width pins the element to exactly
        // this width.
        layout.preferredWidth = layout.minWidth = width;
        layout.flexibleWidth = 0;
    }

    /// <summary>What is left of the tab body under its heading, search and chip row.</summary>
    internal static float BodyHeight(Transform parent)
    {
        var panel = parent.GetComponentInParent<KitPanel>();
        // With no panel above, a height of 700 is assumed before the rules take their share.
        return SkillsLayoutRules.HostBodyHeight(panel == null
            ? 700 : ((RectTransform)panel.transform).rect.height);
    }

    /// <summary>
    /// Children are deactivated before Destroy, which only takes effect at the end of the frame, so
    /// a layout pass in between skips them.
    /// </summary>
    internal static void Clear(Transform parent)
    {
        foreach (Transform child in parent)
        {
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    // --- Texts ---------------------------------------------------------------------------

    static string _textQuery = "";
    static readonly Dictionary<string, KitRow> TextRows = new Dictionary<string, KitRow>();
    static KitSearch _textSearch;
    /// <summary>
    /// Snapshot of the discovered texts taken when the tab is built; it is not updated while the
    /// tab stays open.
    /// </summary>
    static List<DiscoveredText> _texts;
    static string _selectedText;
    /// <summary>
    /// Texts currently listed; SelectText looks its id up here.
    /// </summary>
    static List<DiscoveredText> _visibleTexts = new List<DiscoveredText>();

    /// <summary>
    /// Builds the heading, search box and a fixed-width list next to a detail pane, then fills
    /// them.
    /// </summary>
    static void BuildTexts(RectTransform body)
    {
        ClaimPages();
        // Taken once per build, so the count in the heading and the search counts agree with the
        // list.
        _texts = TextDiscovery.Snapshot();

        Kit.Section(body, Lang.T("skills.texts", "Texts"), Lang.T("skills.found", "{0} found", _texts.Count));
        // Each query change re-filters and rebuilds the list.
        _textSearch = Kit.Search(body, Lang.T("skills.search", "Search"), query => { _textQuery = query; PopulateTexts(); });
        // Puts the kept query back into the new search box.
        _textSearch.Query = _textQuery;
        // Hit counts use the same filter as the list, so the number shown matches the rows that
        // will appear.
        _textSearch.HitCount = query => TextRules.Filter(_texts, query).Count;
        _textSearch.Recount();

        var row = Row(body, "Texts");
        // The list and detail pane share one height: the body height less a fixed 70.
        _textsList = Kit.List(row, BodyHeight(body) - 70);
        _textsList.Bare = true;
        // The list has a fixed width, and the detail pane takes the rest of the row.
        Width(_textsList.gameObject, SkillsLayoutRules.TextListWidth);
        _textDetail = Kit.List(row, BodyHeight(body) - 70);
        _textDetail.Bare = true;
        PopulateTexts();
    }

    /// <summary>
    /// Drops the text controls and data when the tab closes, so a late callback finds the list null
    /// and returns.
    /// </summary>
    static void HideTexts()
    {
        _textDetail = null;
        _textsList = null;
        _textSearch = null;
        _texts = null;
        TextRows.Clear();
        // An empty list rather than null keeps SelectText's lookup from failing after the tab
        // closes.
        _visibleTexts = new List<DiscoveredText>();
    }

    /// <summary>Repopulated on every host switch, so the controls are recreated rather than kept across one.</summary>
    static KitList _textsList;
    static KitList _textDetail;

    static void PopulateTexts()
    {
        // Nothing to fill once the tab is hidden.
        if (_textsList == null) return;
        // See PopulateTrophies: Destroy does not wait for the frame, so the children go
        // inactive first to keep the immediate layout away from dying rows.
        foreach (Transform child in _textsList.Content) child.gameObject.SetActive(false);
        _textsList.Clear();
        TextRows.Clear();

        // The filtered texts are kept for SelectText.
        var visible = TextRules.Filter(_texts, _textQuery);
        _visibleTexts = visible;
        // Keeps the selection if it is still in the results; otherwise the first result, or null
        // when there are none.
        if (!visible.Any(t => t.Id == _selectedText))
            _selectedText = visible.FirstOrDefault()?.Id;

        // An empty result still lists every group, each with a count of 0.
        if (visible.Count == 0)
        {
            // Every group at zero, so the empty column still shows what a full one looks
            // like instead of a lone banner.
            foreach (var kind in TextRules.GroupOrder) _textsList.AddGroup(TextRules.Group(kind), 0);
            _textsList.AddRow(Lang.T("skills.no_texts", "No texts")).Hairline = true;
        }

        // One group per text kind, each headed with its count.
        foreach (var group in visible.GroupBy(t => t.Kind))
        {
            _textsList.AddGroup(TextRules.Group(group.Key), group.Count());
            foreach (var text in group)
            {
                var item = _textsList.AddRow(text.Title);
                item.Selected = text.Id == _selectedText;
                item.Hairline = true;
                // Each click handler captures its own text id.
                item.OnClick = () => SelectText(text.Id);
                TextRows[text.Id] = item;
            }
        }

        // A null selection just clears the detail pane.
        ShowText(visible.Find(t => t.Id == _selectedText));
    }

    /// <summary>
    /// Changes the highlight on the existing rows and redraws only the detail pane, without
    /// rebuilding the list.
    /// </summary>
    static void SelectText(string id)
    {
        _selectedText = id;
        foreach (var entry in TextRows) entry.Value.Selected = entry.Key == id;
        ShowText(_visibleTexts.Find(t => t.Id == id));
    }

    /// <summary>
    /// Redraws the detail pane for one text; null leaves it empty.
    /// </summary>
    static void ShowText(DiscoveredText entry)
    {
        // Requires the detail list to exist, which holds while the text list does.
        Clear(_textDetail.Content);
        if (entry == null) return;
        var title = Kit.Label(_textDetail.Content, "Title", entry.Title);
        title.color = Theme.Heading;
        WrapText(title);
        var body = Kit.Label(_textDetail.Content, "Text", entry.Body);
        WrapText(body);
        body.color = Theme.Text;
        // The map button appears only for runestone texts that have a stored location in the current
        // world. The coordinates are captured for the click.
        if (entry.Kind != TextKind.Runestone || ZNet.instance == null || Minimap.instance == null
            || !TextRules.TryLocation(Player.m_localPlayer?.m_customData, entry.Id,
                ZNet.instance.GetWorldUID(), out var x, out var y, out var z)) return;
        // Close the inventory first, then open the map on the spot.
        Kit.Button(_textDetail.Content, Lang.T("skills.show_on_map", "Show on map"), () =>
        {
            // Both instances are checked again when clicked, because they may have gone since the
            // button was made.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(new Vector3(x, y, z));
        }).Compact = true;
    }

    /// <summary>
    /// Texts are plain prose, so rich text is off and a stray tag in a translated string
    /// shows as written instead of eating the rest of the line.
    /// </summary>
    static void WrapText(TextMeshProUGUI text)
    {
        text.richText = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        // A label's preferred width is its full unwrapped line, which in a narrow column
        // spills over the panel edge instead of wrapping, so it stretches to the slot.
        var layout = text.gameObject.AddComponent<LayoutElement>();
        // Zero minimum and preferred width with flexible width 1 makes the label take the slot's
        // width and wrap inside it.
        layout.minWidth = layout.preferredWidth = 0;
        layout.flexibleWidth = 1;
    }

    // --- Trophies ------------------------------------------------------------------------
    //
    // Every obtainable trophy, collected or not, with the creatures that drop it, and the
    // forsaken powers below them.

    static string _trophyQuery = "";
    /// <summary>
    /// Active trophy filter; ClaimPages resets it to All.
    /// </summary>
    static TrophyFilter _trophyFilter;
    /// <summary>
    /// Trophy tiles by trophy id, used to move the Chosen highlight.
    /// </summary>
    static readonly Dictionary<string, KitSlot> TrophySlots = new Dictionary<string, KitSlot>();
    static readonly Dictionary<TrophyFilter, KitChip> TrophyChips = new Dictionary<TrophyFilter, KitChip>();
    static KitSearch _trophySearch;

    /// <summary>
    /// One listed trophy: its entry, icon, source creature prefabs and the boss power it carries,
    /// if any.
    /// </summary>
    sealed class TrophyView
    {
        public TrophyEntry Entry;
        public Sprite Icon;
        public List<string> Creatures;
        public string Power;
    }

    /// <summary>
    /// Builds the trophies page as one scrolling list holding heading, filter chips, search, the
    /// trophy grid and then the powers section.
    /// </summary>
    static void BuildTrophies(RectTransform body)
    {
        ClaimPages();
        // The page list stretches to fill the tab body.
        var page = Kit.List(body, 0);
        page.Bare = true;
        page.GetComponent<LayoutElement>().flexibleHeight = 1;
        _trophyBody = page.Content;
        // Trophies are read once per build; filters and searches work on this list.
        _trophies = ReadTrophies();

        // The creature compendium lives in another module, so it is found by name and may
        // be absent.
        var compendium = AccessTools.TypeByName("CyriBex.Creatures.CompendiumWindow");
        // Null when the compendium type or its Open(string) method is not found; the compendium
        // buttons are then left out.
        _openCreature = compendium == null ? null : AccessTools.Method(compendium, "Open", new[] { typeof(string) });
        var rules = AccessTools.TypeByName("CyriBex.Creatures.CompendiumRules");
        var discovered = rules == null ? null : AccessTools.Method(rules, "IsDiscovered",
            new[] { typeof(IDictionary<string, string>), typeof(string) });
        // Bound once to a typed delegate so each trophy source can ask cheaply whether its
        // creature is discovered.
        _creatureSeen = discovered == null ? null
            : (Func<IDictionary<string, string>, string, bool>)Delegate.CreateDelegate(
                typeof(Func<IDictionary<string, string>, string, bool>), discovered);

        // Collected count over all listed trophies, whatever the filter.
        Kit.Section(_trophyBody, Lang.T("skills.trophies", "Trophies"),
            Lang.T("skills.count_of", "{0} of {1}", _trophies.Count(t => t.Entry.Collected), _trophies.Count));

        var filters = Row(_trophyBody, "Trophy filters");
        foreach (var filter in Enum.GetValues(typeof(TrophyFilter)).Cast<TrophyFilter>())
        {
            // Each chip captures its own filter value.
            var chip = Kit.Chip(filters, filter.ToString(), () =>
            {
                _trophyFilter = filter;
                PopulateTrophies();
                // The search hit count depends on the filter too, so it is recounted.
                if (_trophySearch != null) _trophySearch.Recount();
            });
            // Chip counts are computed once with no search query applied.
            chip.SetCount(TrophyRules.Filter(_trophies.Select(t => t.Entry), filter).Count);
            TrophyChips[filter] = chip;
        }

        _trophySearch = Kit.Search(_trophyBody, Lang.T("skills.search", "Search"), query =>
        {
            // A null query is stored as an empty one.
            _trophyQuery = query ?? "";
            PopulateTrophies();
        });
        _trophySearch.Query = _trophyQuery;
        // Hit counts use the current filter together with the query.
        _trophySearch.HitCount = query => TrophyRules.Filter(_trophies.Select(t => t.Entry), _trophyFilter, query).Count;
        _trophySearch.Recount();
        // Fills the grid first, so the powers section added next comes after it.
        PopulateTrophies();
        // The driver builds its rows once and then refreshes them every half second while the page
        // is alive.
        page.gameObject.AddComponent<PowersPageDriver>().Build(page);
    }

    /// <summary>
    /// Shows each known boss power with its mastery level, status and attune toggle, plus the three
    /// progressive bonuses.
    /// </summary>
    sealed class PowersPageDriver : MonoBehaviour
    {
        /// <summary>
        /// Seconds left until the next refresh; it starts at 0, so the first Update refreshes at
        /// once.
        /// </summary>
        float _wait;
        KitSection _heading;
        KitStat _effect;
        KitStat _duration;
        KitStat _cooldown;

        sealed class PowerRow
        {
            public string Id;
            public KitRow Row;
            public KitProgress Progress;
            public KitToggle Toggle;
        }

        readonly List<PowerRow> _rows = new List<PowerRow>();

        /// <summary>Built once under the trophies, together with the rest of the tab.</summary>
        internal void Build(KitList list)
        {
            // The heading's meta text later shows how many powers are attuned against the limit.
            _heading = Kit.Section(list.Content, Lang.T("skills.forsaken_powers", "Forsaken powers"), null, edge: true);
            var bonuses = Row(list.Content, "Bonuses");
            var group = bonuses.GetComponent<HorizontalLayoutGroup>();
            // Wider spacing than the default 6 between the three bonus stats.
            group.spacing = 18;
            _effect = Bonus(bonuses, "Effect");
            _duration = Bonus(bonuses, "Duration");
            _cooldown = Bonus(bonuses, "Cooldown");

            // Each distinct non-empty power from the boss links, in ordinal order, so the list
            // order does not depend on culture.
            var powers = BossDiscovery.Links().Select(l => l.Power)
                .Where(p => !string.IsNullOrEmpty(p)).Distinct()
                .OrderBy(p => p, StringComparer.Ordinal);
            foreach (var id in powers)
            {
                // A power whose boss is not known yet gets no row.
                if (!BossKnown(null, id)) continue;
                var row = list.AddRow(PowerPresentationRules.Boss(id));
                row.Hairline = true;

                // The status effect is looked up by the stable hash of the power id; without
                // ObjectDB or a match the icon stays empty.
                var effect = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());
                var head = Kit.Slot(row.Lead, SlotSize.Small);
                head.Icon = effect == null ? null : effect.m_icon;
                head.SetEmpty("head", PowerPresentationRules.Boss(id));
                // The tooltip closure returns this row's id.
                PowerTooltip.Attach(head.targetGraphic, () => id);
                // The tooltip also sits on the name, not only on the icon.
                PowerTooltip.Attach(row.transform.Find("Texts/Label").GetComponent<Graphic>(), () => id);

                var bar = Kit.Progress(row.Slot);
                bar.Accent = false;
                Width(bar.gameObject, SkillsLayoutRules.ProgressColumnWidth);

                // Attuning changes the power and then refreshes at once, without waiting for the
                // next tick.
                var attune = Kit.Toggle(row.Slot, Lang.T("skills.attune", "Attune"), false,
                    on =>
                    {
                        PassivePowers.Attune(Player.m_localPlayer, id, on);
                        Refresh();
                    });
                // On the toggle the tooltip shows only when it is selected.
                PowerTooltip.Attach(attune.gameObject, () => id, selectionOnly: true);
                _rows.Add(new PowerRow { Id = id, Row = row, Progress = bar, Toggle = attune });
            }
            // A placeholder row when no power is known.
            if (_rows.Count == 0)
                list.AddRow(Lang.T("skills.no_powers", "No powers")).Hairline = true;
            Refresh();
        }

        /// <summary>
        /// A stat with no minimum width and flexible width 1, so the three bonuses share the row
        /// equally.
        /// </summary>
        static KitStat Bonus(Transform parent, string label)
        {
            var stat = Kit.Stat(parent, label, "");
            var layout = stat.GetComponent<LayoutElement>();
            layout.minWidth = 0;
            layout.flexibleWidth = 1;
            return stat;
        }

        void Update()
        {
            // Counts down in unscaled time and refreshes twice a second.
            _wait -= Time.unscaledDeltaTime;
            if (_wait > 0) return;
            _wait = 0.5f;
            Refresh();
        }

        /// <summary>
        /// Rewrites every row from the live player: level, status line, bar and toggle.
        /// </summary>
        void Refresh()
        {
            var player = Player.m_localPlayer;
            var earned = PassivePowers.Earned(player);
            var active = PassivePowers.Active(player);
            // A limit of 0 is shown as the infinity sign; any other value is printed in invariant
            // culture.
            _heading.SetMeta(active.Count + " / " + (PassivePowers.AttuneLimit == 0 ? "∞" : PassivePowers.AttuneLimit?.ToString(CultureInfo.InvariantCulture)));
            // Bonuses are shown as whole percentages; the cooldown bonus carries a minus sign
            // since it shortens the wait.
            _effect.Set("+" + ProgressivePowers.EffectBonusPercent.ToString("0", CultureInfo.InvariantCulture) + "%");
            _duration.Set("+" + ProgressivePowers.DurationBonusPercent.ToString("0", CultureInfo.InvariantCulture) + "%");
            _cooldown.Set("-" + ProgressivePowers.CooldownBonusPercent.ToString("0", CultureInfo.InvariantCulture) + "%");

            // The running guardian power and its remaining cooldown, for the line under each row.
            StatusEffect runningPower = null;
            var remaining = 0f;
            // With no player, no power is running and the remaining time is 0.
            if (player != null) player.GetGuardianPowerHUD(out runningPower, out remaining);
            foreach (var entry in _rows)
            {
                var level = PassivePowers.Level(player, entry.Id);
                var wearable = PassivePowers.Available(entry.Id);
                entry.Row.Meta = Lang.T("skills.mastery_level", "Mastery {0} / {1}", level, PowerMasteryRules.MaxLevel);
                // Only the row whose id matches the running power's name shows the cooldown.
                var cooling = runningPower != null && runningPower.name == entry.Id;
                // The remaining time is rounded up to whole seconds, so 2.1 shows as "3 s".
                entry.Row.SetSub(PowerPresentationRules.PowerLine(wearable, earned.Contains(entry.Id),
                    active.Contains(entry.Id), cooling, remaining, "Ready",
                    t => Math.Ceiling(t).ToString(CultureInfo.InvariantCulture) + " s"));
                // The cast keeps this a float division. Level 3 gives about 0.43, where integer
                // division would give 0.
                entry.Progress.Set((float)level / PowerMasteryRules.MaxLevel);
                // Usable only with a player, a power earned and one that can be worn.
                entry.Toggle.interactable = player != null && earned.Contains(entry.Id) && wearable;
                // Set without notify, so a refresh never attunes or detaches anything.
                entry.Toggle.SetValueWithoutNotify(active.Contains(entry.Id));
            }
        }
    }

    /// <summary>
    /// Drops tooltips, controls, data and compendium hooks when the tab closes; the next build
    /// looks them up again.
    /// </summary>
    static void HideTrophies()
    {
        PowerTooltip.Clear();
        _trophyDetail = null;
        _trophyBody = null;
        _trophyListRoot = null;
        _trophies = null;
        _openCreature = null;
        _creatureSeen = null;
        TrophySlots.Clear();
        TrophyChips.Clear();
        _trophySearch = null;
    }

    /// <summary>
    /// Lists every trophy item that the rules count as obtainable, with its sources, its boss power
    /// and whether it is collected.
    /// </summary>
    static List<TrophyView> ReadTrophies()
    {
        var views = new List<TrophyView>();
        // Without ObjectDB there are no items, so the list is empty.
        if (ObjectDB.instance == null) return views;
        var table = CharacterTable();
        // Trophies the player has already collected.
        var heldKeys = new HashSet<string>(Player.m_localPlayer?.GetTrophies()
            ?? new List<string>(), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The item list can hold a prefab name more than once; each trophy is listed once.
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            // seen.Add returns false for a name already listed, which skips the duplicate.
            if (prefab == null || !seen.Add(prefab.name)) continue;
            var item = prefab.GetComponent<ItemDrop>()?.m_itemData;
            // Only items whose type is Trophy are kept.
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
            var sources = TrophyRules.Creatures(prefab.name, table);
            var collected = heldKeys.Contains(prefab.name);
            // A trophy that no creature drops can still be listed if the rules allow it, for
            // instance when already collected.
            if (!TrophyRules.Obtainable(sources.Count, collected)) continue;
            // A trophy dropped by a boss carries that boss's power.
            var boss = table.FirstOrDefault(c => c.IsBoss && sources.Contains(c.Prefab));
            // The power comes from the first boss link whose prefab is among the sources.
            var power = BossDiscovery.Links().FirstOrDefault(l => sources.Contains(l.Prefab))?.Power;
            // A boss trophy stays hidden until the boss is known.
            if (boss != null && !BossKnown(boss.Key, power)) continue;
            views.Add(new TrophyView
            {
                Entry = new TrophyEntry
                {
                    Id = prefab.name,
                    Name = DisplayNameRules.Resolve(TextDiscovery.Localize(item.m_shared.m_name), prefab.name),
                    Collected = collected,
                    Creature = sources.FirstOrDefault(),
                    Boss = boss != null,
                },
                Icon = ItemIcons.Default(item.m_shared),
                Creatures = sources,
                Power = power,
            });
        }
        return views;
    }

    /// <summary>
    /// Whether a boss is known yet, with the world's and the player's keys read at call time.
    /// </summary>
    static bool BossKnown(string key, string power) => BossVisibilityRules.Known(key, power,
        BossDiscovery.Links(), ZoneSystem.instance == null ? null : ZoneSystem.instance.GetGlobalKeys(),
        Player.m_localPlayer?.GetUniqueKeys());

    // Every creature's prefab name with its boss flag, defeat key and drops. Scanned once per
    // scene: the prefab list does not change underneath the game.
    static List<CharInfo> _characterTable;
    static ZNetScene _characterScene;

    /// <summary>
    /// Returns the cached creature table for the current scene, or scans the scene's prefabs to
    /// build it.
    /// </summary>
    static List<CharInfo> CharacterTable()
    {
        var scene = ZNetScene.instance;
        // An empty table is returned but not cached, so a scene that arrives later is still
        // scanned.
        if (scene == null) return new List<CharInfo>();
        // A cache from another scene is ignored and replaced.
        if (_characterTable != null && _characterScene == scene) return _characterTable;
        var table = new List<CharInfo>();
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            var character = prefab.GetComponent<Character>();
            if (character == null) continue;
            var drops = prefab.GetComponent<CharacterDrop>();
            table.Add(new CharInfo
            {
                Prefab = prefab.name,
                IsBoss = character.m_boss,
                Key = character.m_defeatSetGlobalKey,
                Drops = drops?.m_drops == null ? new string[0]
                    : drops.m_drops.Where(d => d?.m_prefab != null).Select(d => d.m_prefab.name).ToArray(),
            });
        }
        _characterScene = scene;
        _characterTable = table;
        return table;
    }

    // --- the detail pane ---
    static RectTransform _trophyBody;
    static RectTransform _trophyDetail;
    static GameObject _trophyListRoot;
    static List<TrophyView> _trophies;
    static MethodInfo _openCreature;
    /// <summary>
    /// Compendium discovery check bound by reflection, or null when the compendium is absent.
    /// </summary>
    static Func<IDictionary<string, string>, string, bool> _creatureSeen;

    /// <summary>
    /// Rebuilds the trophy grid and detail pane for the current filter and query, keeping the
    /// selection when it is still shown.
    /// </summary>
    static void PopulateTrophies()
    {
        // Nothing to rebuild while the tab is hidden.
        if (_trophyBody == null) return;
        // Tooltip registrations of the old tiles are cleared along with them.
        PowerTooltip.Clear();
        // Deactivated before the deferred Destroy, so this frame's layout skips the old grid.
        if (_trophyListRoot != null) { _trophyListRoot.SetActive(false); UnityEngine.Object.Destroy(_trophyListRoot); }
        TrophySlots.Clear();
        foreach (var entry in TrophyChips) entry.Value.On = _trophyFilter == entry.Key;

        var list = Column(_trophyBody, "Trophy page");
        // Index 3 puts the new grid back at the same place among the page's children, ahead of the
        // powers section that the driver appended later.
        list.SetSiblingIndex(3);
        _trophyListRoot = list.gameObject;
        var shown = TrophyRules.Filter(_trophies.Select(t => t.Entry), _trophyFilter, _trophyQuery);
        var panel = _trophyBody.GetComponentInParent<KitPanel>();
        // Columns follow the panel width less 60, or 800 when there is no panel.
        var width = panel == null ? 800 : ((RectTransform)panel.transform).rect.width - 60;
        var grid = Kit.Grid(list, TrophyRules.Columns(width));
        foreach (var entry in shown)
        {
            // Maps the filtered entry back to its full view, for the icon and tooltip.
            var trophy = _trophies.Find(t => t.Entry.Id == entry.Id);
            var slot = grid.AddSlot();
            // Whether the tile shows its icon depends on whether the trophy is collected.
            slot.Icon = SkillsLayoutRules.TrophyTileShowsIcon(entry.Collected) ? trophy.Icon : null;
            slot.SetEmpty("head", "");
            TrophySlots[entry.Id] = slot;
            // An uncollected tile's object name does not carry the trophy's name.
            slot.gameObject.name = entry.Collected ? entry.Name : "Not collected";
            slot.OnClick = () => SelectTrophy(entry.Id);
            // Tooltip lines are built when the card is shown, so they reflect the player at that
            // moment.
            PowerTooltip.AttachCard(slot, () => TrophyLines(trophy));
        }
        if (shown.Count == 0)
            Kit.Label(list, "Empty", Lang.T("skills.no_trophies", "No trophies"));

        // Below the tiles, the details of the chosen trophy.
        _trophyDetail = Column(list, "Chosen trophy");
        // Keeps the selection if it passes the filter, otherwise picks the first shown trophy or
        // none.
        SelectTrophy(shown.Any(t => t.Id == _selectedTrophy) ? _selectedTrophy : shown.FirstOrDefault()?.Id);
    }

    static string _selectedTrophy;

    /// <summary>
    /// Moves the highlight, then redraws the detail pane: tooltip lines for an uncollected trophy,
    /// or a card with sources and compendium buttons.
    /// </summary>
    static void SelectTrophy(string id)
    {
        _selectedTrophy = id;
        foreach (var entry in TrophySlots) entry.Value.Chosen = entry.Key == id;
        // The highlight can move even when there is no detail pane to redraw.
        if (_trophyDetail == null) return;
        Clear(_trophyDetail);
        // The trophy list is null after the tab closes, and a null id finds nothing.
        var trophy = _trophies?.Find(t => t.Entry.Id == id);
        if (trophy == null) return;
        if (!trophy.Entry.Collected)
        {
            var lines = TrophyLines(trophy);
            // The first line uses the normal text colour and the rest are dimmed.
            for (var i = 0; i < lines.Length; i++)
            {
                var line = Kit.Label(_trophyDetail, "Line" + i, lines[i]);
                line.richText = false;
                line.color = i == 0 ? Theme.Text : Theme.TextDim;
            }
            return;
        }

        var card = Row(_trophyDetail, "Trophy card");
        var layout = card.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 12;
        layout.childAlignment = TextAnchor.MiddleLeft;
        var slot = Kit.Slot(card, SlotSize.Normal);
        slot.Icon = trophy.Icon;
        slot.SetEmpty("head", trophy.Entry.Name);
        slot.Dimmed = !trophy.Entry.Collected;
        var text = Column(card, "Trophy name");
        var width = text.GetComponent<LayoutElement>();
        width.minWidth = width.preferredWidth = 0;
        text.GetComponent<VerticalLayoutGroup>().spacing = 2;
        var name = Kit.Label(text, "Name", trophy.Entry.Name);
        Theme.StyleText(name, TextRole.ItemName);
        name.fontSize = Theme.TextSize(TextRole.Body);
        name.color = Theme.ItemName;
        name.richText = false;
        Kit.WrapText(name);
        var sources = TrophySources(trophy);
        // Prefab and display name pairs, from which the rules pick the compendium targets.
        var pairs = sources.Select(s => new KeyValuePair<string, string>(
            s.Prefab, s.Creature));
        var source = Kit.Label(text, "Source",
            TrophyRules.Subline(sources, trophy.Entry.Collected, true));
        source.fontSize = Theme.TextSize(TextRole.Small);
        source.color = Theme.TextDim;
        source.richText = false;
        source.textWrappingMode = TextWrappingModes.Normal;

        var chance = TrophyRules.BaseChance(sources);
        // An empty chance string means no odds line is shown.
        if (chance.Length > 0)
        {
            var odds = Kit.Label(text, "Chance", chance);
            odds.fontSize = Theme.TextSize(TextRole.Small);
            odds.color = Theme.TextDim;
            odds.richText = false;
        }

        // A wrapping row for the compendium buttons.
        var row = Kit.Wrap(_trophyDetail);
        row.LineHeight = 28;

        // One button per distinct creature it is dropped by, each opening the compendium at
        // exactly that creature. Only when the compendium is installed.
        if (_openCreature == null) return;
        // The rules reduce the pairs to distinct creatures to open.
        var targets = TrophyRules.CompendiumTargets(pairs);
        foreach (var target in targets)
        {
            // A single target gets a plain "Compendium" label; several are labelled by creature
            // name.
            var button = Kit.Button(row.transform, targets.Count == 1 ? "Compendium" : target.Value,
                () => _openCreature?.Invoke(null, new object[] { target.Key }));
            button.Compact = true;
            button.Fit = true;
            button.Glyph = "book";
        }
    }

    /// <summary>
    /// Everything that drops one trophy, resolved against the engine's own drop tables.
    /// </summary>
    static List<TrophySource> TrophySources(TrophyView trophy)
    {
        var sources = new List<TrophySource>();
        foreach (var prefab in trophy.Creatures)
        {
            // Each source prefab is resolved through the live scene; without a scene, the prefab
            // name stands in for the creature name.
            var prefabObject = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefab);
            var creature = prefabObject?.GetComponent<Character>()?.m_name ?? prefab;
            var drop = prefabObject?.GetComponent<CharacterDrop>()?.m_drops
                ?.Find(d => d?.m_prefab != null && d.m_prefab.name == trophy.Entry.Id);
            sources.Add(new TrophySource
            {
                Prefab = prefab,
                Creature = DisplayNameRules.Resolve(TextDiscovery.Localize(creature), prefab),
                Biomes = BiomeNames(SpawnBiomes(prefab)),
                Chance = drop == null ? 0 : drop.m_chance,
                Seen = _creatureSeen != null && _creatureSeen(Player.m_localPlayer?.m_customData, prefab),
            });
        }
        return sources;
    }

    /// <summary>
    /// The tooltip lines for one trophy, with its power's details once it is collected.
    /// </summary>
    static string[] TrophyLines(TrophyView trophy)
    {
        var player = Player.m_localPlayer;
        var extra = new List<string>();
        // Power lines and attune state are added only for a collected trophy with a power and a
        // live player.
        if (trophy.Entry.Collected && player != null && !string.IsNullOrEmpty(trophy.Power))
        {
            extra.AddRange(PowerTooltip.Lines(player, trophy.Power));
            extra.Add(PassivePowers.Active(player).Contains(trophy.Power)
                ? Lang.T("skills.attuned", "Attuned") : Lang.T("skills.not_attuned", "Not attuned"));
        }
        return TrophyRules.Tooltip(trophy.Entry, TrophySources(trophy), extra);
    }

    static Dictionary<string, Heightmap.Biome> _spawnBiomes;
    static ZNetScene _spawnScene;

    /// <summary>
    /// Returns the combined spawn biome flags for a creature prefab, from a map rebuilt once per
    /// scene.
    /// </summary>
    static Heightmap.Biome SpawnBiomes(string prefab)
    {
        var scene = ZNetScene.instance;
        // The map is built on first use and again whenever the scene object changes.
        if (_spawnBiomes == null || _spawnScene != scene)
        {
            _spawnBiomes = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);
            _spawnScene = scene;
            var ctrl = ZoneSystem.instance == null ? null : ZoneSystem.instance.m_zoneCtrlPrefab;
            var system = ctrl == null ? null : ctrl.GetComponent<SpawnSystem>();
            if (system?.m_spawnLists != null)
                foreach (var list in system.m_spawnLists)
                {
                    if (list?.m_spawners == null) continue;
                    foreach (var spawner in list.m_spawners)
                    {
                        // Disabled spawners and ones with no prefab do not count.
                        if (spawner?.m_prefab == null || !spawner.m_enabled) continue;
                        _spawnBiomes.TryGetValue(spawner.m_prefab.name, out var got);
                        // Flags are ORed, so a creature spawned by two spawners in two biomes
                        // carries both bits.
                        _spawnBiomes[spawner.m_prefab.name] = got | spawner.m_biome;
                    }
                }
        }
        // A creature with no enabled spawner gets no biome flags.
        return _spawnBiomes.TryGetValue(prefab, out var biomes) ? biomes : 0;
    }

    /// <summary>
    /// Turns a flag set into localized biome names in enum order, one for each single-bit flag that
    /// is set.
    /// </summary>
    static string[] BiomeNames(Heightmap.Biome biomes)
    {
        var names = new List<string>();
        foreach (Heightmap.Biome flag in Enum.GetValues(typeof(Heightmap.Biome)))
        {
            var bit = (int)flag;
            // Zero and multi-bit values are skipped: with bit 6, 6 & 5 is 4, so it is skipped;
            // with bit 4, 4 & 3 is 0, so it is kept if set.
            if (bit == 0 || (bit & (bit - 1)) != 0 || (biomes & flag) == 0) continue;
            // The localization key is built from the lower-case flag name, and the flag name
            // itself is passed to Resolve as the second argument.
            names.Add(DisplayNameRules.Resolve(TextDiscovery.Localize("$biome_" + flag.ToString().ToLowerInvariant()), flag.ToString()));
        }
        return names.ToArray();
    }
}
