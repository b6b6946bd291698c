/*
 * Runs the server's side of player-to-player trading: it finds a trade partner, pairs the two
 * players into a session, relays offers and confirmations, collects both players' deposits, and
 * delivers the items. Invites wait in InvitesByRequester until someone answers them, Tick expires
 * them, or a player disconnects. An accepted or crossed invite becomes one TradeSession stored
 * under both peers in SessionsByPeer. A session moves from Negotiating to Depositing to Closed.
 * DepositStore holds the deposited items and either swaps them when both match the confirmed
 * offers or releases them when the trade is cancelled. Pending items go to a player as one
 * package, and DeliveriesInFlight blocks further sends to that player until the client's ack
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalviVik.Persistence;
using UnityEngine;

namespace GalviVik.Network
{
    /// <summary>
    /// Host-side matchmaking + session lifecycle. All methods run on the server; calls on clients are ignored.
    /// </summary>
    internal static class TradeManager
    {
        /// <summary>
        /// Seconds on the ZNet clock, added to GetTimeSeconds to build each invite's ExpiresAt.
        /// </summary>
        internal const float InviteTimeoutSeconds = 30f;
        /// <summary>
        /// Compared with Vector3.Distance between the two character ZDO positions. The check uses
        /// &lt;=, so two players exactly 15 apart can still trade.
        /// </summary>
        internal const float MaxTradeDistance = 15f;
        /// <summary>
        /// Tick checks the deadline with a strict &gt;, so a stalled deposit is cancelled on the
        /// first tick after the full 30 seconds.
        /// </summary>
        internal const float DepositTimeoutSeconds = 30f;

        // Keyed by REQUESTER peer: one pending invite per requester, and a requester naming the player
        // who already invited them pairs up directly.
        private static readonly Dictionary<long, PendingInvite> InvitesByRequester = new Dictionary<long, PendingInvite>();
        /// <summary>
        /// Both participants map to the same TradeSession instance, so a lookup by either peer
        /// finds it, and closing a session must remove both keys.
        /// </summary>
        private static readonly Dictionary<long, TradeSession> SessionsByPeer = new Dictionary<long, TradeSession>();

        // Players whose pending deliveries were sent to their client and not yet acknowledged.
        // Further deliveries to them wait until the ack arrives.
        private static readonly HashSet<string> DeliveriesInFlight = new HashSet<string>();

        /// <summary>
        /// Every handler returns early unless this is true. TryDeliverPending does not check it and
        /// relies on its callers.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// One invite from RequesterPeer to TargetPeer. The names are captured at send time for
        /// later messages, and ExpiresAt is in ZNet time seconds.
        /// </summary>
        private sealed class PendingInvite
        {
            public long RequesterPeer;
            public string RequesterName;
            public long TargetPeer;
            public string TargetName;
            public double ExpiresAt;
        }

        // ---- matchmaking ----------------------------------------------------

        internal static void HandleRequestTrade(long requesterPeer, string nameQuery)
        {
            if (!IsServer) return;
            ZNet net = ZNet.instance;

            // A requester who is already trading cannot invite. The target's busy check comes
            // later, once the name has been resolved.
            if (SessionsByPeer.ContainsKey(requesterPeer))
            {
                TradeRpc.SendSystemMessage(requesterPeer, "mt_already_trading");
                return;
            }

            TradePlayer requester;
            // If the requester cannot be resolved as a ready peer or as the host, they get no
            // reply at all.
            if (!TryResolvePlayer(requesterPeer, out requester)) return;

            TradePlayer target;
            if (string.IsNullOrWhiteSpace(nameQuery))
            {
                // No name -> nearest eligible trader (any distance).
                if (!TryFindNearest(requester, out target))
                {
                    TradeRpc.SendSystemMessage(requesterPeer, "mt_no_players");
                    return;
                }
            }
            else
            {
                // Case-insensitive "contains" - more forgiving than exact equality, while the
                // ambiguity rule below still protects short/common prefixes from matching the wrong player.
                List<TradePlayer> matches = Candidates(requesterPeer)
                    .Where(c => c.Name.IndexOf(nameQuery, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                if (matches.Count == 0)
                {
                    TradeRpc.SendSystemMessage(requesterPeer, "mt_no_match", nameQuery);
                    return;
                }

                // A full name is never ambiguous, even when it is also part of a longer one.
                List<TradePlayer> exact = matches.Where(c => string.Equals(c.Name, nameQuery, StringComparison.OrdinalIgnoreCase)).ToList();
                // Example: the query "bo" with players "Bo" and "Bob" matches both by contains,
                // but only "Bo" is exact, so it wins. Two players both named "Bo" leave two exact
                // hits, so matches keeps both and the request is refused as ambiguous.
                if (exact.Count == 1) matches = exact;

                if (matches.Count > 1)
                {
                    // Refuse instead of guessing wrong — ambiguity here sends the invite/items to the wrong person.
                    string names = string.Join(", ", matches.Select(p => p.Name));
                    TradeRpc.SendSystemMessage(requesterPeer, "mt_multiple_matches", nameQuery, names);
                    return;
                }

                // Exactly one candidate is left at this point.
                target = matches[0];
            }

            // The target may already be in a session with a third player. The invite is refused
            // rather than queued.
            if (SessionsByPeer.ContainsKey(target.Uid))
            {
                TradeRpc.SendSystemMessage(requesterPeer, "mt_target_busy", target.Name);
                return;
            }

            float distance;
            // If either character ZDO is missing, this also fails, and distance is left at
            // float.MaxValue for the message.
            if (!IsWithinTradeDistance(requester.CharacterId, target.CharacterId, out distance))
            {
                TradeRpc.SendSystemMessage(requesterPeer, "mt_too_far",
                    target.Name, distance.ToString("0"), MaxTradeDistance.ToString("0"));
                return;
            }

            // Same-target shortcut: the target already holds a pending invite to the requester -> instant pair.
            PendingInvite crossed;
            // Example: A invited B, and now B requests A. InvitesByRequester[A].TargetPeer is B,
            // so A's invite is consumed and the session starts without a second prompt. Distance
            // and busy checks have already passed above.
            if (InvitesByRequester.TryGetValue(target.Uid, out crossed) && crossed.TargetPeer == requesterPeer)
            {
                InvitesByRequester.Remove(target.Uid);
                // The requester's own pending invite is resolved by this pairing - close it on their client.
                TradeRpc.SendInviteClosed(requesterPeer);
                // The original inviter becomes participant A.
                StartSession(target, requester);
                return;
            }

            // Supersede any older pending invite from this requester.
            PendingInvite previous;
            // Each requester keeps only one invite. The old target's prompt is closed, and the
            // assignment below overwrites the old entry.
            if (InvitesByRequester.TryGetValue(requesterPeer, out previous))
                TradeRpc.SendInviteClosed(previous.TargetPeer);

            InvitesByRequester[requesterPeer] = new PendingInvite
            {
                RequesterPeer = requesterPeer,
                RequesterName = requester.Name,
                TargetPeer = target.Uid,
                TargetName = target.Name,
                ExpiresAt = net.GetTimeSeconds() + InviteTimeoutSeconds
            };

            // Only the target is prompted. The requester just gets a confirmation that the invite
            // went out.
            TradeRpc.SendInvite(target.Uid, requester.Name);
            TradeRpc.SendSystemMessage(requesterPeer, "mt_invite_sent", target.Name);
        }

        internal static void HandleInviteResponse(long responderPeer, bool accepted)
        {
            if (!IsServer) return;

            // The responder's client shows only the newest invite, so that is the one answered.
            PendingInvite invite = null;
            foreach (KeyValuePair<long, PendingInvite> kv in InvitesByRequester)
            {
                // Several requesters can invite the same responder. Since ExpiresAt is creation
                // time plus a constant, the latest expiry is the newest invite. With >=, a tie
                // goes to the entry enumerated later. The other invites stay pending until they
                // expire.
                if (kv.Value.TargetPeer == responderPeer && (invite == null || kv.Value.ExpiresAt >= invite.ExpiresAt))
                    invite = kv.Value;
            }
            if (invite == null)
            {
                TradeRpc.SendSystemMessage(responderPeer, "mt_invite_gone");
                return;
            }
            // The invite is consumed before any outcome check, so a busy, unresolved or too-far
            // result needs a fresh request.
            InvitesByRequester.Remove(invite.RequesterPeer);

            if (!accepted)
            {
                TradeRpc.SendSystemMessage(invite.RequesterPeer, "mt_invite_declined", invite.TargetName);
                return;
            }

            // Either player may have started a session with someone else while this invite was
            // waiting.
            if (SessionsByPeer.ContainsKey(invite.RequesterPeer) || SessionsByPeer.ContainsKey(responderPeer))
            {
                TradeRpc.SendSystemMessage(responderPeer, "mt_invite_busy");
                TradeRpc.SendSystemMessage(invite.RequesterPeer, "mt_invite_busy");
                return;
            }

            TradePlayer requester;
            TradePlayer target;
            // Both players are resolved again, because either may have disconnected or stopped
            // being ready since the invite was sent.
            if (!TryResolvePlayer(invite.RequesterPeer, out requester) || !TryResolvePlayer(responderPeer, out target))
            {
                TradeRpc.SendSystemMessage(responderPeer, "mt_other_unavailable");
                return;
            }

            // Re-check at the moment of acceptance: the invite may have sat unanswered for up to
            // InviteTimeoutSeconds while one (or both) of them moved out of range.
            float distance;
            if (!IsWithinTradeDistance(requester.CharacterId, target.CharacterId, out distance))
            {
                string d = distance.ToString("0");
                TradeRpc.SendSystemMessage(responderPeer, "mt_both_too_far", requester.Name, target.Name, d);
                TradeRpc.SendSystemMessage(invite.RequesterPeer, "mt_both_too_far", requester.Name, target.Name, d);
                return;
            }

            // The requester becomes participant A and the responder becomes participant B.
            StartSession(requester, target);
        }

        // ---- session relay --------------------------------------------------

        internal static void HandleOfferUpdate(long sender, string sessionId, ZPackage offer)
        {
            if (!IsServer) return;
            TradeSession s;
            // Offers are accepted only while negotiating, and only for the sender's current
            // session id. Anything else is dropped silently.
            if (!TryGetSession(sender, sessionId, out s) || s.State != TradeState.Negotiating) return;

            // The version is bumped before mirroring, so the other client receives the number it
            // must echo back in HandleConfirm. Clearing confirmations forces both players to
            // confirm again after any change.
            s.BumpVersion(sender);
            // The raw bytes are kept so HandleDeposit can compare the actual deposit byte for
            // byte.
            s.SetOffer(sender, offer.GetArray());
            s.ResetConfirmations();
            TradeRpc.SendOfferMirror(s.OtherPeer(sender), sessionId, s.VersionOf(sender), offer);
            BroadcastConfirmState(s);
        }

        internal static void HandleConfirm(long sender, string sessionId, bool confirm, int seenOtherVersion)
        {
            if (!IsServer) return;
            TradeSession s;
            if (!TryGetSession(sender, sessionId, out s) || s.State != TradeState.Negotiating) return;

            long other = s.OtherPeer(sender);
            // Example: A's offer is at version 3, but B last saw version 2 and confirms with
            // seenOtherVersion 2, so the confirm is refused. Withdrawing a confirmation (confirm
            // false) skips this check.
            if (confirm && seenOtherVersion != s.VersionOf(other))
            {
                // The other side changed their offer after this one was seen - refuse to
                // confirm a snapshot that is out of date instead of executing the wrong trade.
                TradeRpc.SendSystemMessage(sender, "mt_offer_changed", s.NameOf(other));
                // Re-broadcasting lets the refused client resync its confirmation display.
                BroadcastConfirmState(s);
                return;
            }

            s.SetConfirmed(sender, confirm);
            BroadcastConfirmState(s);

            if (s.BothConfirmed)
            {
                // Both sides confirmed: ask each client to deposit its offer, within DepositTimeoutSeconds.
                s.State = TradeState.Depositing;
                // RecheckActiveSessionDistances compares this deadline on each Tick.
                s.DepositDeadline = ZNet.instance.GetTimeSeconds() + DepositTimeoutSeconds;
                TradeRpc.SendRequestDeposit(s.PeerA, sessionId);
                TradeRpc.SendRequestDeposit(s.PeerB, sessionId);
            }
        }

        internal static void HandleCancel(long sender, string sessionId)
        {
            if (!IsServer) return;
            TradeSession s;
            if (!TryGetSession(sender, sessionId, out s)) return;
            // Once depositing has started, only the watchdog can cancel.
            if (s.State != TradeState.Negotiating) { TradeRpc.SendSystemMessage(sender, "mt_cannot_cancel"); return; }
            CancelSession(s, "mt_cancelled_by", s.NameOf(sender));
        }

        // Unique per (session, player), not just per session.
        internal static string DepositId(string sessionId, string ownerKey)
        {
            // Example: session "abc" and owner key "host:7" give "abc|host:7". This id lets
            // DepositStore recognise a retried deposit and answer HandleQueryDeposit.
            return sessionId + "|" + ownerKey;
        }

        internal static void HandleDeposit(long sender, string sessionId, ZPackage items)
        {
            if (!IsServer) return;

            TradePlayer owner;
            // The owner is taken from the sending peer, never from the payload, so a deposit is
            // always recorded under the sender's own key.
            if (!TryResolvePlayer(sender, out owner)) return;

            string depositId = DepositId(sessionId, owner.Key);

            // Duplicate delivery (client retry) - the items are already held.
            if (DepositStore.WasDepositReceived(depositId))
            {
                TradeRpc.SendDepositAck(sender, sessionId);
                return;
            }

            // Hold returns the new entry id, or null if storing failed.
            string entryId = DepositStore.Hold(depositId, owner.Key, items.GetArray());
            if (entryId == null)
            {
                // Not stored - not safe. No ack: the client keeps its copy.
                GalviVikPlugin.Log.LogError($"[GalviVik] Não consegui gravar o depósito de {owner.Name} - NÃO confirmado, o item continua com o cliente.");
                return;
            }

            // The ack goes out as soon as the items are stored. From here on the store owns them,
            // and any later failure returns them through Release and delivery rather than through
            // the client's copy.
            TradeRpc.SendDepositAck(sender, sessionId);

            TradeSession s;
            // The session may have been cancelled or timed out between the deposit request and
            // this deposit arriving.
            if (!TryGetSession(sender, sessionId, out s) || s.State != TradeState.Depositing)
            {
                DepositStore.Release(entryId, owner.Key);   // session vanished in between - bounce the deposit back
                // Sends the just-released items straight back to the sender.
                TryDeliverPending(sender);
                return;
            }

            // Recorded before the offer comparison, so that a mismatch cancel releases this
            // deposit too.
            s.SetDepositEntry(sender, entryId);

            // Only the offer the other side saw and confirmed is exchanged; anything else cancels
            // the trade and both deposits go back.
            byte[] offered = s.OfferOf(sender);
            // The deposit must equal, byte for byte, the offer stored at the last
            // HandleOfferUpdate. A sender who never sent an offer has null here, and their deposit
            // must then describe as an empty inventory.
            if (offered == null ? Describe(items.GetArray()) != "" : !offered.SequenceEqual(items.GetArray()))
            {
                CancelSession(s, "mt_deposit_mismatch", s.NameOf(sender));
                return;
            }

            // The first deposit of a pair just waits. The second one to arrive performs the swap.
            if (!s.BothDeposited) return;                   // other side still depositing

            // Afterwards LogCompletedTrade expects entry A among B's deliverables and entry B
            // among A's.
            DepositStore.Swap(s.DepositEntryA, s.KeyA, s.DepositEntryB, s.KeyB);
            // Logging happens before close and delivery. Any failure inside it is caught and only
            // logged.
            LogCompletedTrade(s);

            // The session is closed before anything is delivered, so the watchdog can no longer cancel it.
            CloseSession(s);

            // Each side is told the other participant's name.
            TradeRpc.SendTradeCompleted(s.PeerA, sessionId, s.NameB);
            TradeRpc.SendTradeCompleted(s.PeerB, sessionId, s.NameA);

            TryDeliverPending(s.PeerA);
            TryDeliverPending(s.PeerB);
        }

        /// <summary>
        /// Lets a client that may have lost the deposit ack learn whether the server holds its
        /// deposit.
        /// </summary>
        internal static void HandleQueryDeposit(long sender, string sessionId)
        {
            if (!IsServer) return;
            TradePlayer owner;
            if (!TryResolvePlayer(sender, out owner)) return;

            bool acknowledged = DepositStore.WasDepositReceived(DepositId(sessionId, owner.Key));
            TradeRpc.SendDepositStatus(sender, sessionId, acknowledged);
        }

        // ---- claiming -------------------------------------------------------

        internal static void HandleClaimPending(long sender)
        {
            if (!IsServer) return;
            // notifyIfEmpty tells a player who asked explicitly that nothing is waiting. Automatic
            // delivery calls stay silent instead.
            TryDeliverPending(sender, notifyIfEmpty: true);
        }

        /// <summary>
        /// Sends at most one outstanding package per player key, so the same entries are not sent
        /// twice before the client acknowledges them. Unresolvable peers are skipped silently.
        /// </summary>
        internal static void TryDeliverPending(long peer, bool notifyIfEmpty = false)
        {
            TradePlayer player;
            if (!TryResolvePlayer(peer, out player)) return;
            if (DeliveriesInFlight.Contains(player.Key)) return;

            List<DepositStore.Entry> deliverable = DepositStore.Deliverable(player.Key);
            if (deliverable.Count == 0)
            {
                if (notifyIfEmpty) TradeRpc.SendSystemMessage(peer, "mt_nothing_pending");
                return;
            }

            // Package layout: an entry count, then each entry's id string and item bytes.
            // HandleDeliverAck expects a reply with a count, then an id, a leftover count and
            // leftover bytes for each entry.
            ZPackage package = new ZPackage();
            package.Write(deliverable.Count);
            foreach (DepositStore.Entry e in deliverable)
            {
                package.Write(e.Id);
                package.Write(e.Items);
            }

            // The flag is set before sending. It is cleared by HandleDeliverAck or on disconnect.
            DeliveriesInFlight.Add(player.Key);
            TradeRpc.SendDeliver(peer, package);
        }

        internal static void HandleDeliverAck(long sender, ZPackage ack)
        {
            if (!IsServer) return;

            TradePlayer player;
            if (!TryResolvePlayer(sender, out player)) return;

            // Only entries currently deliverable to this player can be acknowledged by them, each once.
            HashSet<string> ownIds = new HashSet<string>(DepositStore.Deliverable(player.Key).Select(e => e.Id));

            int count = ack.ReadInt();
            int leftoverTotal = 0;
            for (int i = 0; i < count; i++)
            {
                string id = ack.ReadString();
                int leftoverCount = ack.ReadInt();
                byte[] leftover = ack.ReadByteArray();
                // Example: an ack listing X, X and Y when only X is deliverable processes the
                // first X. The second X fails Remove, and Y is not owned, so both are skipped.
                // Null ids are skipped too.
                if (id == null || !ownIds.Remove(id)) continue;
                // The leftover bytes and a flag for whether any items were left over are handed to
                // the store for that entry.
                DepositStore.Acknowledge(id, leftover, leftoverCount > 0);
                leftoverTotal += leftoverCount;
            }

            // The flag is cleared even if no id matched, so the next delivery attempt is not
            // blocked.
            DeliveriesInFlight.Remove(player.Key);

            if (leftoverTotal > 0)
                TradeRpc.SendSystemMessage(sender, "mt_inventory_full_pending", leftoverTotal.ToString());
        }

        // ---- lifecycle ------------------------------------------------------

        internal static void OnPeerDisconnected(long peer, string key)
        {
            if (!IsServer) return;

            // DeliveriesInFlight is keyed by player key, not peer, so clearing it here lets a
            // reconnecting player receive deliveries again.
            DeliveriesInFlight.Remove(key);

            PendingInvite outgoing;
            // The departing player's own invite is withdrawn, and the target's prompt is closed.
            if (InvitesByRequester.TryGetValue(peer, out outgoing))
            {
                InvitesByRequester.Remove(peer);
                TradeRpc.SendInviteClosed(outgoing.TargetPeer);
            }

            // Invites aimed at the departing player are dropped, and each requester is told why.
            // ToList snapshots the entries because the loop removes from the dictionary.
            foreach (KeyValuePair<long, PendingInvite> kv in InvitesByRequester.Where(kv => kv.Value.TargetPeer == peer).ToList())
            {
                InvitesByRequester.Remove(kv.Key);
                TradeRpc.SendSystemMessage(kv.Key, "mt_invite_target_left", kv.Value.TargetName);
            }

            TradeSession session;
            // Cancelling releases any deposits. Delivery to the departed peer does nothing if they
            // no longer resolve.
            if (SessionsByPeer.TryGetValue(peer, out session))
                CancelSession(session, "mt_disconnected", session.NameOf(peer));
        }

        /// <summary>
        /// Invites expire and sessions are rechecked only when this runs, so timing precision
        /// depends on how often it is called.
        /// </summary>
        internal static void Tick()
        {
            if (!IsServer) return;
            ExpireInvites(ZNet.instance);
            RecheckActiveSessionDistances();
        }

        private static void ExpireInvites(ZNet znet)
        {
            if (InvitesByRequester.Count == 0) return;
            double now = znet.GetTimeSeconds();
            // An invite expires once now reaches ExpiresAt. The snapshot allows removal inside the
            // loop.
            foreach (KeyValuePair<long, PendingInvite> kv in InvitesByRequester.Where(kv => kv.Value.ExpiresAt <= now).ToList())
            {
                InvitesByRequester.Remove(kv.Key);
                TradeRpc.SendSystemMessage(kv.Key, "mt_invite_expired", kv.Value.TargetName);
                TradeRpc.SendInviteClosed(kv.Value.TargetPeer);
            }
        }

        // Depositing sessions are cancelled once their deadline passes; Negotiating sessions are
        // cancelled as soon as the two players are no longer within trade distance.
        private static void RecheckActiveSessionDistances()
        {
            if (SessionsByPeer.Count == 0) return;
            double now = ZNet.instance.GetTimeSeconds();
            // Distinct visits each session once even though it is stored under two keys. ToList is
            // needed because CancelSession removes those keys.
            foreach (TradeSession s in SessionsByPeer.Values.Distinct().ToList())
            {
                // Depositing sessions are never distance-checked. Only their deadline applies.
                if (s.State == TradeState.Depositing && now > s.DepositDeadline)
                {
                    CancelSession(s, "mt_deposit_timeout");
                    continue;
                }

                TradePlayer a, b;
                float d;
                // If either player cannot be resolved, the session is not cancelled here.
                // OnPeerDisconnected covers that case.
                if (s.State == TradeState.Negotiating
                    && TryResolvePlayer(s.PeerA, out a) && TryResolvePlayer(s.PeerB, out b)
                    && !IsWithinTradeDistance(a.CharacterId, b.CharacterId, out d))
                    CancelSession(s, "mt_walked_away", s.NameA, s.NameB);
            }
        }

        private static void StartSession(TradePlayer a, TradePlayer b)
        {
            // A fresh GUID in "N" format, 32 hex digits with no dashes, identifies the session in
            // every later message and deposit id.
            TradeSession session = new TradeSession(Guid.NewGuid().ToString("N"), a.Uid, a.Name, a.Key, b.Uid, b.Name, b.Key);
            // Both peers are registered before they are notified, so an immediate reply from
            // either one finds the session.
            SessionsByPeer[a.Uid] = session;
            SessionsByPeer[b.Uid] = session;

            TradeRpc.SendTradeStarted(a.Uid, session.Id, b.Name);
            TradeRpc.SendTradeStarted(b.Uid, session.Id, a.Name);
        }

        private static void CloseSession(TradeSession session)
        {
            SessionsByPeer.Remove(session.PeerA);
            SessionsByPeer.Remove(session.PeerB);
            // Setting Closed makes a handler still holding this instance see that it is no longer
            // Depositing.
            session.State = TradeState.Closed;
        }

        private static void CancelSession(TradeSession session, string reasonKey, params string[] reasonArgs)
        {
            // Closing first means no further offers, confirms or deposits can reach this session
            // while its deposits are returned.
            CloseSession(session);

            // Anything already deposited goes back to its owner. Both deposits are released first,
            // then delivery to each owner who had deposited is attempted.
            if (session.DepositEntryA != null) DepositStore.Release(session.DepositEntryA, session.KeyA);
            if (session.DepositEntryB != null) DepositStore.Release(session.DepositEntryB, session.KeyB);

            TradeRpc.SendTradeCancelled(session.PeerA, session.Id, reasonKey, reasonArgs);
            TradeRpc.SendTradeCancelled(session.PeerB, session.Id, reasonKey, reasonArgs);

            // Only owners who had actually deposited get a delivery attempt.
            if (session.DepositEntryA != null) TryDeliverPending(session.PeerA);
            if (session.DepositEntryB != null) TryDeliverPending(session.PeerB);
        }

        // ---- helpers --------------------------------------------------------

        private static bool TryGetSession(long peer, string sessionId, out TradeSession session)
        {
            // The session id must also match, so messages from a peer's earlier session are
            // ignored.
            return SessionsByPeer.TryGetValue(peer, out session) && session.Id == sessionId;
        }

        private static void BroadcastConfirmState(TradeSession session)
        {
            TradeRpc.SendConfirmState(session.PeerA, session.Id, session.ConfirmedA, session.ConfirmedB);
            // Each client receives its own flag first, then the other side's.
            TradeRpc.SendConfirmState(session.PeerB, session.Id, session.ConfirmedB, session.ConfirmedA);
        }

        private static void LogCompletedTrade(TradeSession session)
        {
            try
            {
                // Looks up the two entries after the swap, each under the other player's key.
                DepositStore.Entry swappedToB = DepositStore.Deliverable(session.KeyB).Find(e => e.Id == session.DepositEntryA);
                DepositStore.Entry swappedToA = DepositStore.Deliverable(session.KeyA).Find(e => e.Id == session.DepositEntryB);
                GalviVikPlugin.Log.LogInfo(
                    $"[GalviVik] TROCA {session.Id} em {DateTime.Now:yyyy-MM-dd HH:mm:ss}: "
                    + $"{session.NameA} deu [{Describe(swappedToB?.Items)}] | {session.NameB} deu [{Describe(swappedToA?.Items)}]");
            }
            catch (Exception ex)
            {
                GalviVikPlugin.Log.LogWarning($"[GalviVik] Troca {session.Id} concluída, mas falhou ao descrever os itens no log: {ex.Message}");
            }
        }

        private static string Describe(byte[] items)
        {
            if (items == null) return "?";
            // A throwaway 16 by 16 inventory is used only to decode the item bytes for text.
            Inventory inv = new Inventory("log", null, 16, 16);
            inv.Load(new ZPackage(items));
            // Each item is labelled with its drop prefab name if present, otherwise its shared
            // name, plus its stack size and quality. An empty inventory gives an empty string.
            return string.Join(", ", inv.GetAllItems().Select(i => $"{(i.m_dropPrefab?.name ?? i.m_shared.m_name)} x{i.m_stack} q{i.m_quality}"));
        }

        /// <summary>
        /// Key is the persistent owner key used by DepositStore and DeliveriesInFlight. For remote
        /// peers it is the socket host name, and for the listen host it is "host:" followed by the
        /// player id.
        /// </summary>
        private readonly struct TradePlayer
        {
            public readonly long Uid;
            public readonly string Name;
            public readonly ZDOID CharacterId;
            public readonly string Key;

            public TradePlayer(long uid, string name, ZDOID characterId, string key)
            {
                Uid = uid;
                Name = name;
                CharacterId = characterId;
                Key = key;
            }
        }

        private static List<TradePlayer> Candidates(long excludeUid)
        {
            List<TradePlayer> list = new List<TradePlayer>();

            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                // Skips peers that are not ready and the player doing the search.
                if (!peer.IsReady() || peer.m_uid == excludeUid) continue;
                list.Add(new TradePlayer(peer.m_uid, peer.m_playerName, peer.m_characterID, peer.m_socket.GetHostName()));
            }

            // Dedicated servers have no Player.m_localPlayer at all, so the host is only added on listen servers.
            TradePlayer host;
            if (TryResolveHost(out host) && host.Uid != excludeUid)
                list.Add(host);

            return list;
        }

        // Positions are resolved from the characters' ZDOs.
        private static bool TryFindNearest(TradePlayer from, out TradePlayer nearest)
        {
            nearest = default;
            // A requester with no character ZDO cannot be located, so no nearest player is found.
            ZDO fromZdo = ZDOMan.instance.GetZDO(from.CharacterId);
            if (fromZdo == null) return false;
            Vector3 fromPos = fromZdo.GetPosition();

            float best = float.MaxValue;
            bool found = false;
            foreach (TradePlayer candidate in Candidates(from.Uid))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(candidate.CharacterId);
                // Candidates without a ZDO are skipped. No distance limit applies in this search.
                if (zdo == null) continue;
                float d = Vector3.Distance(fromPos, zdo.GetPosition());
                // The strict < keeps the first candidate found among equally distant ones.
                if (d < best) { best = d; nearest = candidate; found = true; }
            }
            return found;
        }

        private static bool IsWithinTradeDistance(ZDOID a, ZDOID b, out float distance)
        {
            distance = float.MaxValue;
            ZDO zdoA = ZDOMan.instance.GetZDO(a);
            ZDO zdoB = ZDOMan.instance.GetZDO(b);
            if (zdoA == null || zdoB == null) return false;
            distance = Vector3.Distance(zdoA.GetPosition(), zdoB.GetPosition());
            return distance <= MaxTradeDistance;
        }

        private static bool TryResolvePlayer(long peerUid, out TradePlayer player)
        {
            // Remote peers are looked up first. The listen host is not in the peer list, so it is
            // matched against TryResolveHost's uid instead.
            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            if (peer != null && peer.IsReady())
            {
                player = new TradePlayer(peer.m_uid, peer.m_playerName, peer.m_characterID, peer.m_socket.GetHostName());
                return true;
            }
            TradePlayer host;
            if (TryResolveHost(out host) && host.Uid == peerUid)
            {
                player = host;
                return true;
            }
            player = default;
            return false;
        }

        private static bool TryResolveHost(out TradePlayer host)
        {
            Player local = Player.m_localPlayer;
            if (local == null) { host = default; return false; }
            // ZNet.GetUID supplies the host's uid, so the host is addressed like any peer.
            host = new TradePlayer(ZNet.GetUID(), local.GetPlayerName(), local.GetZDOID(), "host:" + local.GetPlayerID());
            return true;
        }
    }
}
