/*
 * Small types the skills screens and their rules share: page filters, the text kinds, what a
 * key press does with the inventory, and where focus goes after a rebuild.
 */
namespace CyriBex.Skills;

public enum AchievementTab { All, Active, Done, Tracked }

public enum TrophyFilter { All, Collected, Missing, Bosses }

public enum TextKind { Runestone, Hugin, Dream, Other }

/// What the open key does: nothing, show the inventory with the tab, or select the tab only.
public enum InventoryOpen { Ignore, Show, TabOnly }

public enum FocusKind { None, Toggle, Control }

/// Where focus lands after a list rebuild; Id names the toggle for FocusKind.Toggle.
public struct FocusTarget
{
    public FocusKind Kind;
    public string Id;
}

/// Picks a shown name: the localized text, else the fallback when it did not translate.
public static class DisplayNameRules
{
    public static string Resolve(string localized, string fallback)
    {
        return string.IsNullOrWhiteSpace(localized) || localized.StartsWith("$") ? fallback : localized;
    }
}
