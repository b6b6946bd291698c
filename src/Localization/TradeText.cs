/*
 * Loads a fixed table of trade messages into the game's Localization each time it sets up a
 * language. Portuguese text is used for the two Portuguese game languages and English for every
 * other language. A Harmony postfix on SetupLanguage adds each key through AddWord, which is
 * reached by reflection, so the words are added again whenever a language is set up. Get resolves
 * a key through Localization.instance by prefixing it with "$" and fills the $1..$n placeholders
 * from its arguments. The RPC code sends only keys and arguments, so each receiving peer renders a
 * message in its own language.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace GalviVik.Localization
{
    /// <summary>
    /// Registra as mensagens de troca no Localization do Valheim, em PT ou EN conforme o idioma do jogo.
    /// </summary>
    [HarmonyPatch(typeof(global::Localization), "SetupLanguage")]
    internal static class TradeText
    {
        /// <summary>
        /// Resolved once by name through AccessTools and kept, so the postfix can call AddWord on
        /// every language setup without looking it up again.
        /// </summary>
        private static readonly MethodInfo AddWord =
            AccessTools.Method(typeof(global::Localization), "AddWord");

        /// <summary>
        /// Maps each key to its (Portuguese, English) pair. Keys carry no "$" here because Get adds
        /// it, so a key passed to Get or sent over RPC must match an entry exactly. "$1", "$2" and
        /// so on mark where Get's arguments go, in order. For example, mt_too_far with
        /// ("PlayerOne", "42", "30") renders "PlayerOne is too far away (42 m, max 30 m)." in
        /// English. mt_raw is "$1" in both languages, so it shows its single argument unchanged.
        /// The initializer assigns by index, so a repeated key would keep the last pair.
        /// </summary>
        private static readonly Dictionary<string, (string pt, string en)> Words = new Dictionary<string, (string, string)>
        {
            // /trade
            ["mt_already_trading"] = ("Você já está em uma troca.", "You are already in a trade."),
            ["mt_no_players"] = ("Nenhum outro jogador conectado.", "No other players online."),
            ["mt_no_match"] = ("Nenhum jogador encontrado com \"$1\".", "No player found matching \"$1\"."),
            ["mt_multiple_matches"] = ("Mais de um jogador corresponde a \"$1\": $2. Seja mais específico.", "More than one player matches \"$1\": $2. Be more specific."),
            ["mt_target_busy"] = ("$1 já está em outra troca.", "$1 is already in another trade."),
            ["mt_too_far"] = ("$1 está longe demais ($2 m, máximo $3 m).", "$1 is too far away ($2 m, max $3 m)."),
            ["mt_invite_sent"] = ("Convite de troca enviado para $1.", "Trade request sent to $1."),

            // Convite
            ["mt_invite_gone"] = ("Esse convite não existe mais.", "That trade request no longer exists."),
            ["mt_invite_declined"] = ("$1 recusou a troca.", "$1 declined the trade."),
            ["mt_invite_busy"] = ("Um dos dois já entrou em outra troca antes desse convite ser respondido.", "One of you started another trade before this request was answered."),
            ["mt_other_unavailable"] = ("O outro jogador não está mais disponível.", "The other player is no longer available."),
            ["mt_both_too_far"] = ("$1 e $2 estão longe demais ($3 m).", "$1 and $2 are too far apart ($3 m)."),
            ["mt_invite_expired"] = ("O convite de troca para $1 expirou.", "Your trade request to $1 expired."),
            ["mt_invite_target_left"] = ("$1 saiu - convite cancelado.", "$1 left - trade request cancelled."),
            ["mt_invite_header"] = ("Pedido de troca", "Trade request"),
            ["mt_invite_text"] = ("$1 quer trocar com você.", "$1 wants to trade with you."),
            ["mt_invite_no_popup"] = ("$1 quer trocar com você - mas não deu pra abrir a janela de convite.", "$1 wants to trade with you - but the request window couldn't be opened."),

            // Sessão
            ["mt_trade_opened"] = ("Troca com $1 aberta.", "Trade with $1 opened."),
            ["mt_offer_changed"] = ("A oferta de $1 mudou - confira de novo antes de confirmar.", "$1 changed their offer - check it again before confirming."),
            ["mt_cannot_cancel"] = ("Os dois já confirmaram - a entrega está em andamento e não dá mais pra cancelar.", "You both confirmed - the exchange is underway and can no longer be cancelled."),
            ["mt_cancelled_by"] = ("$1 cancelou a troca.", "$1 cancelled the trade."),
            ["mt_disconnected"] = ("$1 desconectou - troca cancelada.", "$1 disconnected - trade cancelled."),
            ["mt_walked_away"] = ("$1 e $2 se afastaram demais - troca cancelada.", "$1 and $2 moved too far apart - trade cancelled."),
            ["mt_deposit_timeout"] = ("A entrega não completou a tempo - troca cancelada, cada um recebe seus itens de volta.", "The exchange didn't complete in time - trade cancelled, everyone gets their items back."),
            ["mt_deposit_mismatch"] = ("O que $1 entregou não é a oferta confirmada - troca cancelada, cada um recebe seus itens de volta.", "What $1 handed over isn't the confirmed offer - trade cancelled, everyone gets their items back."),
            ["mt_quest_item"] = ("Item de missão não pode ser trocado.", "Quest items can't be traded."),
            ["mt_finish_current"] = ("Termine a troca atual primeiro.", "Finish your current trade first."),

            // Concluída
            ["mt_completed_1"] = ("Acordo selado com $1.", "Deal sealed with $1."),
            ["mt_completed_2"] = ("Pacto firmado com $1. Que Odin testemunhe.", "A pact made with $1. May Odin bear witness."),
            ["mt_completed_3"] = ("Negócio fechado, pela barba de Odin!", "Deal done, by Odin's beard!"),
            ["mt_completed_4"] = ("Troca feita sob o olhar dos deuses.", "A trade made under the gaze of the gods."),

            ["mt_nothing_pending"] = ("Nenhum item de troca pendente pra você.", "You have no pending trade items."),
            ["mt_inventory_full_pending"] = ("Inventário cheio: $1 item(ns) da troca ficaram guardados. Libere espaço e digite /tradeclaim.", "Inventory full: $1 traded item(s) are being kept for you. Free up space and type /tradeclaim."),
            ["mt_offer_kept"] = ("Inventário cheio: parte da sua oferta ficou guardada. Libere espaço e digite /tradeclaim.", "Inventory full: part of your offer is being kept for you. Free up space and type /tradeclaim."),
            ["mt_items_arrived"] = ("Itens guardados de uma troca chegaram às suas mãos.", "Items kept from a trade have reached your hands."),

            // Dedicado / reinício
            ["mt_restored"] = ("$1 item(ns) de uma troca interrompida voltaram pro seu inventário.", "$1 item(s) from an interrupted trade were returned to your inventory."),
            ["mt_restore_full"] = ("Itens de uma troca interrompida voltaram, mas o inventário encheu. Libere espaço e digite /tradeclaim.", "Items from an interrupted trade came back, but your inventory is full. Free up space and type /tradeclaim."),

            // Janela de troca
            ["mt_your_offer"] = ("Sua oferta", "Your offer"),
            ["mt_your_offer_confirmed"] = ("Sua oferta - CONFIRMADA", "Your offer - CONFIRMED"),
            ["mt_their_offer"] = ("Oferta de $1", "$1's offer"),
            ["mt_their_offer_confirmed"] = ("Oferta de $1 - CONFIRMOU", "$1's offer - CONFIRMED"),
            ["mt_confirm"] = ("Confirmar", "Confirm"),
            ["mt_undo"] = ("Desfazer", "Undo"),
            ["mt_cancel"] = ("Cancelar", "Cancel"),
            ["mt_delivering"] = ("Entregando...", "Exchanging..."),

            // Comandos de debug
            ["mt_bot_host_only"] = ("/tradebot só funciona pra quem está hospedando o mundo (teste solo).", "/tradebot only works for the player hosting the world (solo test)."),
            ["mt_in_real_trade"] = ("Você está numa troca de verdade agora.", "You are in a real trade right now."),
            ["mt_debug_your_offer"] = ("Sua oferta (prévia de debug)", "Your offer (debug preview)"),
            ["mt_debug_their_offer"] = ("Oferta do outro jogador", "Other player's offer"),
            ["mt_debug_lock"] = ("Confirmar (travar)", "Confirm (lock)"),
            ["mt_debug_unlock"] = ("Destravar", "Unlock"),
            ["mt_close"] = ("Fechar", "Close"),
            ["mt_raw"] = ("$1", "$1"),
        };

        /// <summary>
        /// The four completion messages, gathered so a caller can choose among them; each must stay
        /// a key of Words for Get to resolve it.
        /// </summary>
        internal static readonly string[] CompletedKeys = { "mt_completed_1", "mt_completed_2", "mt_completed_3", "mt_completed_4" };

        /// <summary>
        /// Runs after the game's own SetupLanguage, so these words are added on top of the language
        /// that was just loaded. Harmony fills __instance with the patched Localization object and
        /// language with the parameter of the same name.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(global::Localization __instance, string language)
        {
            // Only the two exact Portuguese language names select the pt text; any other value,
            // including an unknown or null language, gets English.
            bool pt = language == "Portuguese_Brazilian" || language == "Portuguese_European";
            // Each pair is reduced to one string and passed with its bare key, which matches Get
            // looking it up as "$" + key. A new object array is built for every entry because
            // MethodInfo.Invoke takes the arguments as object[].
            foreach (KeyValuePair<string, (string pt, string en)> kv in Words)
                AddWord.Invoke(__instance, new object[] { kv.Key, pt ? kv.Value.pt : kv.Value.en });
        }

        /// <summary>Resolve a tradução no idioma atual do jogo; $1..$n viram os argumentos.</summary>
        internal static string Get(string key, params string[] args) => global::Localization.instance.Localize("$" + key, args);
    }
}
