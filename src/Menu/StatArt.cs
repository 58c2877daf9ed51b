/*
 * Supplies sprites, colours and labels for the stats menu by reusing the game's own assets. Fixed
 * sprite names go through UiArt.Find. Needle tier icons come from the inventory nail item's
 * display states, read by reflection. Ability icons try a list of candidate names in order. Needle
 * icons are gathered once and cached for the rest of the session. DrawHealth and DrawSilk clone
 * the first save slot's bars under a caller's strip, set what they show and fit them with
 * UiArt.FitInto; when no first slot exists they return false and add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ToolType = ToolItemType;

namespace BossRush.Menu
{
    /// Icons and boxes copied from the game's own UI: tool slots, needle levels,
    /// and the save profile's health/silk bars.
    internal static class StatArt
    {
        /// <summary>
        /// Private field read by reflection on a cloned bar in DrawHealth; the lookup runs once,
        /// when the class is first used.
        /// </summary>
        private static readonly FieldInfo HealthTemplateField = AccessTools.Field(typeof(SaveProfileHealthBar), "healthTemplate");
        /// <summary>
        /// Private array of per-tier display states on the inventory nail item, read once by
        /// NeedleLevel.
        /// </summary>
        private static readonly FieldInfo NailStates = AccessTools.Field(typeof(InventoryItemNail),  "displayStates");

        /// Ability icons for the snapshot checks; the first sprite found wins.
        private static readonly Dictionary<string, string[]> AbilitySprites = new Dictionary<string, string[]>
        {
            { "hasDash", new[] { "Inv_0029_spell_core_outer_icons_0000_1_sprint", "Inv_0015_dash-cloak" } },
            { "hasWalljump", new[] { "Inv_0029_spell_core_outer_icons_0000_1_wall_jump" } },
            { "hasNeedolin", new[] { "Needolin_Prompt" } },
            { "hasHarpoonDash", new[] { "Inv_0029_spell_core_outer_icons_0000_1_harpoon_dash" } },
            { "hasDoubleJump", new[] { "Hornet_Double_Jump_Prompt" } },
            { "hasSuperJump", new[] { "Inv_0029_spell_core_outer_icons_0000_1_super_jump" } },
            { "hasBrolly", new[] { "prompt_hornet_umbrella" } },
            { "hasChargeSlash", new[] { "_0002_charge_slash", "prompt_nail_art" } },
        };

        /// <summary>
        /// Each of these properties calls UiArt.Find on every read; none of them keeps the result.
        /// </summary>
        public static Sprite SilkHeart
        {
            get { return UiArt.Find("Hornet_Spool_Upgrade_Shop_Icon_Heart"); }
        }

        public static Sprite Needle
        {
            get { return UiArt.Find("Hornet_Inv_pane_icons_0003_needle_sharpened"); }
        }

        public static Sprite Pouch
        {
            get { return UiArt.Find("Inv_0015_tool_pouch_original"); }
        }

        public static Sprite Kit
        {
            get { return UiArt.Find("icon_tool_kit_upgrade"); }
        }

        public static Sprite Pip
        {
            get { return UiArt.Find("Inv_0029_spell_core_slim_silk_heart_node"); }
        }

        /// <summary>
        /// Red, Blue and Yellow get their own frames; every other type, Skill included, falls
        /// through to the weave frame.
        /// </summary>
        public static Sprite SlotFrame(ToolType type)
        {
            switch (type)
            {
                case ToolType.Red: return UiArt.Find("UI_tool_slot_attack0000");
                case ToolType.Blue: return UiArt.Find("UI_tool_slot_defend0000");
                case ToolType.Yellow: return UiArt.Find("UI_tool_slot_explore0000");
                default: return UiArt.Find("UI_tool_slot_weave0000");
            }
        }

        /// The same slot tints the tool menu uses for each type.
        public static Color SlotColor(ToolType type)
        {
            // Any exception from the game's settings lookup yields white, so callers always get a
            // colour back.
            try
            {
                return GlobalSettings.UI.GetToolTypeColor(type);
            }
            catch
            {
                return Color.white;
            }
        }

        /// <summary>
        /// Built on the first NeedleLevel call and never rebuilt. An empty array is kept too, so a
        /// miss at that point lasts for the session.
        /// </summary>
        private static Sprite[] _needles;

        /// Needle icons for each tier, pulled live from the inventory item's own
        /// display states. Falls back to the sharpened needle icon.
        public static Sprite NeedleLevel(int level)
        {
            if (_needles == null)
            {
                // Only the first nail item found is used, whether or not it is active.
                InventoryItemNail nails =
                    Resources.FindObjectsOfTypeAll<InventoryItemNail>().FirstOrDefault();
                // With no nail item or an unreadable field, states stays null and the cache ends
                // up empty, so every level falls back to Needle.
                Array states = nails ? NailStates?.GetValue(nails) as Array : null;
                List<Sprite> found = new List<Sprite>();
                if (states != null)
                    foreach (object state in states)
                    {
                        // DisplayObject is read by reflection from each state. A state without one
                        // still adds a null entry, which keeps each entry at its state's index.
                        GameObject display = state?.GetType().GetField("DisplayObject")?.GetValue(state) as GameObject;
                        // The biggest sprite is the needle art; the rest are its
                        // outline and similar parts.
                        SpriteRenderer main = display
                            ? display.GetComponentsInChildren<SpriteRenderer>(true)
                                .Where(r => r.sprite)
                                .OrderByDescending(r => r.sprite.rect.width * r.sprite.rect.height)
                                .FirstOrDefault()
                            : null;
                        found.Add(main ? main.sprite : null);
                    }
                _needles = found.ToArray();
            }
            // Out-of-range or missing entries give the sharpened needle. With four states cached,
            // level 4 or -1 returns Needle, while level 2 returns the third state's sprite if it
            // had one.
            return level >= 0 && level < _needles.Length && _needles[level] ? _needles[level] : Needle;
        }

        /// Icon for an ability field, or null when it has no usable sprite.
        public static Sprite Ability(string field)
        {
            string[] candidates;
            // Fields not in the table return null without any sprite lookup.
            if (!AbilitySprites.TryGetValue(field, out candidates)) return null;
            return candidates.Select(UiArt.Find).FirstOrDefault(s => s);
        }

        /// <summary>
        /// Types without a localisation key show their enum name as is.
        /// </summary>
        public static string TypeLabel(ToolType type)
        {
            switch (type)
            {
                case ToolType.Red: return Loc.T("tool_type.red");
                case ToolType.Blue: return Loc.T("tool_type.blue");
                case ToolType.Yellow: return Loc.T("tool_type.yellow");
                case ToolType.Skill: return Loc.T("tool_type.skill");
                default: return type.ToString();
            }
        }

        /// The game's real health bar, cloned from the first save slot and
        /// showing the given number of masks, fitted into the strip.
        public static bool DrawHealth(RectTransform strip, int masks, string crestId)
        {
            // Both the UI manager and its first save slot must exist; otherwise nothing is cloned
            // and false is returned.
            SaveProfileHealthBar source = UIManager.instance && UIManager.instance.slotOne ? UIManager.instance.slotOne.healthSlots : null;
            if (!source) return false;

            // The clone keeps local layout under the strip and is switched on whatever the source
            // slot's state.
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, strip, false);
            clone.name = "HealthBar";
            clone.SetActive(true);

            SaveProfileHealthBar bar = clone.GetComponent<SaveProfileHealthBar>();
            // The template image is left as the only child of its parent. It is hidden, and every
            // sibling copied along from the slot is destroyed at once rather than at frame end, so
            // none is left when ShowHealth runs.
            Image template = HealthTemplateField.GetValue(bar) as Image;
            if (template)
            {
                template.gameObject.SetActive(false);
                foreach (var child in template.transform.parent.Children())
                    if (child != template.transform) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            bar.ShowHealth(masks, false, crestId);
            // Fitting happens after ShowHealth, so it works on the bar with its masks set.
            UiArt.FitInto(strip, (RectTransform)clone.transform);

            return true;
        }

        /// The game's silk bar, cloned from the first save slot and fitted
        /// into the strip.
        public static bool DrawSilk(RectTransform strip, int maxSilk)
        {
            SaveProfileSilkBar source = UIManager.instance && UIManager.instance.slotOne ? UIManager.instance.slotOne.silkBar : null;
            if (!source) return false;

            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, strip, false);
            clone.name = "SilkBar";
            clone.SetActive(true);
            // Unlike the health bar, the silk clone is shown as copied, with no children removed
            // first.
            clone.GetComponent<SaveProfileSilkBar>().ShowSilk(false, maxSilk, false);
            UiArt.FitInto(strip, (RectTransform)clone.transform);
            return true;
        }
    }

}
