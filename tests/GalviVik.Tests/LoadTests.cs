/*
 * Checks the mod end to end from a single player's side. A hosted GameHost process answers each
 * /trade command sensibly with nobody else online, and quitting unloads the mod completely. Trade
 * texts follow the chosen game language, checked both through a separate process and through the
 * shared in-process host.
 */
using GalviVik.Localization;
using Xunit;

namespace GalviVik.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ModLoadsAnswersAloneAndUnloadsAtQuit()
        {
            using GameHostProcess alice = GameHostProcess.Host(GameHostProcess.FreePort(), "Alice", "--item", "Wood:20");
            Assert.True(alice.Printed("GalviVik 0.1.0 carregado."));
            // The pending-items notice arrives on spawn, before any command is sent.
            alice.WaitFor("[message] You have no pending trade items.");
            alice.Send("/trade");
            alice.WaitFor("[message] No other players online.");
            alice.Send("/trade Bob");
            alice.WaitFor("[message] No player found matching \"Bob\".");
            alice.Send("/tradeclaim");
            alice.WaitFor("[message] You have no pending trade items.");
            alice.Send("quit");
            // Zero timers and zero patched methods left means quitting undid everything that
            // loading set up.
            alice.WaitFor("[host] quit: 0 timer(s) and 0 patched method(s) left");
        }

        [Fact]
        public void TextsComeInThePlayersLanguage()
        {
            using GameHostProcess alice = GameHostProcess.Host(GameHostProcess.FreePort(), "Alice", "--language", "Portuguese_Brazilian");
            alice.WaitFor("[host] Alice spawned");
            alice.Send("/tradeclaim");
            alice.WaitFor("[message] Nenhum item de troca pendente pra você.");
        }
    }

    /// <summary>
    /// Shares the in-process host with the other tests of this collection, which xUnit runs one at
    /// a time.
    /// </summary>
    [Collection("in-process")]
    public class TradeTextTests
    {
        private readonly InProcessHost _alice;

        public TradeTextTests(InProcessHost alice) => _alice = alice;

        [Theory]
        [InlineData("Portuguese_European", "Carol está longe demais (100 m, máximo 15 m).")]
        [InlineData("Portuguese_Brazilian", "Carol está longe demais (100 m, máximo 15 m).")]
        [InlineData("German", "Carol is too far away (100 m, max 15 m).")]
        public void LanguageChoiceAndPlaceholders(string language, string expected)
        {
            string text = _alice.Run(() =>
            {
                global::Localization.instance.SetupLanguage(language);
                string words = TradeText.Get("mt_too_far", "Carol", "100", "15");
                // Switching back to English matters because the host is shared, and later tests
                // expect English texts.
                global::Localization.instance.SetupLanguage("English");
                return words;
            });
            Assert.Equal(expected, text);
        }
    }
}
