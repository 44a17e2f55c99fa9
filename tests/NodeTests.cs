using System.Net;
using System.Net.Sockets;
using Xunit;

namespace evrelia.Logic.KEBA.Tests
{
    public class NodeTests
    {
        [Fact]
        public void TriggerLiestUndSkaliertAlleWerte()
        {
            using var u = new Umgebung();
            // SetzeU32 puts the high word at the address and the low word at the next one. For
            // example, 123456789 at 1036 gives 1883 at 1036 and 52501 at 1037.
            var werte = new (int adresse, uint wert)[]
            {
                (1000, 3), (1004, 7), (1006, 0), (1008, 16000), (1010, 15500), (1012, 0), (1020, 11040000),
                (1036, 123456789), (1040, 230), (1042, 231), (1044, 229), (1046, 985),
                (1100, 32000), (1502, 123456), (1552, 3),
            };
            foreach (var (adresse, wert) in werte)
                u.Wallbox.SetzeU32(adresse, wert);
            var node = u.NeuerNode();
            node.Trigger.Value = true;

            u.Host.Run(node);

            // The expected scalings: currents in mA, power and register 1100 are divided by 1000
            // (16000 → 16.0 A, 11040000 → 11040.0 W). 985 at 1046 is divided by 10, giving 98.5 %.
            // Both energy counters are divided by 10000 and rounded to three places (123456789 →
            // 12345.679 kWh, 123456 → 12.346 kWh).
            Assert.Equal(3, node.Ladezustand.Value);
            Assert.Equal("Lädt", node.LadezustandText.Value);
            Assert.True(node.Laedt.Value);
            Assert.Equal(7, node.Kabelstatus.Value);
            Assert.Equal(0, node.Fehlercode.Value);
            Assert.Equal(16.0, node.StromL1A.Value);
            Assert.Equal(15.5, node.StromL2A.Value);
            Assert.Equal(0.0, node.StromL3A.Value);
            Assert.Equal(11040.0, node.LeistungW.Value);
            Assert.Equal(230.0, node.SpannungL1V.Value);
            Assert.Equal(231.0, node.SpannungL2V.Value);
            Assert.Equal(229.0, node.SpannungL3V.Value);
            Assert.Equal(98.5, node.LeistungsfaktorProzent.Value);
            Assert.Equal(12345.679, node.GesamtenergieKWh.Value);
            Assert.Equal(12.346, node.SitzungsenergieKWh.Value);
            Assert.Equal(32.0, node.MaxLadestromA.Value);
            Assert.Equal(3, node.Phasen.Value);
            Assert.True(node.Verbunden.Value);
            Assert.False(node.Fehler.Value);
            Assert.Equal("OK", node.Diagnose.Value);

            u.Wallbox.SetzeU32(1000, 2);
            node.Trigger.Value = true;
            u.Host.Run(node);

            Assert.Equal("Bereit – wartet auf Fahrzeug", node.LadezustandText.Value);
            Assert.False(node.Laedt.Value);
        }

        [Fact]
        public void SchreibtErstInitUndBegrenztenSollstrom()
        {
            using var u = new Umgebung();
            var node = u.NeuerNode();

            // A run with no input set is expected to write the defaults: 6000 mA to 5004 and 1 to
            // 5014.
            u.Host.Run(node);
            Assert.Equal(6000, u.Wallbox.Register(5004));
            Assert.Equal(1, u.Wallbox.Register(5014));

            // The pairs expect amperes times 1000, clamped to 6000..63000 mA: 2.0 A rises to 6000
            // and 70.0 A falls to 63000. Every value fits in one 16-bit register written with
            // function 06.
            foreach (var (ampere, milliampere) in new[] { (16.5, 16500), (2.0, 6000), (70.0, 63000) })
            {
                node.LadestromSollwertA.Value = ampere;
                u.Host.Run(node);
                Assert.Equal(milliampere, u.Wallbox.Register(5004));
            }

            // Withdrawing the release is expected to write 0 to register 5014.
            node.LadenFreigeben.Value = false;
            u.Host.Run(node);
            Assert.Equal(0, u.Wallbox.Register(5014));
        }

        [Fact]
        public void VerbindungsfehlerMeldenUndSetzenNachFuenfDieAusgaengeZurueck()
        {
            using var u = new Umgebung();
            u.Wallbox.SetzeU32(1000, 3);
            u.Wallbox.SetzeU32(1008, 16000);
            var node = u.NeuerNode();
            node.Trigger.Value = true;
            u.Host.Run(node);
            Assert.Equal(16.0, node.StromL1A.Value);

            // From here every run fails to connect, since nothing listens on this port.
            node.Port.Value = FreierPort();
            for (int fehler = 1; fehler <= 5; fehler++)
            {
                // Checked before each run, so on the fifth pass this still sees 16.0 after four
                // failures.
                Assert.Equal(16.0, node.StromL1A.Value);   // bis zum fuenften Fehler in Folge bleiben die Werte stehen
                node.Trigger.Value = true;
                u.Host.Run(node);
                Assert.False(node.Verbunden.Value);
                Assert.True(node.Fehler.Value);
                Assert.NotEqual("OK", node.Diagnose.Value);
                Assert.NotEqual("", node.Diagnose.Value);
            }

            // After the fifth failure in a row, the read outputs are expected back at their zero
            // values.
            Assert.Equal(0, node.Ladezustand.Value);
            Assert.Equal("", node.LadezustandText.Value);
            Assert.False(node.Laedt.Value);
            Assert.Equal(0.0, node.StromL1A.Value);
        }

        // Ein Port auf 127.0.0.1, an dem niemand lauscht.
        private static int FreierPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves that port
            // closed, though another process could take it before the test connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
