/*
 * Holds one achievement's id, title, numeric goal, unit and icon name, and derives the
 * player-facing name from the title through Lang.
 */
using CyriBex.Core;

namespace CyriBex.Skills
{
    // A goal the player is working towards, counted off the save. The id and the goal are the countable part, and the title
    // is what is shown, which goes through the language overrides like everything else the player sees.
    public sealed class AchievementDef
    {
        public AchievementDef(string id, string title, float goal, string unit = "", string icon = null)
        {
            Id = id;
            Title = title;
            Goal = goal;
            Unit = unit ?? "";
            // A null unit becomes empty and a null icon falls back to the id.
            Icon = icon ?? id;
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public float Goal { get; set; }
        public string Unit { get; set; }
        public string Icon { get; set; }

        public string Shown => Lang.Derived("skills.achievement." + Id, Title);
    }

}
