/*
 * Connects the trade protocol to Valheim's routed RPC. A Harmony postfix on the ZRoutedRpc
 * constructor registers every trade method on each new instance: the server handlers in
 * TradeManager and the client handlers in TradeClient. Client-to-server calls go through ToServer,
 * which uses the InvokeRoutedRPC overload without a target and so reaches the server.
 * Server-to-client calls go through ToPeer with a peer id. Each client handler first checks that
 * the sender is the server peer. Localized messages travel as a key plus one argument string,
 * which is split again on arrival and rendered through TradeText.Get.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GalviVik.Localization;

namespace GalviVik.Network
{
    /// <summary>Garante que todas as RPCs de troca estão registradas em cada peer (instalado no ZRoutedRpc, não no ZNet).</summary>
    [HarmonyPatch(typeof(ZRoutedRpc))]
    internal static class TradeRpc
    {
        /// <summary>
        /// Patches the constructor that takes a bool, so every ZRoutedRpc that is built gets all
        /// names registered, on the server and on clients alike.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(MethodType.Constructor, new Type[] { typeof(bool) })]
        private static void OnConstructed(ZRoutedRpc __instance)
        {
            // Each name and its type parameters must match the Send method that invokes it in
            // name, count, order and type of arguments.
            __instance.Register<string>("MT_RequestTrade", TradeManager.HandleRequestTrade);
            __instance.Register<bool>("MT_InviteResponse", TradeManager.HandleInviteResponse);
            __instance.Register<string, ZPackage>("MT_OfferUpdate", TradeManager.HandleOfferUpdate);
            __instance.Register<string, bool, int>("MT_Confirm", TradeManager.HandleConfirm);
            __instance.Register<string>("MT_Cancel", TradeManager.HandleCancel);
            __instance.Register<string, ZPackage>("MT_Deposit", TradeManager.HandleDeposit);
            __instance.Register<string>("MT_QueryDeposit", TradeManager.HandleQueryDeposit);
            // Registered without type parameters, so the handler receives only the sender's peer
            // id.
            __instance.Register("MT_ClaimPending", TradeManager.HandleClaimPending);
            __instance.Register<ZPackage>("MT_DeliverAck", TradeManager.HandleDeliverAck);

            // Lado do cliente da troca
            __instance.Register<string>("MT_Invite", (peer, requesterName) => { if (FromServer(peer)) TradeClient.OnInvite(requesterName); });
            // Wrapping each call in FromServer means that a routed call with the same name coming
            // from another client is ignored.
            __instance.Register("MT_InviteClosed", (peer) => { if (FromServer(peer)) TradeClient.OnInviteClosed(); });
            __instance.Register<string, string>("MT_TradeStarted", (peer, sessionId, otherName) => { if (FromServer(peer)) TradeClient.OnTradeStarted(sessionId, otherName); });
            __instance.Register<string, int, ZPackage>("MT_OfferMirror", (peer, sessionId, version, offer) => { if (FromServer(peer)) TradeClient.OnOfferMirror(sessionId, version, offer); });
            __instance.Register<string, bool, bool>("MT_ConfirmState", (peer, sessionId, mine, theirs) => { if (FromServer(peer)) TradeClient.OnConfirmState(sessionId, mine, theirs); });
            __instance.Register<string>("MT_RequestDeposit", (peer, sessionId) => { if (FromServer(peer)) TradeClient.OnRequestDeposit(sessionId); });
            __instance.Register<string>("MT_DepositAck", (peer, sessionId) => { if (FromServer(peer)) TradeClient.OnDepositAck(sessionId); });
            __instance.Register<string, bool>("MT_DepositStatus", (peer, sessionId, received) => { if (FromServer(peer)) TradeClient.OnDepositStatus(sessionId, received); });
            __instance.Register<string, string>("MT_TradeCompleted", (peer, sessionId, otherName) => { if (FromServer(peer)) TradeClient.OnTradeCompleted(sessionId, otherName); });
            // SplitArgs restores the argument list, and the key is localized on this client, so
            // the text shows in the receiver's language rather than the server's.
            __instance.Register<string, string, string>("MT_TradeCancelled", (peer, sessionId, key, args) => { if (FromServer(peer)) TradeClient.OnTradeCancelled(sessionId, TradeText.Get(key, SplitArgs(args))); });
            __instance.Register<ZPackage>("MT_Deliver", (peer, pkg) => { if (FromServer(peer)) TradeClient.OnDeliver(pkg); });
            __instance.Register<string, string>("MT_SystemMessage", (peer, key, args) => { if (FromServer(peer)) TradeClient.ShowMessage(TradeText.Get(key, SplitArgs(args))); });
        }

        /// <summary>As RPCs do lado do cliente só valem quando vêm do servidor.</summary>
        private static bool FromServer(long sender) =>
            ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();

        /// <summary>Separador usado nos argumentos das mensagens localizadas, viaja como texto cru no RPC.</summary>
        private const char ArgSeparator = '\u001F';

        // Cliente -> servidor
        internal static void SendRequestTrade(string nameQuery) => ToServer("MT_RequestTrade", nameQuery);
        internal static void SendInviteResponse(bool accepted) => ToServer("MT_InviteResponse", accepted);
        internal static void SendOfferUpdate(string sessionId, ZPackage offer) => ToServer("MT_OfferUpdate", sessionId, offer);
        internal static void SendConfirm(string sessionId, bool confirm, int seenOtherVersion) => ToServer("MT_Confirm", sessionId, confirm, seenOtherVersion);
        internal static void SendCancel(string sessionId) => ToServer("MT_Cancel", sessionId);
        internal static void SendDeposit(string sessionId, ZPackage items) => ToServer("MT_Deposit", sessionId, items);
        internal static void SendQueryDeposit(string sessionId) => ToServer("MT_QueryDeposit", sessionId);
        internal static void SendClaimPending() => ToServer("MT_ClaimPending");
        internal static void SendDeliverAck(ZPackage ack) => ToServer("MT_DeliverAck", ack);

        /// <summary>
        /// Returns without sending when no ZRoutedRpc exists, for example before connecting; the
        /// call is dropped, not queued.
        /// </summary>
        private static void ToServer(string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null) return;
            // Without a target peer this overload routes the call to the server peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(method, args);
        }

        // Servidor -> cliente
        internal static void SendInvite(long peer, string requesterName) => ToPeer(peer, "MT_Invite", requesterName);
        internal static void SendInviteClosed(long peer) => ToPeer(peer, "MT_InviteClosed");
        internal static void SendTradeStarted(long peer, string sessionId, string otherName) => ToPeer(peer, "MT_TradeStarted", sessionId, otherName);
        internal static void SendOfferMirror(long peer, string sessionId, int version, ZPackage offer) => ToPeer(peer, "MT_OfferMirror", sessionId, version, offer);
        internal static void SendConfirmState(long peer, string sessionId, bool mine, bool theirs) => ToPeer(peer, "MT_ConfirmState", sessionId, mine, theirs);
        internal static void SendRequestDeposit(long peer, string sessionId) => ToPeer(peer, "MT_RequestDeposit", sessionId);
        internal static void SendDepositAck(long peer, string sessionId) => ToPeer(peer, "MT_DepositAck", sessionId);
        internal static void SendDepositStatus(long peer, string sessionId, bool received) => ToPeer(peer, "MT_DepositStatus", sessionId, received);
        internal static void SendTradeCompleted(long peer, string sessionId, string otherName) => ToPeer(peer, "MT_TradeCompleted", sessionId, otherName);
        internal static void SendDeliver(long peer, ZPackage pkg) => ToPeer(peer, "MT_Deliver", pkg);
        /// <summary>
        /// JoinArgs packs any number of arguments into one string so that the fixed (string,
        /// string) registration can carry them.
        /// </summary>
        internal static void SendSystemMessage(long peer, string key, params string[] args) => ToPeer(peer, "MT_SystemMessage", key, JoinArgs(args));
        internal static void SendTradeCancelled(long peer, string sessionId, string key, params string[] args) => ToPeer(peer, "MT_TradeCancelled", sessionId, key, JoinArgs(args));

        /// <summary>
        /// For example, ("Ana", "12") becomes "Ana", the separator character, then "12"; an empty
        /// array gives an empty string.
        /// </summary>
        private static string JoinArgs(string[] args) => string.Join(ArgSeparator.ToString(), args);
        /// <summary>
        /// A null or empty input gives no arguments, which matches JoinArgs of an empty array;
        /// Split on an empty string would otherwise give one empty argument.
        /// </summary>
        private static string[] SplitArgs(string joined) =>
            string.IsNullOrEmpty(joined) ? new string[0] : joined.Split(ArgSeparator);

        private static void ToPeer(long peer, string method, params object[] args)
        {
            // Uses the same guard as ToServer, but sends to the given peer id.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
        }
    }
}
