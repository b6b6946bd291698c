using UnityEngine;

namespace GalviVik.Network
{
    /// <summary>
    /// Negotiating while offers and confirmations change, Depositing after both confirm, Closed
    /// once the session is finished.
    /// </summary>
    internal enum TradeState { Negotiating, Depositing, Closed }

    /// <summary>Estado de uma sessão de troca, sempre vivendo no servidor.</summary>
    internal sealed class TradeSession
    {
        /// <summary>
        /// Peer A is always the first peer passed in; every ...Of accessor below treats any uid
        /// that is not PeerA as B, so pass only the two session peers.
        /// </summary>
        public readonly string Id;
        public readonly long PeerA, PeerB;
        public readonly string NameA, NameB;
        public readonly string KeyA, KeyB;
        public TradeState State;
        public bool ConfirmedA, ConfirmedB;
        /// <summary>
        /// Per-side offer counters, compared against the version a client says it saw when
        /// confirming.
        /// </summary>
        public int VersionA, VersionB;
        /// <summary>
        /// Last offer each side sent while negotiating, the one the other side saw and confirmed;
        /// null while a side has offered nothing.
        /// </summary>
        public byte[] OfferA, OfferB;
        /// <summary>ID da entrada em DepositStore de cada lado, pra poder ser removida se a troca cancelar na hora da entrega.</summary>
        public string DepositEntryA, DepositEntryB;
        /// <summary>Quando o depósito começou, pra expirar se um dos lados nunca confirmar o recebimento.</summary>
        public double DepositDeadline;

        public TradeSession(string id, long peerA, string nameA, string keyA, long peerB, string nameB, string keyB)
        {
            Id = id;
            PeerA = peerA; NameA = nameA; KeyA = keyA;
            PeerB = peerB; NameB = nameB; KeyB = keyB;
        }

        /// <summary>
        /// True only for PeerA; a uid from neither side also reads as "not A".
        /// </summary>
        public bool IsA(long peerUid) => peerUid == PeerA;
        public long OtherPeer(long peerUid) => peerUid == PeerA ? PeerB : PeerA;
        public string NameOf(long peerUid) => peerUid == PeerA ? NameA : NameB;
        public string OtherName(long peerUid) => peerUid == PeerA ? NameB : NameA;
        public string KeyOf(long peerUid) => peerUid == PeerA ? KeyA : KeyB;
        public int VersionOf(long peerUid) => peerUid == PeerA ? VersionA : VersionB;
        public bool ConfirmedOf(long peerUid) => peerUid == PeerA ? ConfirmedA : ConfirmedB;

        /// <summary>
        /// Both flags are cleared together so any offer change forces both players to confirm
        /// again.
        /// </summary>
        public void ResetConfirmations() { ConfirmedA = false; ConfirmedB = false; }

        /// <summary>
        /// Unlike the getters, an unknown uid is ignored here rather than written to side B.
        /// </summary>
        public void SetConfirmed(long peerUid, bool confirmed)
        {
            if (peerUid == PeerA) ConfirmedA = confirmed;
            else if (peerUid == PeerB) ConfirmedB = confirmed;
        }

        public void BumpVersion(long peerUid)
        {
            if (peerUid == PeerA) VersionA++;
            else if (peerUid == PeerB) VersionB++;
        }

        public bool BothConfirmed => ConfirmedA && ConfirmedB;

        public void SetOffer(long peerUid, byte[] offer)
        {
            if (peerUid == PeerA) OfferA = offer;
            else if (peerUid == PeerB) OfferB = offer;
        }

        public byte[] OfferOf(long peerUid) => peerUid == PeerA ? OfferA : OfferB;

        public void SetDepositEntry(long peerUid, string entryId)
        {
            if (peerUid == PeerA) DepositEntryA = entryId;
            else if (peerUid == PeerB) DepositEntryB = entryId;
        }

        public string DepositEntryOf(long peerUid) => peerUid == PeerA ? DepositEntryA : DepositEntryB;

        /// <summary>
        /// A side counts as deposited once its DepositStore entry id is set, so a null entry id
        /// means still waiting.
        /// </summary>
        public bool BothDeposited => DepositEntryA != null && DepositEntryB != null;
    }
}
