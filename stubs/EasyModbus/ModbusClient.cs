// Replacement for EasyModbus's ModbusClient (not served by any registry): a Modbus TCP client with
// only the members the nodes call, function codes 03 (read holding registers) and 06 (write single register).
namespace EasyModbus
{
    using System;
    using System.IO;
    using System.Net.Sockets;

    /// <summary>
    /// Speaks Modbus TCP over one socket with a rising transaction number, and offers only function
    /// codes 03 and 06, unlike EasyModbus, whose ModbusClient has many more read and write calls.
    /// </summary>
    public class ModbusClient
    {
        private TcpClient _tcp;
        private NetworkStream _stream;
        private ushort _transaktion;

        /// <summary>Grenze fuer den Verbindungsaufbau und jede Antwort, in ms.</summary>
        public int ConnectionTimeout { get; set; } = 1000;

        public byte UnitIdentifier { get; set; } = 1;

        public bool Connected { get { return _tcp != null && _tcp.Connected; } }

        /// <summary>Verbindet; ein abgewiesener Aufbau wirft, ein nicht fertig gewordener laesst Connected false.</summary>
        public void Connect(string ip, int port)
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(ip, port).Wait(ConnectionTimeout))
                {
                    tcp.Dispose();
                    return;
                }
            }
            catch (AggregateException ex)
            {
                tcp.Dispose();
                throw ex.InnerException;
            }
            _tcp = tcp;
            _stream = tcp.GetStream();
            _stream.ReadTimeout = ConnectionTimeout;
            _stream.WriteTimeout = ConnectionTimeout;
        }

        public void Disconnect()
        {
            _tcp?.Dispose();
            _tcp = null;
            _stream = null;
        }

        public int[] ReadHoldingRegisters(int startAddress, int quantity)
        {
            byte[] antwort = Anfrage(0x03, startAddress, quantity);
            if (antwort.Length != 2 + 2 * quantity || antwort[1] != 2 * quantity)
                throw new IOException("Falsche Byteanzahl in der Modbus-Antwort");
            var werte = new int[quantity];
            for (int i = 0; i < quantity; i++)
                werte[i] = (antwort[2 + 2 * i] << 8) | antwort[3 + 2 * i];
            return werte;
        }

        public void WriteSingleRegister(int address, int value)
        {
            Anfrage(0x06, address, value);
        }

        /// <summary>Sendet eine PDU (Funktionscode, 16-Bit-Adresse, 16-Bit-Wert) und liefert die PDU der Antwort.</summary>
        private byte[] Anfrage(byte funktion, int adresse, int wert)
        {
            if (!Connected)
                throw new InvalidOperationException("Keine Verbindung");

            ushort transaktion = ++_transaktion;
            byte[] anfrage =
            {
                (byte)(transaktion >> 8), (byte)transaktion,   // Transaktions-ID
                0, 0,                                          // Protokoll 0 = Modbus
                0, 6,                                          // Laenge: Unit-ID + 5 Byte PDU
                UnitIdentifier,
                funktion,
                (byte)(adresse >> 8), (byte)adresse,
                (byte)(wert >> 8), (byte)wert,
            };
            _stream.Write(anfrage, 0, anfrage.Length);

            byte[] kopf = LeseGenau(7);
            int antwortTransaktion = (kopf[0] << 8) | kopf[1];
            int laenge = (kopf[4] << 8) | kopf[5];
            if (antwortTransaktion != transaktion || laenge < 2)
                throw new IOException("Ungueltige Modbus-Antwort");
            byte[] pdu = LeseGenau(laenge - 1);

            // A Modbus exception reply throws a plain IOException here, whereas EasyModbus throws
            // a separate exception type for each exception code.
            if (pdu[0] == (funktion | 0x80))
                throw new IOException("Modbus-Exception-Code " + pdu[1] + " auf Funktionscode " + funktion);
            if (pdu[0] != funktion)
                throw new IOException("Unerwarteter Funktionscode " + pdu[0]);
            return pdu;
        }

        private byte[] LeseGenau(int anzahl)
        {
            var puffer = new byte[anzahl];
            for (int gelesen = 0; gelesen < anzahl;)
            {
                int n = _stream.Read(puffer, gelesen, anzahl - gelesen);
                if (n == 0)
                    throw new IOException("Verbindung von der Gegenstelle geschlossen");
                gelesen += n;
            }
            return puffer;
        }
    }
}
