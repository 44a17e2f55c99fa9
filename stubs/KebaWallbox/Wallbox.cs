// Stand-in for the KEBA KeContact wallbox (a device): a Modbus TCP server with one table of 16-bit
// holding registers (function codes 03 and 06) and a UDP receiver that keeps every datagram, both on 127.0.0.1.
namespace KebaWallbox
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    public sealed class Wallbox : IDisposable
    {
        private readonly Dictionary<int, int> _register = new Dictionary<int, int>();
        private readonly List<string> _datagramme = new List<string>();
        private readonly TcpListener _modbus;
        private readonly UdpClient _udp;
        private readonly Action<string> _protokoll;

        /// <param name="modbusPort">Modbus-TCP-Port, 0 = einen freien waehlen.</param>
        /// <param name="udpPort">UDP-Port, 0 = einen freien waehlen.</param>
        /// <param name="protokoll">Bekommt eine Zeile je Lesen, Schreiben und Datagramm.</param>
        public Wallbox(int modbusPort, int udpPort, Action<string>? protokoll = null)
        {
            _protokoll = protokoll ?? (_ => { });
            _modbus = new TcpListener(IPAddress.Loopback, modbusPort);
            _modbus.Start();
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            _ = AnnehmenAsync();
            _ = EmpfangenAsync();
        }

        public int ModbusPort => ((IPEndPoint)_modbus.LocalEndpoint).Port;
        public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        /// <summary>Setzt einen 32-Bit-Wert: High-Word in <paramref name="adresse"/>, Low-Word im naechsten Register.</summary>
        public void SetzeU32(int adresse, uint wert)
        {
            lock (_register)
            {
                _register[adresse] = (int)(wert >> 16);
                _register[adresse + 1] = (int)(wert & 0xFFFF);
            }
        }

        /// <summary>Inhalt eines Holding-Registers; ein nie gesetztes liest 0.</summary>
        public int Register(int adresse)
        {
            lock (_register)
                return _register.TryGetValue(adresse, out int wert) ? wert : 0;
        }

        /// <summary>Alle bisher empfangenen Datagramme in Eingangsreihenfolge, als ASCII-Text.</summary>
        public string[] Datagramme()
        {
            lock (_datagramme)
                return _datagramme.ToArray();
        }

        public void Dispose()
        {
            _modbus.Stop();
            _udp.Dispose();
        }

        private async Task AnnehmenAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient verbindung = await _modbus.AcceptTcpClientAsync();
                    _ = BedienenAsync(verbindung);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { /* gestoppt */ }
        }

        private async Task BedienenAsync(TcpClient verbindung)
        {
            using (verbindung)
            {
                NetworkStream stream = verbindung.GetStream();
                try
                {
                    var kopf = new byte[7];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(kopf);
                        var pdu = new byte[((kopf[4] << 8) | kopf[5]) - 1];
                        await stream.ReadExactlyAsync(pdu);
                        byte[] antwort = Beantworte(pdu);

                        var rahmen = new byte[7 + antwort.Length];
                        Array.Copy(kopf, rahmen, 4);                // Transaktions-ID und Protokoll zurueck
                        rahmen[4] = (byte)((antwort.Length + 1) >> 8);
                        rahmen[5] = (byte)(antwort.Length + 1);
                        rahmen[6] = kopf[6];                        // Unit-ID
                        antwort.CopyTo(rahmen, 7);
                        await stream.WriteAsync(rahmen);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException) { /* Verbindung zu */ }
            }
        }

        private byte[] Beantworte(byte[] pdu)
        {
            byte funktion = pdu[0];
            int adresse = (pdu[1] << 8) | pdu[2];
            int wert = (pdu[3] << 8) | pdu[4];
            switch (funktion)
            {
                case 0x03:
                    var antwort = new byte[2 + 2 * wert];
                    antwort[0] = funktion;
                    antwort[1] = (byte)(2 * wert);
                    var gelesen = new StringBuilder();
                    for (int i = 0; i < wert; i++)
                    {
                        int r = Register(adresse + i);
                        antwort[2 + 2 * i] = (byte)(r >> 8);
                        antwort[3 + 2 * i] = (byte)r;
                        gelesen.Append(' ').Append(r);
                    }
                    _protokoll("Lesen " + adresse + " x" + wert + ":" + gelesen);
                    return antwort;
                case 0x06:
                    lock (_register)
                        _register[adresse] = wert;
                    _protokoll("Schreiben " + adresse + " = " + wert);
                    return pdu[..5];
                default:
                    _protokoll("Funktionscode " + funktion + " nicht unterstuetzt");
                    return new byte[] { (byte)(funktion | 0x80), 0x01 };
            }
        }

        private async Task EmpfangenAsync()
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult datagramm = await _udp.ReceiveAsync();
                    string text = Encoding.ASCII.GetString(datagramm.Buffer);
                    lock (_datagramme)
                        _datagramme.Add(text);
                    _protokoll("Datagramm: " + text);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { /* gestoppt */ }
        }
    }
}
