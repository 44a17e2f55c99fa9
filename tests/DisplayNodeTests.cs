using Xunit;

namespace evrelia.Logic.KEBA.Tests
{
    public class DisplayNodeTests
    {
        [Fact]
        public void SendetTextGekuerztMitDollarStattLeerzeichen()
        {
            using var u = new Umgebung();
            var node = u.NeuerDisplayNode();
            node.Text.Value = "Bitte Fahrzeug anschliessen";

            u.Host.Run(node);

            // The 27-character text is expected cut to 23 characters ("Bitte Fahrzeug anschlie")
            // with each space replaced by $ in the datagram, while GesendeterText keeps the
            // spaces. With no durations set, the four numbers after "display" are all 0.
            Assert.Equal(new[] { "display 0 0 0 0 Bitte$Fahrzeug$anschlie" }, u.Datagramme(1));
            Assert.Equal("Bitte Fahrzeug anschlie", node.GesendeterText.Value);
            Assert.True(node.Gesendet.Value);
            Assert.Equal("OK", node.Diagnose.Value);
        }

        /// <summary>
        /// The cases expect both durations clamped to 0..3600 seconds, with max raised to min: 5000
        /// and 7200 both become 3600, and -5 becomes 0. The first field is 1 wherever a duration
        /// stays above 0, and 0 when both end at 0.
        /// </summary>
        [Theory]
        [InlineData(30, 10, "display 1 30 30 0 x")]      // max unter min wird auf min angehoben
        [InlineData(-5, 20, "display 1 0 20 0 x")]       // negative Zeit zaehlt als 0
        [InlineData(5000, 7200, "display 1 3600 3600 0 x")]
        [InlineData(-1, -1, "display 0 0 0 0 x")]
        public void AnzeigedauerRegeln(int min, int max, string kommando)
        {
            using var u = new Umgebung();
            var node = u.NeuerDisplayNode();
            node.AnzeigedauerMinSek.Value = min;
            node.AnzeigedauerMaxSek.Value = max;
            node.Text.Value = "x";

            u.Host.Run(node);

            Assert.Equal(new[] { kommando }, u.Datagramme(1));
        }

        [Fact]
        public void OhneGesetztenTextWirdNichtsGesendet()
        {
            using var u = new Umgebung();
            var node = u.NeuerDisplayNode();

            // Text keeps its default and was never set, so this run is expected to send nothing.
            u.Host.Run(node);
            Assert.False(node.Gesendet.Value);

            node.Text.Value = "B";
            u.Host.Run(node);
            // Host.Run cleared Text's WasSet after the previous run, so this second run with the
            // unchanged text must send no datagram.
            u.Host.Run(node);
            node.Text.Value = "C";
            u.Host.Run(node);

            // Nur die beiden gesetzten Texte kommen an, in dieser Reihenfolge.
            Assert.Equal(new[] { "display 0 0 0 0 B", "display 0 0 0 0 C" }, u.Datagramme(2));
        }

        [Fact]
        public void OhneIpAdresseFehler()
        {
            using var u = new Umgebung();
            var node = u.NeuerDisplayNode();
            // An empty address is expected to stop the node before anything is sent, with the
            // fault reported in Fehler and Diagnose.
            node.IPAdresse.Value = "";
            node.Text.Value = "Hallo";

            u.Host.Run(node);

            Assert.True(node.Fehler.Value);
            Assert.Equal("Keine IP-Adresse", node.Diagnose.Value);
            Assert.False(node.Gesendet.Value);
        }
    }
}
