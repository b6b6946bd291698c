using System;
using System.Collections.Generic;
using System.Linq;
using GalviVik.Localization;
using GalviVik.UI;
using UnityEngine;

namespace GalviVik.Network
{
    /// <summary>
    /// Estado de negociação do personagem local. Guarda a sessão ativa, controla
    /// o escrow por personagem e traduz os eventos de rede em atualizações de UI.
    ///
    /// Enquanto uma troca está andando, os itens ficam guardados dentro do
    /// Player.m_customData do próprio cliente. Sair do jogo no meio, travar,
    /// crashar: ao logar de novo, o RecoverEscrow devolve o que estava preso.
    ///
    /// O idempotency guard compara contra ids já aplicados antes de mexer
    /// no inventário.
    /// </summary>
    internal static class TradeClient
    {
        /// <summary>
        /// Stored as an int in the escrow record, so these members must keep their order and values
        /// or saved escrows will be read back with the wrong state.
        /// </summary>
        private enum EscrowState { Offering, Deposited }

        private const string EscrowKey = "galvivik_escrow";
        private const string AppliedKey = "galvivik_applied";
        /// <summary>
        /// Only the newest 200 applied transfer ids are kept. For example, 205 ids are saved as the
        /// last 200 and the oldest 5 are dropped.
        /// </summary>
        private const int MaxAppliedIds = 200;

        internal static string ActiveSessionId { get; private set; }
        internal static bool InSession => ActiveSessionId != null;

        private static string _otherName;
        private static int _otherVersionSeen;
        private static bool _myConfirmed;
        private static bool _depositing;
        private static bool _cancelRequested;
        private static bool _invitePopupOpen;
        // Liga quando a troca termina, pra não repetir o aviso de itens
        // recebidos na entrega que vem logo em seguida.
        private static bool _suppressNextDeliveryMessage;

        internal static void OnInvite(string requesterName)
        {
            if (!UnifiedPopup.IsAvailable())
            {
                ShowMessage(TradeText.Get("mt_invite_no_popup", requesterName));
                return;
            }

            // Only one invite popup is kept open. An older one is popped before the new one is
            // pushed.
            if (_invitePopupOpen)
            {
                UnifiedPopup.Pop();
            }

            _invitePopupOpen = true;
            UnifiedPopup.Push(new YesNoPopup(
                TradeText.Get("mt_invite_header"),
                TradeText.Get("mt_invite_text", requesterName),
                () => AnswerInvite(true),
                () => AnswerInvite(false),
                false,
                false));
        }

        private static void AnswerInvite(bool accepted)
        {
            if (_invitePopupOpen)
            {
                _invitePopupOpen = false;
                UnifiedPopup.Pop();
            }

            TradeRpc.SendInviteResponse(accepted);
        }

        internal static void OnInviteClosed()
        {
            if (!_invitePopupOpen)
            {
                return;
            }

            _invitePopupOpen = false;
            if (UnifiedPopup.IsAvailable())
            {
                UnifiedPopup.Pop();
            }
        }

        internal static void OnTradeStarted(string sessionId, string otherName)
        {
            // With no local player there is nowhere to keep an escrow, so the session is not
            // started.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Items kept from an earlier trade go back first. While some are still kept, the new
            // offer's escrow would overwrite them, so this trade is cancelled.
            RecoverEscrow();
            if (ReadEscrow(out _, out _, out _))
            {
                TradeRpc.SendCancel(sessionId);
                return;
            }

            ActiveSessionId = sessionId;
            _otherName = otherName;
            _otherVersionSeen = 0;
            _myConfirmed = false;
            _depositing = false;
            _cancelRequested = false;
            TradeWindow.OpenSession(otherName);
            // Not when the window already cancelled the trade for debug items it could not return.
            if (InSession)
                ShowMessage(TradeText.Get("mt_trade_opened", otherName));
        }

        internal static void OnMyOfferChanged()
        {
            // Once depositing starts, the offer has already been emptied, so later edits must not
            // overwrite the Deposited escrow.
            if (!InSession || _depositing)
            {
                return;
            }

            // Escrow antes de qualquer coisa sair do inventário: se o cliente cair
            // entre os dois passos, o que sobrou lá vai estar presente no escrow.
            WriteEscrow(EscrowState.Offering, ActiveSessionId, TradeWindow.MyOffer);

            ZPackage pkg = new ZPackage();
            TradeWindow.MyOffer.Save(pkg);
            TradeRpc.SendOfferUpdate(ActiveSessionId, pkg);
        }

        internal static void OnOfferMirror(string sessionId, int version, ZPackage offer)
        {
            if (sessionId != ActiveSessionId)
            {
                return;
            }

            // This is the offer version the confirm will be sent against. A confirm is then tied
            // to the exact offer this client last saw.
            _otherVersionSeen = version;
            TradeWindow.SetMirror(offer);
        }

        internal static void OnConfirmState(string sessionId, bool mine, bool theirs)
        {
            if (sessionId != ActiveSessionId)
            {
                return;
            }

            // Mirrors the server's view. ToggleConfirm sends the inverse of this value, not a
            // local flip.
            _myConfirmed = mine;
            TradeWindow.SetConfirmState(mine, theirs, _otherName);
        }

        internal static void ToggleConfirm()
        {
            if (!InSession || _depositing)
            {
                return;
            }

            TradeRpc.SendConfirm(ActiveSessionId, !_myConfirmed, _otherVersionSeen);
        }

        internal static void RequestCancel()
        {
            // _cancelRequested lets only one cancel go out per session, even though Tick calls
            // this every frame.
            if (!InSession || _depositing || _cancelRequested)
            {
                return;
            }

            _cancelRequested = true;
            TradeRpc.SendCancel(ActiveSessionId);
        }

        internal static void OnRequestDeposit(string sessionId)
        {
            if (sessionId != ActiveSessionId || _depositing)
            {
                return;
            }

            // Set first so a repeated deposit request for the same session does nothing.
            _depositing = true;

            Inventory offer = TradeWindow.MyOffer;
            ZPackage depositPkg = new ZPackage();
            offer.Save(depositPkg);

            // Marcar como Deposited aqui, antes do RemoveAll e do envio, garante que
            // o escrow já reflete o depósito quando os itens saem da oferta.
            WriteEscrow(EscrowState.Deposited, sessionId, offer);
            offer.RemoveAll();
            TradeRpc.SendDeposit(sessionId, depositPkg);
            TradeWindow.SetDepositing();
        }

        internal static void OnDepositAck(string sessionId)
        {
            // The ack only clears the escrow if it still describes this session's deposit. A newer
            // Offering escrow or one from another session is left alone.
            if (ReadEscrow(out EscrowState state, out string escrowSession, out _)
                && state == EscrowState.Deposited
                && escrowSession == sessionId)
            {
                ClearEscrow();
            }
        }

        internal static void OnTradeCompleted(string sessionId, string otherName)
        {
            if (sessionId != ActiveSessionId)
            {
                return;
            }

            EndSession();
            // Set after EndSession so the delivery that follows the completion shows no second
            // message.
            _suppressNextDeliveryMessage = true;
            ShowMessage(TradeText.Get(TradeText.CompletedKeys[UnityEngine.Random.Range(0, TradeText.CompletedKeys.Length)], otherName));
        }

        internal static void OnTradeCancelled(string sessionId, string reason)
        {
            if (sessionId != ActiveSessionId)
            {
                return;
            }

            // During a deposit the items have already left the offer. The Deposited escrow is
            // settled by the ack or by the deposit status query instead.
            if (!_depositing)
            {
                ReturnOfferToInventory();
            }

            EndSession();
            ShowMessage(reason);
        }

        private static void EndSession()
        {
            ActiveSessionId = null;
            _depositing = false;
            _cancelRequested = false;
            TradeWindow.CloseSession();
        }

        private static void ReturnOfferToInventory()
        {
            Player player = Player.m_localPlayer;
            Inventory offer = TradeWindow.MyOffer;
            if (player == null || offer == null)
            {
                return;
            }

            // Qualquer item que a mochila recusar fica guardado no escrow em vez
            // de ser apagado.
            foreach (ItemDrop.ItemData item in offer.GetAllItems().ToList())
            {
                player.GetInventory().MoveItemToThis(offer, item);
            }

            if (offer.NrOfItems() > 0)
            {
                // An empty session id is used because this leftover belongs to no live session. On
                // the next recovery it is restored locally as Offering.
                WriteEscrow(EscrowState.Offering, "", offer);
                offer.RemoveAll();
                ShowMessage(TradeText.Get("mt_offer_kept"));
            }
            else
            {
                ClearEscrow();
            }
        }

        internal static void OnDeliver(ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            List<string> applied = ReadApplied();
            ZPackage ackPkg = new ZPackage();
            // The package count is echoed at the head of the ack so the reply has the same shape
            // as the delivery.
            int totalPackages = pkg.ReadInt();
            ackPkg.Write(totalPackages);

            int itemsGiven = 0;
            for (int p = 0; p < totalPackages; p++)
            {
                string xferId = pkg.ReadString();
                byte[] raw = pkg.ReadByteArray();
                // Each package gets its own leftovers inventory, so every ack entry reports only
                // what did not fit from that transfer.
                Inventory keep = new Inventory("leftovers", null, 16, 16);

                // An id that was already applied gives no items again. This keeps a resent
                // delivery from duplicating items.
                if (!applied.Contains(xferId))
                {
                    Inventory incoming = new Inventory("incoming", null, 16, 16);
                    incoming.Load(new ZPackage(raw));

                    foreach (ItemDrop.ItemData item in incoming.GetAllItems().ToList())
                    {
                        itemsGiven += AddOrKeep(player.GetInventory(), item, keep);
                    }

                    applied.Add(xferId);
                }

                // Confirmado mesmo quando o id já tinha sido aplicado antes,
                // só sem dar os itens uma segunda vez.
                ZPackage ackOne = new ZPackage();
                keep.Save(ackOne);
                ackPkg.Write(xferId);
                ackPkg.Write(keep.NrOfItems());
                ackPkg.Write(ackOne.GetArray());
            }

            // The applied ids and the new items are saved to the profile before the ack is sent.
            WriteApplied(applied);
            Game.instance?.SavePlayerProfile(false, false);
            TradeRpc.SendDeliverAck(ackPkg);

            if (_suppressNextDeliveryMessage)
            {
                _suppressNextDeliveryMessage = false;
                return;
            }

            if (itemsGiven > 0)
            {
                ShowMessage(TradeText.Get("mt_items_arrived"));
            }
        }

        internal static void OnLocalPlayerSpawned()
        {
            // A session that survived a respawn or relog cannot go on, so the server is told to
            // cancel it.
            if (InSession)
            {
                TradeRpc.SendCancel(ActiveSessionId);
                // The offer's items are also in the escrow that RecoverEscrow gives back below, so
                // the offer is emptied rather than kept for the next window to return a second time.
                TradeWindow.MyOffer?.RemoveAll();
            }

            ActiveSessionId = null;
            _depositing = false;
            _cancelRequested = false;
            _invitePopupOpen = false;
            TradeWindow.CloseSession();

            // The local escrow is recovered before pending deliveries are claimed.
            RecoverEscrow();
            TradeRpc.SendClaimPending();
        }

        internal static void Claim()
        {
            // Claiming during a trade could mix recovered items with the live offer, so it is
            // refused.
            if (InSession)
            {
                ShowMessage(TradeText.Get("mt_finish_current"));
                return;
            }

            RecoverEscrow();
            TradeRpc.SendClaimPending();
        }

        private static void RecoverEscrow()
        {
            if (!ReadEscrow(out EscrowState state, out string sessionId, out Inventory items))
            {
                return;
            }

            if (state == EscrowState.Offering)
            {
                RestoreEscrowToInventory();
            }
            else
            {
                // Deposited: confirma com o servidor antes de devolver qualquer coisa.
                TradeRpc.SendQueryDeposit(sessionId);
            }
        }

        internal static void OnDepositStatus(string sessionId, bool received)
        {
            if (!ReadEscrow(out EscrowState state, out string escrowSession, out _))
            {
                return;
            }

            // A status reply for another session, or an escrow that is no longer Deposited, is
            // ignored.
            if (state != EscrowState.Deposited || escrowSession != sessionId)
            {
                return;
            }

            if (received)
            {
                ClearEscrow();
            }
            else
            {
                RestoreEscrowToInventory();
            }
        }

        private static void RestoreEscrowToInventory()
        {
            Player player = Player.m_localPlayer;
            // The escrow is read again here instead of being passed in, so both callers act on the
            // latest stored record.
            if (player == null || !ReadEscrow(out EscrowState state, out _, out Inventory items))
            {
                return;
            }

            Inventory leftovers = new Inventory("leftovers", null, 16, 16);
            int recovered = 0;

            foreach (ItemDrop.ItemData item in items.GetAllItems().ToList())
            {
                recovered += AddOrKeep(player.GetInventory(), item, leftovers);
            }

            if (leftovers.NrOfItems() > 0)
            {
                // Mochila ainda cheia: o que cabe volta pro inventário e o resto
                // fica guardado no escrow em vez de simplesmente sumir dali.
                WriteEscrow(EscrowState.Offering, "", leftovers);
                ShowMessage(TradeText.Get("mt_restore_full"));
            }
            else
            {
                ClearEscrow();
                if (recovered > 0)
                {
                    ShowMessage(TradeText.Get("mt_restored", recovered.ToString()));
                }
            }
        }

        internal static void Tick()
        {
            // Closing the inventory screen during a trade, before any deposit, cancels the trade.
            if (InSession && !_depositing && !_cancelRequested && !InventoryGui.IsVisible())
            {
                RequestCancel();
            }
        }

        private static void WriteEscrow(EscrowState state, string sessionId, Inventory items)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write((int)state);
            // A null session id is saved as an empty string so the record always reads back with
            // the same layout.
            pkg.Write(sessionId ?? "");
            items.Save(pkg);
            player.m_customData[EscrowKey] = pkg.GetBase64();
        }

        private static bool ReadEscrow(out EscrowState state, out string sessionId, out Inventory items)
        {
            // Defaults are set first so the out values are defined on every path that returns
            // false.
            state = EscrowState.Offering;
            sessionId = null;
            items = null;

            Player player = Player.m_localPlayer;
            if (player == null || !player.m_customData.TryGetValue(EscrowKey, out string raw))
            {
                return false;
            }

            try
            {
                ZPackage pkg = new ZPackage(raw);
                state = (EscrowState)pkg.ReadInt();
                sessionId = pkg.ReadString();
                items = new Inventory("escrow", null, 16, 16);
                items.Load(pkg);
                return true;
            }
            catch (Exception error)
            {
                // Escrow ilegível não é prova de nada — remover silenciosamente destruiria
                // a única evidência que ainda resta de um item que talvez tenha saído.
                GalviVikPlugin.Log.LogError($"[GalviVik] Escrow ilegível, deixando intacto pra análise: {error}");
                return false;
            }
        }

        private static void ClearEscrow()
        {
            Player.m_localPlayer?.m_customData.Remove(EscrowKey);
        }

        // Adiciona um clone: o item do escrow/pacote nunca vira o próprio item do
        // inventário do jogador. Se a mochila recusar, o clone (com seu stack
        // restante) vai pro inventário keep.
        private static int AddOrKeep(Inventory target, ItemDrop.ItemData item, Inventory keep)
        {
            ItemDrop.ItemData cloned = item.Clone();
            int requested = cloned.m_stack;
            if (target.AddItem(cloned))
            {
                return requested;
            }

            // A failed AddItem can still have placed part of the stack. The clone's remaining
            // m_stack is what did not fit.
            int accepted = requested - cloned.m_stack;
            keep.AddItem(cloned);
            return accepted;
        }

        private static List<string> ReadApplied()
        {
            Player player = Player.m_localPlayer;
            if (player == null
                || !player.m_customData.TryGetValue(AppliedKey, out string raw)
                || string.IsNullOrEmpty(raw))
            {
                return new List<string>();
            }

            // Ids are kept as one comma-joined string, so an id containing a comma would not read
            // back as a single entry.
            return raw.Split(',').ToList();
        }

        private static void WriteApplied(List<string> applied)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Skip keeps the tail of the list, so the most recently applied ids are the ones that
            // survive trimming.
            List<string> trimmed = applied.Count > MaxAppliedIds
                ? applied.Skip(applied.Count - MaxAppliedIds).ToList()
                : applied;

            player.m_customData[AppliedKey] = string.Join(",", trimmed);
        }

        internal static void ShowMessage(string text)
        {
            GalviVikPlugin.Log.LogInfo($"[GalviVik] {text}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }
    }
}
