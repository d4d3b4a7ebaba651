using System.Linq;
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
        var other = new GameObject("Other").AddComponent<Player>();
        stone.Interact(other, false, false);
        Assert.DoesNotContain(player.m_customData.Keys, k => k.StartsWith(TextRules.KindPrefix));

        stone.Interact(player, false, false);
        var dreams = new GameObject("DreamTexts").AddComponent<DreamTexts>();
        dreams.m_texts.Add(new DreamTexts.DreamText { m_text = "A dream" });
        dreams.GetRandomDreamText();

        var texts = TextDiscovery.Snapshot();
        Assert.Equal(TextKind.Runestone, texts.Single(t => t.Id == "stone_meadows").Kind);
        Assert.Equal(TextKind.Dream, texts.Single(t => t.Body == "A dream").Kind);
    }
}
