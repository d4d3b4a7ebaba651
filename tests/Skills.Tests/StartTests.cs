/*
 * Checks that starting the plugin logs "skills ready" and writes a config file with a [Skills]
 * section that has attune_limit but no food_quality.
 */
using System.IO;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Skills.Tests;

public class StartTests
{
    [Fact]
    public void AwakeRunsInitThroughAndWritesTheSkillsPage()
    {
        Start.Plugin();
        Assert.Contains("Debug: skills ready", MwLog.Lines);
        string file = File.ReadAllText(Path.Combine(Start.ConfigFolder, "miteren.cyribex.skills.cfg"));
        Assert.Contains("[Skills]", file);
        Assert.Contains("attune_limit", file);
        Assert.DoesNotContain("food_quality", file);
    }
}
