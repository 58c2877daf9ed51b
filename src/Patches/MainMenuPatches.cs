/*
 * After every UIManager.Start, logs the hooked instance's name and hands that instance to
 * BossRushMenu.Inject.
 */
using BossRush.Menu;
using HarmonyLib;

namespace BossRush.Patches;

// Adds 'Boss Rush' to the main menu once the UI manager starts
[HarmonyPatch(typeof(UIManager), nameof(UIManager.Start))]
internal static class MainMenuPatches
{
  [HarmonyPostfix]
  static void StartPostfix(UIManager __instance)
  {
    Plugin.Log.LogInfo($"UIManager.Start hooked on '{__instance.name}'");
    BossRushMenu.Inject(__instance);
  }
}
