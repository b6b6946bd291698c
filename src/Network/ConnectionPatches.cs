/*
 * Passes two game events to the trade code. After a spawn, the trade client is told, but only for
 * the local player. On the server, before a peer is disconnected, the trade manager gets that
 * peer's id and host name.
 */
using HarmonyLib;
using GalviVik.UI;

namespace GalviVik.Network
{
    [HarmonyPatch]
    internal static class ConnectionPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void OnSpawnedPostfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            TradeClient.OnLocalPlayerSpawned();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static void DisconnectPrefix(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer() || peer == null)
                return;

            TradeManager.OnPeerDisconnected(peer.m_uid, peer.m_socket.GetHostName());
        }
    }
}
