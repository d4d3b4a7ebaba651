using UnityEngine;
using Xunit;

namespace Skills.Tests;

public class VitalsTests
{
    [Fact]
    public void StaminaRegenScalesTheLocalPlayerAndRestoresExactly()
    {
        var regen = Start.Get<float>("stamina_regen");
        Player player = Start.LocalPlayer();
        float baseline = player.m_staminaRegen;
        regen.Value = 2f;
        Frames.Run();
        Assert.Equal(baseline * 2f, player.m_staminaRegen, 3);
        regen.Value = 1f;
        Frames.Run();
        Assert.Equal(baseline, player.m_staminaRegen, 3);
    }
}
