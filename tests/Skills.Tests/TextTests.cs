/*
 * Tests that reading a runestone and drawing a dream text are recorded as discovered texts tagged
 * by kind, and that the texts tab can point the minimap at a read runestone. Each test gets the
 * local player from Start, creates components on new GameObjects, and calls game methods such as
 * Interact and GetRandomDreamText directly. It then asserts on the TextDiscovery snapshot or on UI
 * and map state.
 */
using System.Linq;
using CyriBex.UI;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class TextTests
{
    [Fact]
    public void OwnRunestoneReadsAndDreamsAreListedByKind()
    {
        Player player = Start.LocalPlayer();
        var stone = new GameObject("RuneStone").AddComponent<RuneStone>();
        stone.m_label = "stone_meadows";
        stone.m_text = "Hail";
        // A second Player reads the stone first. No custom data key with the kind prefix may
        // appear, so only the local player's reads are recorded.
        var other = new GameObject("Other").AddComponent<Player>();
        stone.Interact(other, false, false);
        Assert.DoesNotContain(player.m_customData.Keys, k => k.StartsWith(TextRules.KindPrefix));

        stone.Interact(player, false, false);
        var dreams = new GameObject("DreamTexts").AddComponent<DreamTexts>();
        dreams.m_texts.Add(new DreamTexts.DreamText { m_text = "A dream" });
        // The test expects this draw alone to record the dream, with body "A dream", as a
        // Dream-kind text.
        dreams.GetRandomDreamText();

        var texts = TextDiscovery.Snapshot();
        Assert.Equal(TextKind.Runestone, texts.Single(t => t.Id == "stone_meadows").Kind);
        Assert.Equal(TextKind.Dream, texts.Single(t => t.Body == "A dream").Kind);
    }

    [Fact]
    public void ARunestoneReadInThisWorldShowsItsPlaceOnTheMap()
    {
        Player player = Start.LocalPlayer();
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        var map = new GameObject("Minimap").AddComponent<Minimap>();
        Minimap.instance = map;
        var inventory = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        // The inventory starts visible so that the assertion below can show that pressing "Show on
        // map" hides it.
        inventory.m_visible = true;
        try
        {
            var stone = new GameObject("RuneStone").AddComponent<RuneStone>();
            stone.m_label = "stone_swamp";
            stone.transform.position = new Vector3(10f, 0f, 20f);
            stone.Interact(player, false, false);

            // Opens the strip window on the texts tab, which is its only tab.
            KitHostStrip window = KitHostStrip.OpenWindow(SkillsScreen.TextsTab, new[] { SkillsScreen.TextsTab }, 620);
            // Selects the row labelled with the runestone's label so that the following button
            // acts on that stone.
            window.Body.GetComponentsInChildren<KitRow>().Single(r => r.Label.text == "stone_swamp").OnClick();
            window.Body.GetComponentsInChildren<KitButton>().Single(b => b.Label.text == "Show on map").onClick.Invoke();
            Assert.False(InventoryGui.IsVisible());
            // The shown point must match the position set on the stone, (10, 0, 20).
            Assert.Equal(new Vector3(10f, 0f, 20f), map.m_shownPoint);
        }
        finally
        {
            // Destroys the ZNet and inventory objects and clears Minimap.instance so that later
            // tests start without them.
            Object.DestroyImmediate(net.gameObject);
            Object.DestroyImmediate(inventory.gameObject);
            Minimap.instance = null;
        }
    }
}
