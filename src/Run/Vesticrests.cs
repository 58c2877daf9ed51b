/*
 * Reads the vestibulum tool-slot layout that currently applies. It finds an
 * InventoryFloatingToolSlots object, including inactive ones, and reads its private configs array.
 * It picks the last config whose Condition test passes and returns that config's slot ids and
 * types. A missing object, field, config or slot array gives an empty list.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BossRush.Run;

// Active vesticrests (vestibulum slot configs whose condition fulfilled) as (toolItem id, ToolItemType), read live via reflection
internal static class Vesticrests
{
  static readonly FieldInfo ConfigsField = AccessTools.Field(typeof(InventoryFloatingToolSlots), "configs");

  public static List<(string id, ToolItemType type)> ActiveSlots()
  {
    var list = new List<(string, ToolItemType)>();
    // The predicate uses Unity's bool conversion to skip destroyed instances.
    var floating = UnityEngine.Resources.FindObjectsOfTypeAll<InventoryFloatingToolSlots>().FirstOrDefault(c => c);
    if (!floating) return list;
    if (ConfigsField?.GetValue(floating) is not Array configs) return list;
    object active = null;
    // Later fulfilled configs overwrite earlier ones, so the last match wins.
    foreach (var config in configs)
      if (config != null && config.GetType().GetField("Condition")?.GetValue(config) is PlayerDataTest test && test.IsFulfilled)
        active = config;
    var slots = active?.GetType().GetField("Slots")?.GetValue(active) as Array;
    if (slots == null) return list;
    foreach (var slot in slots)
    {
      if (slot == null) continue;
      var id = slot.GetType().GetField("Id")?.GetValue(slot) as string;
      var type = slot.GetType().GetField("Type")?.GetValue(slot);
      // Slots with an empty id or a non-ToolItemType type are skipped.
      if (!string.IsNullOrEmpty(id) && type is ToolItemType slotType)
        list.Add((id, slotType));
    }
    return list;
  }
}
