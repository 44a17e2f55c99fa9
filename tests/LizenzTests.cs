/*
 * Checks the licence gate that both node types share: a 12-hour trial counted from a first start
 * kept in the host's persistence, after which traffic stops unless a valid key is given. The tests
 * create nodes through Erzeuge and read or write the first-start entry directly with
 * NodeHost.GetValue/SetValue. They use dynamic so one test body can reach outputs that Node and
 * DisplayNode each declare on their own.
 */
using System;
using System.IO;
using LogicModule.Host;
using LogicModule.ObjectModel;
using Xunit;

namespace evrelia.Logic.KEBA.Tests
{
    public class LizenzTests
    {
        private const string Abgelaufen = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";

        // Je Knoten: der Knoten selbst und der Persistenzschluessel seines ersten Starts.
        private static (ILogicNode node, string schluessel) Erzeuge(Umgebung u, string art)
        {
            // The two types use different persistence keys. NodeHost also prefixes every key with
            // the node's full type name, so entries of the two types would stay apart in any case.
            return art == "node" ? (u.NeuerNode(), "ErsterStart") : (u.NeuerDisplayNode(), "ErsterStart_Display");
        }

        [Theory]
        [InlineData("node")]
        [InlineData("display")]
        public void ErsterStartBeginntTestzeitraum(string art)
        {
            using var u = new Umgebung();
            dynamic node = Erzeuge(u, art).node;

            u.Host.Run(node);

            Assert.True(node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", node.LizenzStatus.Value);
            // MacAdresse is expected as six upper-case hex pairs joined by colons, or as the
            // literal UNBEKANNT.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$|^UNBEKANNT$", (string)node.MacAdresse.Value);
        }

        [Theory]
        [InlineData("node", "", Abgelaufen)]
        [InlineData("node", "AAAA", "Ungültige Lizenz")]
        [InlineData("display", "", Abgelaufen)]
        [InlineData("display", "AAAA", "Ungültige Lizenz")]
        public void NachZwoelfStundenOhneGueltigenSchluesselKeinVerkehr(string art, string lizenzKey, string status)
        {
            using var u = new Umgebung();
            var (logicNode, schluessel) = Erzeuge(u, art);
            dynamic node = logicNode;
            // Backdates the first start by 13 hours in the round-trip "o" format, one hour past
            // the 12-hour trial, before the node's first run reads it.
            u.Host.SetValue(logicNode, schluessel, DateTime.Now.AddHours(-13).ToString("o"));
            node.LizenzKey.Value = lizenzKey;
            if (art == "node") node.Trigger.Value = true; else node.Text.Value = "Hallo";

            u.Host.Run(logicNode);

            Assert.False(node.LizenzGueltig.Value);
            Assert.Equal(status, node.LizenzStatus.Value);
            if (art == "node")
            {
                Assert.False(node.Verbunden.Value);
                Assert.Equal("", node.Diagnose.Value);
                Assert.Equal(0, u.Wallbox.Register(5004));
            }
            else
            {
                Assert.False(node.Gesendet.Value);
            }
        }

        [Theory]
        [InlineData("node")]
        [InlineData("display")]
        public void ZweiterKnotenNachNeustartBehaeltErstenStart(string art)
        {
            using var u = new Umgebung();
            var (erster, schluessel) = Erzeuge(u, art);
            u.Host.Run(erster);
            string ersterStart = u.Host.GetValue(erster, schluessel);

            // Neustart swaps in a new NodeHost on the same file. Because the persistence key is
            // the node type's full name plus the key, the second node of that type finds the first
            // node's entry and must not start a new trial.
            u.Neustart();
            dynamic zweiter = Erzeuge(u, art).node;
            u.Host.Run(zweiter);

            Assert.False(string.IsNullOrEmpty(ersterStart));
            Assert.Equal(ersterStart, u.Host.GetValue(zweiter, schluessel));
            Assert.Equal("Testzeitraum – noch 12 h", zweiter.LizenzStatus.Value);
        }

        [Fact]
        public void UnerreichbarePersistenzLaesstTestzeitraumTrotzdemLaufen()
        {
            // The file lies in a directory that does not exist. File.WriteAllLines therefore
            // throws DirectoryNotFoundException, an IOException, which SetValue turns into
            // CommunicationException. Reading still works, because LesePersistenz returns an empty
            // table when File.Exists is false.
            var host = new NodeHost(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "fehlt", "persistenz.txt"));
            var node = new DisplayNode(host);
            node.IPAdresse.Value = "127.0.0.1";

            Assert.Throws<CommunicationException>(() => host.SetValue(node, "ErsterStart_Display", "x"));
            // The test expects the node to get past the failing write inside Run and still report
            // a valid trial.
            host.Run(node);

            Assert.True(node.LizenzGueltig.Value);
            Assert.Equal("Testzeitraum – noch 12 h", node.LizenzStatus.Value);
        }
    }
}
