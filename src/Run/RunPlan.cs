/*
 * Turns the player's settings into the list of bosses a run plays: a whole act or all acts in
 * catalog order (mandatory bosses only, or all of them), or the custom order. Names for the modes
 * and the loadout-change choices come from the texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BossRush.Run
{
    internal static class RunPlan
    {
        /// <summary>The boss the Single Boss page fights, or null when none is chosen or the id is unknown.</summary>
        public static BossDef SingleBoss(RunSettings s) =>
            string.IsNullOrEmpty(s.singleBoss) ? null : BossCatalog.Get(s.singleBoss);

        /// <summary>Every boss the settings ask for, playable or not, in run order.</summary>
        public static List<BossDef> Requested(RunSettings s)
        {
            // The custom order keeps repeats and its own order; ids the catalog doesn't know are left out.
            if (s.mode == RushMode.Custom)
                return s.customOrder.Select(BossCatalog.Get).Where(b => b != null).ToList();
            int act = s.mode == RushMode.Act1 ? 1 : s.mode == RushMode.Act2 ? 2 : s.mode == RushMode.Act3 ? 3 : 0;
            return BossCatalog.All.Where(b => (act == 0 || b.act == act) && (s.includeOptional || b.mandatory)).ToList();
        }

        /// <summary>The stages of a new run: the requested bosses that can be played.</summary>
        public static List<BossDef> Build(RunSettings s) => Requested(s).Where(BossCatalog.IsPlayable).ToList();

        /// <summary>The act of each stage, in stage order.</summary>
        public static List<int> Acts(List<BossDef> stages) => stages.Select(b => b.act).ToList();

        public static string ModeName(RushMode mode) => Loc.T("mode." + mode.ToString().ToLowerInvariant());

        /// <summary>Every mode's name, indexed by its value.</summary>
        public static string[] ModeNames => ((RushMode[])Enum.GetValues(typeof(RushMode))).Select(ModeName).ToArray();

        /// <summary>The modes the Boss Rush page offers, indexed by their value.</summary>
        public static string[] RushModeNames =>
            new[] { RushMode.Full, RushMode.Act1, RushMode.Act2, RushMode.Act3, RushMode.Custom }.Select(ModeName).ToArray();

        /// <summary>Index 0 is Never, index 1 EachBoss.</summary>
        public static string[] LoadoutChangeNames =>
            new[] { Loc.T("loadout_changes.never"), Loc.T("loadout_changes.each_boss") };
    }
}
