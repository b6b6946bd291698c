/*
 * Sets up the trade plugin. Awake stores the logger in a static field for the other classes,
 * applies every Harmony patch in this assembly, registers the trade command and starts a repeating
 * tick for the trade manager and client. Update runs the trade window's held-item icon every
 * frame. OnDestroy stops the tick and removes only the patches made under this plugin's id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GalviVik.Commands;
using GalviVik.Network;
using GalviVik.UI;
using UnityEngine;

namespace GalviVik
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    internal class GalviVikPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.mayhem.galvivik";
        public const string PluginName = "GalviVik";
        public const string PluginVersion = "0.1.0";

        private const float TradeManagerTickInterval = 1f;

        internal static ManualLogSource Log;

        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Log = Logger;

            _harmony.PatchAll();

            TradeCommand.Register();

            // The first tick comes after one second, and then one comes every second.
            InvokeRepeating(nameof(TradeManagerTick), TradeManagerTickInterval, TradeManagerTickInterval);

            Log.LogInfo($"{PluginName} {PluginVersion} carregado.");
        }

        private void Update()
        {
            TradeWindow.FrameUpdate();
        }

        private void TradeManagerTick()
        {
            TradeManager.Tick();
            TradeClient.Tick();
        }

        private void OnDestroy()
        {
            CancelInvoke(nameof(TradeManagerTick));
            _harmony.UnpatchAll(PluginGUID);
        }
    }
}
