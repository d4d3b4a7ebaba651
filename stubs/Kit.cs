// Replacement for the core library's UI kit (namespace CyriBex.UI): only the members the skills mod calls,
// building real rows, lists and toggles on the engine stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Builds each kit element as a real GameObject tree: Kit.Box makes a child with a
    /// RectTransform and a LayoutElement, and Kit.Label adds a TextMeshProUGUI styled as Body text
    /// by Theme. The Kit factory methods put these together and store the child references on the
    /// returned component. KitList keeps its rows and groups in lists, and Clear destroys the
    /// content children. KitHostStrip's static constructor patches InventoryGui.Awake with Harmony
    /// so each inventory GUI gets a strip. That happens only once KitHostStrip is first touched.
    /// Open hides the previous tab, empties Body, then runs the new tab's Build.
    /// </summary>
    public enum TextRole { Body, ItemName, Small, Heading }
    public enum SlotSize { Small, Normal }

    public static class Theme
    {
        public static readonly Color Text = new Color(0.9f, 0.88f, 0.82f, 1f);
        public static readonly Color TextDim = new Color(0.65f, 0.62f, 0.56f, 1f);
        public static readonly Color Heading = new Color(1f, 0.8f, 0.45f, 1f);
        public static readonly Color ItemName = new Color(1f, 0.92f, 0.7f, 1f);
        public static readonly Color PanelHud = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color Border = new Color(1f, 1f, 1f, 0.15f);
        public const float Radius = 6f;

        public static float TextSize(TextRole role) { return role == TextRole.Small ? 13f : role == TextRole.Heading ? 18f : 15f; }

        public static void StyleText(TMP_Text text, TextRole role)
        {
            text.fontSize = TextSize(role);
            text.color = role == TextRole.ItemName ? ItemName : role == TextRole.Small ? TextDim : Text;
        }
    }

    /// The canvas every kit panel and tooltip sits on.
    public static class Root
    {
        public static Transform Transform { get { return HudShell.Root; } }
    }

    public class KitPanel : MonoBehaviour
    {
        public RectTransform Content;
        public bool Tooltip;
    }

    public class KitRow : MonoBehaviour
    {
        public TextMeshProUGUI Label, MetaText, Sub;
        public RectTransform Lead, Slot;
        public bool Selected, Hairline;
        public Action OnClick;
        public string Meta { get { return MetaText.text; } set { MetaText.text = value ?? ""; } }
        public void SetSub(string text) { Sub.text = text ?? ""; Sub.gameObject.SetActive(!string.IsNullOrEmpty(text)); }
    }

    public class KitList : MonoBehaviour
    {
        public RectTransform Content;
        public bool Bare;
        public readonly List<KitRow> Rows = new List<KitRow>();
        public readonly List<KeyValuePair<string, int>> Groups = new List<KeyValuePair<string, int>>();

        public KitRow AddRow(string label)
        {
            var go = Kit.Box(Content, "Row");
            var row = go.AddComponent<KitRow>();
            row.Lead = (RectTransform)Kit.Box(go.transform, "Lead").transform;
            var texts = Kit.Box(go.transform, "Texts").transform;
            row.Label = Kit.Label(texts, "Label", label);
            row.Sub = Kit.Label(texts, "Sub", "");
            row.Sub.gameObject.SetActive(false);
            row.MetaText = Kit.Label(go.transform, "Meta", "");
            row.Slot = (RectTransform)Kit.Box(go.transform, "Slot").transform;
            Rows.Add(row);
            return row;
        }

        public void AddGroup(string name, int count)
        {
            Groups.Add(new KeyValuePair<string, int>(name, count));
            Kit.Label(Content, "Group", count > 0 ? name + " (" + count + ")" : name);
        }

        public void Clear()
        {
            Rows.Clear();
            Groups.Clear();
            foreach (Transform child in Content.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    public class KitProgress : MonoBehaviour
    {
        public bool Accent = true;
        public float Value;
        public Image Fill;
        public void Set(float value) { Value = Mathf.Clamp01(value); Fill.fillAmount = Value; }
    }

    public class KitToggle : Toggle
    {
        public TextMeshProUGUI Label;
        public void SetValueWithoutNotify(bool value) { SetIsOnWithoutNotify(value); }
    }

    public class KitStat : MonoBehaviour
    {
        public TextMeshProUGUI Label, Value;
        public void Set(string value) { Value.text = value ?? ""; }
    }

    public class KitSection : MonoBehaviour
    {
        public TextMeshProUGUI Title, Meta;
        public void SetMeta(string meta) { Meta.text = meta ?? ""; }
    }

    public class KitSearch : MonoBehaviour
    {
        public string Query = "";
        public Func<string, int> HitCount;
        public Action<string> Changed;
        public TextMeshProUGUI Hits;
        /// Shows how many entries the current query finds.
        public void Recount() { Hits.text = HitCount == null ? "" : HitCount(Query).ToString(); }
        /// Typing into the field: the query is kept, the owner told, the count refreshed.
        public void Type(string query) { Query = query ?? ""; Changed?.Invoke(Query); Recount(); }
    }

    public class KitChip : Button
    {
        public TextMeshProUGUI Label, Count;
        public bool On;
        public void SetCount(int count) { Count.text = count.ToString(); }
    }

    public class KitSlot : Selectable
    {
        public Image IconImage;
        public bool Chosen, Dimmed;
        public Action OnClick;
        public Action<bool> OnHover;
        public string EmptyGlyph, EmptyLabel;
        public Sprite Icon { get { return IconImage.sprite; } set { IconImage.sprite = value; } }
        public void SetEmpty(string glyph, string label) { EmptyGlyph = glyph; EmptyLabel = label; }
    }

    public class KitButton : Button
    {
        public TextMeshProUGUI Label;
        public bool Compact, Fit;
        public string Glyph;
    }

    public class KitGrid : MonoBehaviour
    {
        public KitSlot AddSlot() { return Kit.Slot(transform, SlotSize.Normal); }
    }

    public class KitWrap : MonoBehaviour
    {
        public float LineHeight = 24f;
    }

    public class KitConfirm : MonoBehaviour
    {
        public string Title, Text, Ok, Cancel;
        public Action Confirmed;
        public static KitConfirm Open;
        public void Answer(bool ok) { Open = null; UnityEngine.Object.Destroy(gameObject); if (ok) Confirmed?.Invoke(); }
    }

    /// Hover help for rows of a panel.
    public class KitTips : MonoBehaviour
    {
        public readonly Dictionary<GameObject, string> Tips = new Dictionary<GameObject, string>();
        public static KitTips For(KitPanel panel, RectTransform body)
        {
            var host = panel != null ? panel.gameObject : body.gameObject;
            return host.GetComponent<KitTips>() ?? host.AddComponent<KitTips>();
        }
        public void Add(GameObject target, string text) { Tips[target] = text; }
    }

    public static class TipParts
    {
        public static RectTransform Card(Transform parent, string name, float width)
        {
            var go = Kit.Box(parent, name);
            go.AddComponent<Image>().color = Theme.PanelHud;
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(width, 0f);
            return rect;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text, float size, Color color, bool bold)
        {
            var label = Kit.Label(parent, name, text);
            label.fontSize = size;
            label.color = color;
            label.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            return label;
        }
    }

    public static class Kit
    {
        internal static GameObject Box(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>();
            return go;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            Theme.StyleText(label, TextRole.Body);
            return label;
        }

        public static void WrapText(TMP_Text text) { text.enableWordWrapping = true; text.overflowMode = TextOverflowModes.Overflow; }

        public static KitPanel Panel(Transform parent, string title, float width)
        {
            var go = Box(parent, title ?? "Panel");
            var panel = go.AddComponent<KitPanel>();
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, 0f);
            panel.Content = (RectTransform)Box(go.transform, "Content").transform;
            return panel;
        }

        public static KitList List(Transform parent, float height)
        {
            var go = Box(parent, "List");
            go.GetComponent<LayoutElement>().preferredHeight = height;
            var list = go.AddComponent<KitList>();
            list.Content = (RectTransform)Box(go.transform, "Content").transform;
            var scroll = go.AddComponent<ScrollRect>();
            scroll.content = list.Content;
            scroll.viewport = (RectTransform)go.transform;
            return list;
        }

        public static KitSection Section(Transform parent, string title, string meta, bool edge = false)
        {
            var go = Box(parent, "Section");
            var section = go.AddComponent<KitSection>();
            section.Title = Label(go.transform, "Title", title);
            section.Meta = Label(go.transform, "Meta", meta);
            return section;
        }

        public static KitProgress Progress(Transform parent)
        {
            var go = Box(parent, "Progress");
            var bar = go.AddComponent<KitProgress>();
            bar.Fill = Box(go.transform, "Fill").AddComponent<Image>();
            bar.Set(0f);
            return bar;
        }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> changed)
        {
            var go = Box(parent, "Toggle");
            var toggle = go.AddComponent<KitToggle>();
            toggle.Label = Label(go.transform, "Label", label);
            toggle.SetIsOnWithoutNotify(value);
            toggle.onValueChanged.AddListener(on => changed(on));
            return toggle;
        }

        public static KitChip Chip(Transform parent, string label, Action click)
        {
            var go = Box(parent, "Chip");
            var chip = go.AddComponent<KitChip>();
            chip.Label = Label(go.transform, "Label", label);
            chip.Count = Label(go.transform, "Count", "");
            chip.onClick.AddListener(() => click());
            return chip;
        }

        public static KitButton Button(Transform parent, string label, Action click)
        {
            var go = Box(parent, "Button");
            var button = go.AddComponent<KitButton>();
            button.Label = Label(go.transform, "Label", label);
            button.onClick.AddListener(() => click());
            return button;
        }

        public static KitSearch Search(Transform parent, string placeholder, Action<string> changed)
        {
            var go = Box(parent, "Search");
            var search = go.AddComponent<KitSearch>();
            search.Changed = changed;
            search.Hits = Label(go.transform, "Hits", "");
            return search;
        }

        public static KitSlot Slot(Transform parent, SlotSize size)
        {
            var go = Box(parent, "Slot");
            float side = size == SlotSize.Small ? 32f : 48f;
            ((RectTransform)go.transform).sizeDelta = new Vector2(side, side);
            var slot = go.AddComponent<KitSlot>();
            slot.IconImage = Box(go.transform, "Icon").AddComponent<Image>();
            slot.targetGraphic = go.AddComponent<Image>();
            return slot;
        }

        public static KitStat Stat(Transform parent, string label, string value)
        {
            var go = Box(parent, "Stat");
            var stat = go.AddComponent<KitStat>();
            stat.Label = Label(go.transform, "Label", label);
            stat.Value = Label(go.transform, "Value", value);
            return stat;
        }

        public static KitGrid Grid(Transform parent, int columns)
        {
            var go = Box(parent, "Grid");
            go.AddComponent<GridLayoutGroup>().constraintCount = columns;
            return go.AddComponent<KitGrid>();
        }

        public static KitWrap Wrap(Transform parent) { return Box(parent, "Wrap").AddComponent<KitWrap>(); }

        public static KitConfirm Confirm(string title, string text, string ok, string cancel, Action confirmed)
        {
            var go = Box(Root.Transform, "Confirm");
            var dialog = go.AddComponent<KitConfirm>();
            dialog.Title = title; dialog.Text = text; dialog.Ok = ok; dialog.Cancel = cancel; dialog.Confirmed = confirmed;
            KitConfirm.Open = dialog;
            return dialog;
        }
    }

    /// The strip of tabs beside the inventory; each tab builds its page when opened.
    public class KitHostStrip : MonoBehaviour
    {
        public class Tab
        {
            public string Id, Title, Icon;
            public Action<RectTransform> Build;
            public Action Hide;
            public Func<bool> Visible;
            public int Order;
            public float PanelWidth;
        }

        public static readonly Dictionary<string, Tab> Tabs = new Dictionary<string, Tab>();
        public string Current;
        public RectTransform Body;

        static KitHostStrip() { new Harmony("miteren.cyribex.ui.hoststrip").PatchAll(typeof(InventoryStrip)); }

        /// The inventory GUI gets its host strip when it wakes.
        static class InventoryStrip
        {
            [HarmonyPatch(typeof(InventoryGui), "Awake"), HarmonyPostfix]
            static void Awake(InventoryGui __instance)
            {
                if (__instance.GetComponent<KitHostStrip>() == null) __instance.gameObject.AddComponent<KitHostStrip>();
            }
        }

        public static void Register(string id, string title, string icon, Action<RectTransform> build, Action hide,
            Func<bool> visible, int order, float panelWidth = 0f)
        {
            Tabs[id] = new Tab { Id = id, Title = title, Icon = icon, Build = build, Hide = hide, Visible = visible, Order = order, PanelWidth = panelWidth };
            Ledger.Add("tab " + id, () => Tabs.Remove(id));
        }

        /// Opens a visible tab: the page before it is hidden and emptied, the new one built.
        public bool Open(string id)
        {
            if (!Tabs.TryGetValue(id, out var tab) || (tab.Visible != null && !tab.Visible())) return false;
            if (Current != null && Tabs.TryGetValue(Current, out var old)) old.Hide?.Invoke();
            if (Body == null) Body = (RectTransform)Kit.Box(transform, "Body").transform;
            foreach (Transform child in Body.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(child.gameObject);
            Current = id;
            tab.Build(Body);
            return true;
        }

        /// Outside the inventory, a window of its own that shows the given tabs.
        public static KitHostStrip OpenWindow(string id, IEnumerable<string> tabs, float width)
        {
            var go = Kit.Box(Root.Transform, "Window");
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, 600f);
            var strip = go.AddComponent<KitHostStrip>();
            strip.Open(id);
            return strip;
        }
    }
}
