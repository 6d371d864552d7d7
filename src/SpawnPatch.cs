/*
 * Harmony postfix on Player.OnSpawned that tells the class selection GUI the local player has
 * spawned, and ignores other players' spawns.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Norns
{
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class SpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            ClassSelectionGui.NotifySpawned();
        }
    }
}
