using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalviVik.Network
{
    /// <summary>
    /// Impede que um cliente sem GalviVik (ou com outra versão) entre num servidor moddado e,
    /// no caminho inverso, que um cliente moddado fique num servidor sem o mod.
    /// </summary>
    [HarmonyPatch(typeof(ZNet))]
    internal static class VersionCheckPatch
    {
        /// <summary>
        /// Sent on the raw ZRpc of the connection, before PeerInfo, so the check finishes ahead of
        /// the vanilla handshake.
        /// </summary>
        private const string RpcName = "GalviVik_Version";
        /// <summary>
        /// Numeric value of ZNet.ConnectionStatus.ErrorVersion, sent through the "Error" RPC so the
        /// client shows the vanilla wrong-version message.
        /// </summary>
        private const int ErrorVersion = (int)ZNet.ConnectionStatus.ErrorVersion;

        private static readonly FieldInfo ConnectionStatusField =
            AccessTools.Field(typeof(ZNet), "m_connectionStatus");

        // Só conexões que de fato passaram pela checagem de versão; as demais são recusadas em PeerInfoPrefix.
        private static readonly HashSet<ZRpc> VerifiedPeers = new HashSet<ZRpc>();

        [HarmonyPostfix]
        [HarmonyPatch("OnNewConnection")]
        private static void OnNewConnectionPostfix(ZNet __instance, ZNetPeer peer)
        {
            // Drops closed connections so the set does not keep dead ZRpc references between
            // sessions.
            VerifiedPeers.RemoveWhere(rpc => rpc == null || !rpc.IsConnected());

            peer.m_rpc.Register<string>(RpcName, OnVersionRpc);
            if (!__instance.IsServer())
            {
                // Lado cliente: manda já, direto do OnNewConnection, mesma ideia do PeerInfo vanilla.
                _serverVerified = false; 
                peer.m_rpc.Invoke(RpcName, GalviVikPlugin.PluginVersion);
            }
        }

        private static bool _serverVerified;

        /// <summary>
        /// The server only replies on a match, so a client's _serverVerified becomes true only
        /// after the server has accepted it.
        /// </summary>
        private static void OnVersionRpc(ZRpc rpc, string remoteVersion)
        {
            string localVersion = GalviVikPlugin.PluginVersion;
            bool match = remoteVersion == localVersion;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (match)
                {
                    VerifiedPeers.Add(rpc);
                    rpc.Invoke(RpcName, localVersion);
                }
                else
                {
                    GalviVikPlugin.Log.LogWarning("Cliente recusado: GalviVik " + remoteVersion + " (servidor: " + localVersion + ").");
                    // The peer is not added to VerifiedPeers, so its later PeerInfo is refused as
                    // well.
                    rpc.Invoke("Error", ErrorVersion);
                }
            }
            else
            {
                if (match)
                {
                    _serverVerified = true;
                }
                else
                {
                    GalviVikPlugin.Log.LogWarning("Servidor com GalviVik " + remoteVersion + ", este cliente tem " + localVersion + ". Desconectando.");
                    // Força ErrorVersion (popup de versão errada pro jogador).
                    SetClientError();
                }
            }
        }

        /// <summary>
        /// Handshake gate: returning false skips vanilla RPC_PeerInfo, so the connection never
        /// finishes joining.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("RPC_PeerInfo")]
        private static bool PeerInfoPrefix(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer())
            {
                if (VerifiedPeers.Contains(rpc)) return true;
                GalviVikPlugin.Log.LogWarning("Cliente sem GalviVik tentou conectar; recusado.");
                rpc.Invoke("Error", ErrorVersion);
                return false;
            }

            // A server without the mod never answers the version RPC, leaving _serverVerified
            // false when its PeerInfo arrives.
            if (_serverVerified) return true;

            GalviVikPlugin.Log.LogWarning("Servidor sem GalviVik (não respondeu à checagem de versão). Desconectando.");
            SetClientError(); 
            return false;
        }

        /// <summary>
        /// Static field, so the target is null; setting it makes the client show the version error
        /// and leave.
        /// </summary>
        private static void SetClientError() => ConnectionStatusField.SetValue(null, ZNet.ConnectionStatus.ErrorVersion);
    }
}
