using System;
using System.IO;
using System.Linq;
using System.Threading;
using evrelia.Logic.KEBA;
using KebaWallbox;
using LogicModule.Host;

namespace evrelia.Logic.KEBA.Tests
{
    /// <summary>Ein Test: Host mit eigener Persistenzdatei und eine Wallbox-Attrappe auf 127.0.0.1, Ports frei gewaehlt.</summary>
    public sealed class Umgebung : IDisposable
    {
        public Umgebung()
        {
            // A fresh GUID per instance keeps tests from sharing a first-start entry, so each
            // begins with no persistence file.
            PersistenzDatei = Path.Combine(Path.GetTempPath(), "keba-test-" + Guid.NewGuid().ToString("N") + ".txt");
            Host = new NodeHost(PersistenzDatei);
        }

        public string PersistenzDatei { get; }
        public NodeHost Host { get; private set; }
        public Wallbox Wallbox { get; } = new Wallbox(0, 0);

        /// <summary>Wie ein Neustart des Programms: neuer Host auf derselben Persistenzdatei.</summary>
        public void Neustart() { Host = new NodeHost(PersistenzDatei); }

        public Node NeuerNode()
        {
            var node = new Node(Host);
            node.IPAdresse.Value = "127.0.0.1";
            node.Port.Value = Wallbox.ModbusPort;
            return node;
        }

        public DisplayNode NeuerDisplayNode()
        {
            var node = new DisplayNode(Host);
            node.IPAdresse.Value = "127.0.0.1";
            node.Port.Value = Wallbox.UdpPort;
            return node;
        }

        /// <summary>Wartet, bis die Wallbox mindestens <paramref name="anzahl"/> Datagramme hat.</summary>
        public string[] Datagramme(int anzahl)
        {
            // Polls every 20 ms for at most 100 rounds, about two seconds, then returns whatever
            // has arrived. A missing datagram therefore fails the test's assertion instead of
            // hanging, and nothing waits for datagrams beyond the count.
            for (int i = 0; i < 100 && Wallbox.Datagramme().Length < anzahl; i++)
                Thread.Sleep(20);
            return Wallbox.Datagramme();
        }

        public void Dispose()
        {
            Wallbox.Dispose();
            // File.Delete does nothing when the file was never written.
            File.Delete(PersistenzDatei);
        }
    }
}
