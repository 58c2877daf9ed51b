/*
 * The gear a run gives the hero: masks, silk, silk hearts, needle, pouch and kit levels, the crest
 * with the tool in each of its slots (remembered per crest), the Vesticrest colours with their
 * tools, and the abilities. LoadoutApplier writes it into the host's PlayerData at every stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;

namespace BossRush.Run
{
    [Serializable]
    internal class Loadout
    {
        public int masks = 5;
        public int silk = 9;
        public int silkHearts;
        public int needle;
        public int toolPouch;
        public int craftingKit;
        public string crest = "Hunter";
        /// <summary>Tool name per slot, per crest, so switching crests keeps each crest's tools.</summary>
        public Dictionary<string, List<string>> slots = new Dictionary<string, List<string>>();
        public bool vesticrestBlue;
        public bool vesticrestYellow;
        /// <summary>Tool name per Vesticrest colour, keyed by the ToolItemType's name.</summary>
        public Dictionary<string, string> vesticrestTools = new Dictionary<string, string>();
        /// <summary>All abilities when new; a loaded file's list replaces it instead of adding to it.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> abilities = Abilities.Select(a => a.Item1).ToList();

        /// <summary>Needle levels, 0 the plain needle.</summary>
        public static string[] NeedleNames =>
            Enumerable.Range(0, 5).Select(i => Loc.T("loadout.needle." + i)).ToArray();

        /// <summary>The PlayerData flag of each ability the abilities page toggles, and its text.</summary>
        public static readonly (string, string)[] Abilities =
        {
            ("hasDash", "ability.hasDash"), ("hasWalljump", "ability.hasWalljump"), ("hasNeedolin", "ability.hasNeedolin"),
            ("hasHarpoonDash", "ability.hasHarpoonDash"), ("hasDoubleJump", "ability.hasDoubleJump"), ("hasSuperJump", "ability.hasSuperJump"),
            ("hasBrolly", "ability.hasBrolly"), ("hasChargeSlash", "ability.hasChargeSlash"),
        };

        public static Loadout CreateDefault() => new Loadout();

        /// <summary>Pulls every value into the range the loadout page offers, and fills what a file lacks.</summary>
        public void Clamp()
        {
            masks = Math.Max(5, Math.Min(10, masks));
            silk = Math.Max(9, Math.Min(18, silk));
            silkHearts = Math.Max(0, Math.Min(3, silkHearts));
            needle = Math.Max(0, Math.Min(4, needle));
            toolPouch = Math.Max(0, Math.Min(4, toolPouch));
            craftingKit = Math.Max(0, Math.Min(4, craftingKit));
            if (string.IsNullOrEmpty(crest)) crest = "Hunter";
            slots ??= new Dictionary<string, List<string>>();
            vesticrestTools ??= new Dictionary<string, string>();
            abilities ??= new List<string>();
        }

        public string GetSlot(string crestName, int slot) =>
            slots.TryGetValue(crestName, out var list) && slot >= 0 && slot < list.Count ? list[slot] : "";

        public void SetSlot(string crestName, int slot, string tool)
        {
            if (slot < 0) return;
            if (!slots.TryGetValue(crestName, out var list)) slots[crestName] = list = new List<string>();
            while (list.Count <= slot) list.Add("");
            list[slot] = tool ?? "";
        }

        public bool HasVesticrest(ToolItemType type) =>
            type == ToolItemType.Blue ? vesticrestBlue : type == ToolItemType.Yellow && vesticrestYellow;

        public string GetVesticrestTool(ToolItemType type) =>
            vesticrestTools.TryGetValue(type.ToString(), out var tool) ? tool : "";

        public void SetVesticrestTool(ToolItemType type, string tool) => vesticrestTools[type.ToString()] = tool ?? "";

        public bool HasAbility(string id) => abilities.Contains(id);

        public void SetAbility(string id, bool on)
        {
            abilities.Remove(id);
            if (on) abilities.Add(id);
        }
    }

    /// <summary>Writes a loadout into the hero's PlayerData: stats, crest, tools and abilities.</summary>
    internal static class LoadoutApplier
    {
        /// <summary>Entry health and silk below 0 mean full; otherwise they are clamped to the new maximum.</summary>
        public static void Apply(Loadout loadout, PlayerData pd, int entryHealth, int entrySilk)
        {
            pd.maxHealthBase = loadout.masks;
            pd.silkMax = loadout.silk;
            pd.silkRegenMax = loadout.silkHearts;
            pd.nailUpgrades = loadout.needle;
            pd.ToolPouchUpgrades = loadout.toolPouch;
            pd.ToolKitUpgrades = loadout.craftingKit;
            foreach (var (id, _) in Loadout.Abilities)
            {
                var field = AccessTools.Field(typeof(PlayerData), id);
                if (field != null && field.FieldType == typeof(bool)) field.SetValue(pd, loadout.HasAbility(id));
            }

            // An unknown crest falls back to Hunter, as the loadout page draws it.
            var crest = ToolItemManager.GetCrestByName(loadout.crest) ?? ToolItemManager.GetCrestByName("Hunter");
            if (crest)
            {
                pd.CurrentCrestID = crest.name;
                // Only a tool of the slot's own colour is worn; anything else leaves the slot empty.
                var worn = new List<string>();
                for (int i = 0; i < crest.Slots.Length; i++)
                {
                    var tool = ToolOf(loadout.GetSlot(crest.name, i), crest.Slots[i].Type);
                    worn.Add(tool ? tool.name : "");
                }
                pd.ToolEquips.SetData(crest.name, worn);
            }

            pd.UnlockedExtraBlueSlot = loadout.vesticrestBlue;
            pd.UnlockedExtraYellowSlot = loadout.vesticrestYellow;
            foreach (var (id, type) in Vesticrests.ActiveSlots())
            {
                var tool = loadout.HasVesticrest(type) ? ToolOf(loadout.GetVesticrestTool(type), type) : null;
                pd.ExtraToolEquips.SetData(id, new List<string> { tool ? tool.name : "" });
            }

            pd.health = entryHealth < 0 ? pd.CurrentMaxHealth : Math.Max(1, Math.Min(entryHealth, pd.CurrentMaxHealth));
            pd.silk = entrySilk < 0 ? pd.CurrentSilkMax : Math.Max(0, Math.Min(entrySilk, pd.CurrentSilkMax));
        }

        private static ToolItem ToolOf(string name, ToolItemType type)
        {
            var tool = string.IsNullOrEmpty(name) ? null : ToolItemManager.GetToolByName(name);
            if (!tool || tool.Type != type) return null;
            tool.Unlock();
            return tool;
        }
    }
}
