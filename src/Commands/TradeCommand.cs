/*
 * Adds three console commands: one sends a trade request, with an optional player name, to the
 * server; one claims trade items kept for this player; one toggles a partner-less trade window,
 * only for a host with a local player.
 */
using GalviVik.Localization;
using GalviVik.Network;
using GalviVik.UI;

namespace GalviVik.Commands
{
    internal static class TradeCommand
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("trade",
                "/trade [nome] - troca com um jogador (sem nome: o mais próximo) | trade with a player (no name: nearest)",
                args =>
                {
                    // Only the first word after the command name is sent, so a name with spaces is
                    // cut to its first word; with no name an empty string goes out, never null.
                    TradeRpc.SendRequestTrade(args.Length >= 2 ? args[1] : "");
                });

            new Terminal.ConsoleCommand("tradeclaim",
                "Recebe itens de troca guardados | claim trade items kept for you",
                args =>
                {
                    TradeClient.Claim();
                });

            new Terminal.ConsoleCommand("tradebot",
                "/tradebot - janela de troca sem parceiro (teste solo) | trade window without a partner (solo test)",
                args =>
                {
                    // Only the player hosting the world has a server with a local player.
                    if (ZNet.instance == null || !ZNet.instance.IsServer() || Player.m_localPlayer == null)
                    {
                        TradeClient.ShowMessage(TradeText.Get("mt_bot_host_only"));
                        return;
                    }

                    TradeWindow.ToggleDebug();
                });
        }
    }
}
