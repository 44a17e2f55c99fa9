/*
 * Connects a logic node to a KEBA KeContact wallbox over Modbus TCP. It writes the charging
 * current setpoint and the enable flag, and reads status and measurement registers into scaled
 * outputs. Each Execute run first refreshes the cached licence or trial state, and only a licensed
 * node opens a connection. The node then opens a fresh ModbusClient and writes once after
 * start-up, writes whenever the setpoint or enable input changes, and reads whenever Trigger is
 * set. A scheduler callback also re-checks the licence every 60 seconds, sharing the same licence
 * fields that Execute updates.
 */
using System;
using System.Globalization;
using EasyModbus;
using Licensing;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evrelia.Logic.KEBA
{
    /// <summary>
    /// KEBA KeContact Wallbox – Modbus-TCP-LogicNode.
    /// Liest Status- und Messwerte als Holding Register und schreibt Sollstrom und Freigabe.
    /// </summary>
    public class Node : LogicNodeBase
    {
        /// <summary>
        /// All three services come from the node context in the constructor, and only
        /// _persistenceService is null-checked before it is used.
        /// </summary>
        private readonly ITypeService typeService;
        private readonly IPersistenceService _persistenceService;
        private readonly ISchedulerService _schedulerService;

        // Fehler-Entprellung.
        private int _fehlerZaehler = 0;
        /// <summary>
        /// Counts consecutive failed runs in _fehlerZaehler; once the count reaches 5, the measured
        /// outputs are zeroed, and any successful connection sets the count back to 0.
        /// </summary>
        private const int FEHLER_SCHWELLE         = 5;
        /// <summary>
        /// Passed to ModbusClient.ConnectionTimeout, so it bounds how long connecting may take on
        /// each run.
        /// </summary>
        private const int LESE_TIMEOUT_MS         = 5000;

        // Lizenz-/Trial-Status (gecacht, periodisch aktualisiert via LizenzTick).
        private bool _isLicensed        = false;
        /// <summary>
        /// Holds the result of the last key validation; _lizenzNochNiePrueft forces the first check
        /// and _letzteLizenzPruefung limits how often an invalid key is checked again.
        /// </summary>
        private bool _keyGueltig        = false;
        private bool _lizenzNochNiePrueft = true;
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;
        /// <summary>
        /// Serves both as the rescheduling period of LizenzTick and as the minimum gap between
        /// re-checks of a present but invalid key.
        /// </summary>
        private const double LIZENZ_RETRY_SEK    = 60.0;
        private SchedulerToken _lizenzToken;

        /// <summary>
        /// The trial length in hours, counted from the first-start timestamp that IstImTestzeitraum
        /// stores in persistence.
        /// </summary>
        private const double TRIAL_STUNDEN  = 12.0;
        private DateTime _ersterStart       = DateTime.MinValue;
        private bool _ersterStartGeladen    = false;

        // Erst-Initialisierung – erzwingt einmalig nach dem Start das Schreiben von Sollstrom
        // und Freigabe, auch wenn sich keiner der Eingaenge geaendert hat.
        private bool _erstInitNoetig = true;

        // KEBA-Ladezustand (DataObject 1000): 0=Start, 1=Nicht bereit, 2=Bereit-wartet-Auto,
        // 3=Laedt, 4=Fehler, 5=Unterbrochen.

        // Register-Map KEBA KeContact (decimal DataObject-IDs 1xxx, Read=Holding Register)
        private const int R_LADEZUSTAND  = 1000;  // ChargingState (U32)
        /// <summary>
        /// Each value spans two consecutive holding registers, high word first, which LeseU32
        /// combines; that is why the addresses step by 2.
        /// </summary>
        private const int R_KABELSTATUS  = 1004;  // U32
        private const int R_FEHLERCODE   = 1006;  // U32
        private const int R_STROM_L1     = 1008;  // A x1000 -> /1000
        private const int R_STROM_L2     = 1010;
        private const int R_STROM_L3     = 1012;
        private const int R_LEISTUNG     = 1020;  // W x1000 -> /1000
        private const int R_ENERGIE_GES  = 1036;  // Wh x10000 -> /10000 (kWh)
        private const int R_SPANNUNG_L1  = 1040;  // V (flat U32 Ganzzahl)
        private const int R_SPANNUNG_L2  = 1042;
        private const int R_SPANNUNG_L3  = 1044;
        private const int R_LEISTUNGSFAKT= 1046;  // % x10 -> /10
        private const int R_MAX_STROM    = 1100;  // mA -> /1000
        private const int R_ENERGIE_SESS = 1502;  // Wh x10000 -> /10000 (kWh)
        private const int R_PHASEN       = 1552;  // 1/2/3

        // Write-Register (WriteSingleRegister)
        private const int W_SET_STROM = 5004;  // Current Set value [mA] (6000-63000)
        /// <summary>
        /// Receives 1 to enable or 0 to block charging, taken from LadenFreigeben.
        /// </summary>
        private const int W_FREIGABE  = 5014;  // Enable Set value (0=Sperren, 1=Freigeben)

        // Erlaubter Sollstrom 6-63 A -> 6000-63000 mA.
        private const int STROM_MIN_MA = 6000;
        /// <summary>
        /// Every current write is clamped to this mA range, so 5 A is sent as 6000 and 70 A is sent
        /// as 63000.
        /// </summary>
        private const int STROM_MAX_MA = 63000;

        // ── KONFIGURATION ────────────────────────────────────────────────────

        [Parameter(DisplayOrder = 1, IsDefaultShown = true)]
        public StringValueObject IPAdresse { get; private set; }

        [Parameter(DisplayOrder = 2, IsDefaultShown = false)]
        public IntValueObject Port { get; private set; }

        [Parameter(DisplayOrder = 3, IsDefaultShown = false)]
        public IntValueObject UnitID { get; private set; }

        [Input(DisplayOrder = 4, IsInput = true)]
        public BoolValueObject Trigger { get; private set; }

        /// <summary>Gewünschter Ladestrom in A (6–63 A).</summary>
        [Input(DisplayOrder = 5, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject LadestromSollwertA { get; private set; }

        /// <summary>Laden freigeben (true) / sperren (false).</summary>
        [Input(DisplayOrder = 6, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject LadenFreigeben { get; private set; }

        /// <summary>Lizenzschlüssel zur Freischaltung des Moduls. Ohne gültigen Schlüssel läuft ein 12h-Testzeitraum.</summary>
        [Input(DisplayOrder = 7, IsInput = false, IsDefaultShown = true)]
        public StringValueObject LizenzKey { get; private set; }

        // ── DISPLAY & STATUS ────────────────────────────────────────────

        [Output(DisplayOrder = 1)]
        public IntValueObject Ladezustand { get; private set; }

        [Output(DisplayOrder = 2)]
        public StringValueObject LadezustandText { get; private set; }

        [Output(DisplayOrder = 3)]
        public BoolValueObject Laedt { get; private set; }

        // ── STROM ────────────────────────────────────────────────────────

        [Output(DisplayOrder = 4)]
        public IntValueObject Kabelstatus { get; private set; }

        [Output(DisplayOrder = 5)]
        public IntValueObject Fehlercode { get; private set; }

        [Output(DisplayOrder = 10)]
        public DoubleValueObject StromL1A { get; private set; }

        [Output(DisplayOrder = 11)]
        public DoubleValueObject StromL2A { get; private set; }

        [Output(DisplayOrder = 12)]
        public DoubleValueObject StromL3A { get; private set; }

        [Output(DisplayOrder = 13)]
        public DoubleValueObject SpannungL1V { get; private set; }

        [Output(DisplayOrder = 14)]
        public DoubleValueObject SpannungL2V { get; private set; }

        [Output(DisplayOrder = 15)]
        public DoubleValueObject SpannungL3V { get; private set; }

        [Output(DisplayOrder = 16)]
        public DoubleValueObject LeistungW { get; private set; }

        [Output(DisplayOrder = 17)]
        public DoubleValueObject LeistungsfaktorProzent { get; private set; }

        // ── ENERGIE ──────────────────────────────────────────────────

        [Output(DisplayOrder = 20)]
        public DoubleValueObject GesamtenergieKWh { get; private set; }

        [Output(DisplayOrder = 21)]
        public DoubleValueObject SitzungsenergieKWh { get; private set; }

        [Output(DisplayOrder = 25)]
        public DoubleValueObject MaxLadestromA { get; private set; }

        [Output(DisplayOrder = 26)]
        public IntValueObject Phasen { get; private set; }

        // ── DIAGNOSE ────────────────────────────────────────────────

        [Output(DisplayOrder = 90, IsDefaultShown = true)]
        public BoolValueObject Verbunden { get; private set; }

        [Output(DisplayOrder = 91, IsDefaultShown = true)]
        public BoolValueObject Fehler { get; private set; }

        [Output(DisplayOrder = 92, IsDefaultShown = true)]
        public StringValueObject Diagnose { get; private set; }

        [Output(DisplayOrder = 100, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }

        [Output(DisplayOrder = 101, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }

        [Output(DisplayOrder = 102, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }

        /// <summary>
        /// Creates every parameter, input and output with its default, fills MacAdresse, and
        /// schedules the first licence check. No Modbus connection is made here.
        /// </summary>
        public Node(INodeContext context)
            : base(context)
        {
            typeService = context.GetService<ITypeService>();
            _persistenceService = context.GetService<IPersistenceService>();
            _schedulerService = context.GetService<ISchedulerService>();
            IPAdresse    = typeService.CreateString("STRING", "IP-Adresse", "192.168.1.100");
            Port         = typeService.CreateInt("INTEGER", "Port", 502);
            UnitID       = typeService.CreateInt("INTEGER", "Geräte-ID (Unit)", 255);

            Trigger      = typeService.CreateBool("BINARY", "Trigger", false);

            LadestromSollwertA  = typeService.CreateDouble("NUMBER", "Ladestrom Sollwert (A)", 6.0);
            LadenFreigeben      = typeService.CreateBool("BINARY", "Laden freigeben", true);

            LizenzKey = typeService.CreateString("STRING", "Lizenzschlüssel", "");

            Ladezustand      = typeService.CreateInt("INTEGER", "Ladezustand", 0);
            LadezustandText  = typeService.CreateString("STRING", "Ladezustand Text", "");
            Laedt            = typeService.CreateBool("BINARY", "Lädt", false);

            Kabelstatus  = typeService.CreateInt("INTEGER", "Kabelstatus", 0);
            Fehlercode   = typeService.CreateInt("INTEGER", "Fehlercode", 0);

            StromL1A     = typeService.CreateDouble("NUMBER", "Strom L1 (A)", 0);
            StromL2A     = typeService.CreateDouble("NUMBER", "Strom L2 (A)", 0);
            StromL3A     = typeService.CreateDouble("NUMBER", "Strom L3 (A)", 0);
            SpannungL1V  = typeService.CreateDouble("NUMBER", "Spannung L1 (V)", 0);
            SpannungL2V  = typeService.CreateDouble("NUMBER", "Spannung L2 (V)", 0);
            SpannungL3V  = typeService.CreateDouble("NUMBER", "Spannung L3 (V)", 0);
            LeistungW    = typeService.CreateDouble("NUMBER", "Leistung (W)", 0);
            LeistungsfaktorProzent = typeService.CreateDouble("NUMBER", "Leistungsfaktor (%)", 0);

            GesamtenergieKWh    = typeService.CreateDouble("NUMBER", "Gesamtenergie (kWh)", 0);
            SitzungsenergieKWh  = typeService.CreateDouble("NUMBER", "Sitzungsenergie (kWh)", 0);
            MaxLadestromA       = typeService.CreateDouble("NUMBER", "Max. Ladestrom (A)", 0);
            Phasen              = typeService.CreateInt("INTEGER", "Phasen", 0);

            Verbunden  = typeService.CreateBool("BINARY", "Verbunden", false);
            Fehler     = typeService.CreateBool("BINARY", "Fehler", false);
            Diagnose   = typeService.CreateString("STRING", "Diagnose", "");

            LizenzGueltig = typeService.CreateBool("BINARY", "Lizenz gültig", false);
            MacAdresse    = typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus  = typeService.CreateString("STRING", "Lizenz-Status", "");
            MacAdresse.Value = LicenseValidator.GetMacAddressFormatted();
            LizenzStatus.Value = "Warte auf Prüfung...";

            // Erste Lizenzpruefung ueber den Scheduler; danach plant LizenzTick sich selbst neu ein.
            try
            {
                // The first LizenzTick runs after 5 seconds and then reschedules itself; the
                // returned token is kept in _lizenzToken.
                _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(5), LizenzTick);
            }
            catch
            {
                // Scheduler nicht verfuegbar: Execute() prüft den Key trotzdem bei jedem Lauf.
            }
        }

        public override void Execute()
        {
            // Runs before anything else, so a key or trial state that changed since the last run
            // takes effect in this run.
            AktualisiereLizenzUndStatus();

            if (!_isLicensed)
            {
                // Ohne Lizenz bzw. Testzeitraum keine Kommunikation mit der Wallbox.
                Verbunden.Value = false;
                return;
            }

            // WasSet marks an input written since the last run. The setpoint and enable changes
            // also need HasValue, so a set-but-empty input triggers no write.
            bool triggerChanged = Trigger.WasSet;
            bool sollChanged    = LadestromSollwertA.WasSet && LadestromSollwertA.HasValue;
            bool freigabeChanged= LadenFreigeben.WasSet && LadenFreigeben.HasValue;

            // Erst-Init nach dem Start erzwingt einen Write, auch wenn kein Eingang gesetzt wurde.
            if (!triggerChanged && !sollChanged && !freigabeChanged && !_erstInitNoetig)
                return;

            // A new client is created on every run and disconnected in the finally block, so no
            // connection is kept between runs.
            var client = new ModbusClient();
            try
            {
                client.ConnectionTimeout = LESE_TIMEOUT_MS;
                client.UnitIdentifier = (byte)UnitID.Value;
                client.Connect(IPAdresse.Value, Port.Value);

                // Connect can return without throwing but still leave the client unconnected; this
                // case is treated as a failed run and counts towards the reset threshold.
                if (!client.Connected)
                {
                    Verbunden.Value = false;
                    Fehler.Value = true;
                    Diagnose.Value = "Connect fehlgeschlagen";
                    _fehlerZaehler++;
                    if (_fehlerZaehler >= FEHLER_SCHWELLE)
                        ResetAusgaenge();
                    return;
                }

                // A successful connection clears the error state and the debounce counter, even if
                // a later write or read fails in this run.
                Verbunden.Value = true;
                Fehler.Value = false;
                _fehlerZaehler = 0;

                // Erst-Init: schreibt einmalig nach dem Start den konfigurierten Sollstrom und
                // die Freigabe auf die Wallbox, unabhaengig von Input-Aenderungen.
                if (_erstInitNoetig)
                {
                    // Falls back to 6.0 A when the input has no value; 6.4 A becomes 6400 mA and
                    // 16 A becomes 16000 mA, before clamping.
                    int initMa = (int)Math.Round((LadestromSollwertA.HasValue ? LadestromSollwertA.Value : 6.0) * 1000.0);
                    if (initMa < STROM_MIN_MA) initMa = STROM_MIN_MA;
                    if (initMa > STROM_MAX_MA) initMa = STROM_MAX_MA;
                    client.WriteSingleRegister(W_SET_STROM, initMa);

                    // Defaults to enabled when LadenFreigeben has no value.
                    bool initFreigabe = LadenFreigeben.HasValue ? LadenFreigeben.Value : true;
                    client.WriteSingleRegister(W_FREIGABE, initFreigabe ? 1 : 0);

                    // Cleared only after both writes succeeded; if one throws, the catch block
                    // leaves it true and the next run tries again.
                    _erstInitNoetig = false;
                }

                // Sollstrom geaendert => zuerst die Wallbox steuern.
                if (sollChanged)
                {
                    // Runs after the initial write, so when both apply in one run the changed
                    // setpoint is written last and wins; rounding turns 10.0004 A into 10000 mA.
                    int mA = (int)Math.Round(LadestromSollwertA.Value * 1000.0);
                    if (mA < STROM_MIN_MA) mA = STROM_MIN_MA;
                    if (mA > STROM_MAX_MA) mA = STROM_MAX_MA;
                    client.WriteSingleRegister(W_SET_STROM, mA);
                }
                if (freigabeChanged)
                {
                    client.WriteSingleRegister(W_FREIGABE, LadenFreigeben.Value ? 1 : 0);
                }

                // Trigger gezogen => alle Status-/Messwerte lesen.
                if (triggerChanged)
                {
                    // Reading happens only on a Trigger event; setpoint or enable changes alone do
                    // not refresh the measured outputs.
                    LeseAlle(client);
                }

                // Set only when every write and read in this run finished without an exception.
                Diagnose.Value = "OK";
            }
            catch (Exception ex)
            {
                // Any exception from connecting, writing or reading lands here; its message
                // becomes the diagnostic text and counts towards the reset threshold.
                Verbunden.Value = false;
                Fehler.Value = true;
                Diagnose.Value = ex.Message;
                _fehlerZaehler++;
                if (_fehlerZaehler >= FEHLER_SCHWELLE)
                    ResetAusgaenge();
            }
            finally
            {
                // The disconnect is wrapped on its own so that a failure while closing cannot
                // replace the result or exception of the main block.
                try { if (client.Connected) client.Disconnect(); } catch { }
            }
        }

        /// <summary>
        /// Alle Statusregister als Holding Registers (FC03) lesen und skalieren:
        ///   Strom mA /1000, Leistung mW /1000, Spannung V flat,
        ///   Leistungsfaktor % x10 /10, Energie Wh x10000 /10000.
        /// </summary>
        private void LeseAlle(ModbusClient client)
        {
            // Status U32
            long status = LeseU32(client, R_LADEZUSTAND);
            // The charging state is mapped three ways: as the raw number, as text via
            // KebaStatusText, and as a bool that is true only for state 3.
            Ladezustand.Value    = (int)status;
            LadezustandText.Value= KebaStatusText((int)status);
            Laedt.Value          = (status == 3);   // 3 = lädt

            Kabelstatus.Value = (int)LeseU32(client, R_KABELSTATUS);
            Fehlercode.Value  = (int)LeseU32(client, R_FEHLERCODE);

            // Strom in mA -> A
            StromL1A.Value = Math.Round(LeseU32(client, R_STROM_L1) / 1000.0, 3);
            StromL2A.Value = Math.Round(LeseU32(client, R_STROM_L2) / 1000.0, 3);
            StromL3A.Value = Math.Round(LeseU32(client, R_STROM_L3) / 1000.0, 3);

            // The register value is divided by 1000 and rounded to one decimal, so a raw 11000000
            // becomes 11000.0 W.
            LeistungW.Value = Math.Round(LeseU32(client, R_LEISTUNG) / 1000.0, 1);

            // Voltages are used as read, with no scaling, so a raw 230 is shown as 230 V.
            SpannungL1V.Value = LeseU32(client, R_SPANNUNG_L1);
            SpannungL2V.Value = LeseU32(client, R_SPANNUNG_L2);
            SpannungL3V.Value = LeseU32(client, R_SPANNUNG_L3);

            // Divided by 10, so a raw 985 becomes 98.5 %.
            LeistungsfaktorProzent.Value = Math.Round(LeseU32(client, R_LEISTUNGSFAKT) / 10.0, 1);

            // Divided by 10000 and rounded to three decimals, so a raw 123456 becomes 12.346 kWh.
            GesamtenergieKWh.Value   = Math.Round(LeseU32(client, R_ENERGIE_GES)  / 10000.0, 3);
            SitzungsenergieKWh.Value = Math.Round(LeseU32(client, R_ENERGIE_SESS)  / 10000.0, 3);

            // The register holds mA, so a raw 32000 becomes 32.0 A.
            MaxLadestromA.Value = Math.Round(LeseU32(client, R_MAX_STROM) / 1000.0, 1);
            Phasen.Value        = (int)LeseU32(client, R_PHASEN);
        }

        private long LeseU32(ModbusClient client, int adresse)
        {
            // Reads two 16-bit registers in one FC03 request; a failed read throws, and the
            // exception reaches the catch block in Execute.
            int[] w = client.ReadHoldingRegisters(adresse, 2);
            // Masking with 0xFFFF keeps each word as an unsigned 16-bit value, even when the
            // library returns it as a negative int.
            long hi = w[0] & 0xFFFF;
            long lo = w[1] & 0xFFFF;
            // The first word is the high half: words 0x0001 and 0x0002 give 65538.
            return (hi << 16) | lo;
        }

        /// <summary>
        /// Turns the documented states 0 to 5 into display text; any other value is returned as
        /// "Unbekannt (n)" so the raw number stays visible.
        /// </summary>
        private static string KebaStatusText(int status)
        {
            switch (status)
            {
                case 0:  return "Start";
                case 1:  return "Nicht bereit / kein Fahrzeug";
                case 2:  return "Bereit – wartet auf Fahrzeug";
                case 3:  return "Lädt";
                case 4:  return "Fehler";
                case 5:  return "Unterbrochen (Temperatur/Suspend)";
                default: return "Unbekannt (" + status + ")";
            }
        }

        /// <summary>Alle Ausgänge bei wiederholtem Lesefehler zurücksetzen (verhindert stale Werte).</summary>
        private void ResetAusgaenge()
        {
            // Only the measured outputs are zeroed. Verbunden, Fehler, Diagnose and the licence
            // outputs keep the values the calling run set.
            Ladezustand.Value = 0;
            LadezustandText.Value = "";
            Laedt.Value = false;
            Kabelstatus.Value = 0;
            Fehlercode.Value = 0;
            StromL1A.Value = 0;
            StromL2A.Value = 0;
            StromL3A.Value = 0;
            SpannungL1V.Value = 0;
            SpannungL2V.Value = 0;
            SpannungL3V.Value = 0;
            LeistungW.Value = 0;
            LeistungsfaktorProzent.Value = 0;
            GesamtenergieKWh.Value = 0;
            SitzungsenergieKWh.Value = 0;
            MaxLadestromA.Value = 0;
            Phasen.Value = 0;
        }

        // ── Lizenz & Trial ───────────────────────────────────────────────────

        /// <summary>Periodischer Scheduler-Lauf: prueft Lizenz/Trial unabhaengig vom Trigger.</summary>
        private void LizenzTick()
        {
            // If the check throws, the finally block still schedules the next run, and the
            // exception then leaves LizenzTick.
            try { AktualisiereLizenzUndStatus(); }
            finally
            {
                try { _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(LIZENZ_RETRY_SEK), LizenzTick); }
                catch { }
            }
        }

        /// <summary>
        /// Prueft den Lizenzschluessel (bei Aenderung, beim ersten Lauf, und solange ungueltig
        /// hoechstens alle LIZENZ_RETRY_SEK) und berechnet den daraus folgenden Status.
        /// Ohne gueltigen Key gilt ein 12h-Testzeitraum ab dem ersten Start.
        /// </summary>
        private void AktualisiereLizenzUndStatus()
        {
            // A key counts as present only when it has a value that is not blank.
            bool hasKey = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);
            // Ein vorhandener, noch ungueltiger Key wird auch ohne erneutes Setzen
            // alle 60 Sekunden nochmals geprueft.
            bool keyRetry = !_keyGueltig && hasKey && (DateTime.Now - _letzteLizenzPruefung).TotalSeconds >= LIZENZ_RETRY_SEK;
            // The key is validated when the input was just set, on the very first call, or when a
            // present but invalid key has waited 60 seconds; a key found valid is checked again
            // only when the input is set.
            if (LizenzKey.WasSet || _lizenzNochNiePrueft || keyRetry)
            {
                _lizenzNochNiePrueft = false;
                _letzteLizenzPruefung = DateTime.Now;
                string key = LizenzKey.HasValue ? LizenzKey.Value : "";
                _keyGueltig = LicenseValidator.IsValidLicenseKey(key);
            }

            bool imTestzeitraum = IstImTestzeitraum();

            // Either a valid key or a running trial is enough to let Execute talk to the wallbox.
            _isLicensed = _keyGueltig || imTestzeitraum;
            LizenzGueltig.Value = _isLicensed;

            if (_keyGueltig)
            {
                LizenzStatus.Value = "Lizenz gültig";
            }
            else if (imTestzeitraum)
            {
                // Remaining hours are rounded up: a start 2.5 hours ago leaves 9.5, shown as 10 h.
                // Values below zero are clamped to 0.
                double verbleibendeStunden = TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours;
                int verbleibend = (int)Math.Ceiling(verbleibendeStunden);
                if (verbleibend < 0) verbleibend = 0;
                LizenzStatus.Value = "Testzeitraum – noch " + verbleibend + " h";
            }
            else
            {
                // Trial abgelaufen, kein (oder falscher) Key.
                bool hatKey = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);
                // Tells apart an expired trial with a wrong key from an expired trial with no key
                // at all.
                LizenzStatus.Value = hatKey ? "Ungültige Lizenz" : "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
            }
        }

        /// <summary>Liest den Zeitstempel des ersten Starts aus der Persistenz (beim ersten Aufruf
        /// wird er angelegt) und prueft, ob der 12h-Testzeitraum noch laeuft.</summary>
        private bool IstImTestzeitraum()
        {
            // The timestamp is loaded from persistence only once per node instance and then cached
            // in _ersterStart.
            if (!_ersterStartGeladen)
            {
                string gespeichert = GetPersistString("ErsterStart");
                DateTime t;
                if (string.IsNullOrEmpty(gespeichert)
                    || !DateTime.TryParse(gespeichert, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                {
                    t = DateTime.Now;
                    // When nothing is stored or the stored text does not parse, the current time
                    // becomes the first start and is saved in round-trip "o" format, which the
                    // TryParse above reads back with RoundtripKind.
                    SetPersistString("ErsterStart", t.ToString("o"));
                }
                _ersterStart = t;
                _ersterStartGeladen = true;
            }
            // For example, a node first started 11.9 hours ago is still in its trial, while one
            // started 12 hours ago is not.
            return (DateTime.Now - _ersterStart).TotalHours < TRIAL_STUNDEN;
        }

        /// <summary>
        /// Stores an empty string instead of null. Writes are skipped when no persistence service
        /// exists, and only CommunicationException is swallowed.
        /// </summary>
        private void SetPersistString(string key, string value)
        {
            try
            {
                if (_persistenceService != null)
                    _persistenceService.SetValue(this, key, value ?? "");
            }
            catch (global::LogicModule.ObjectModel.CommunicationException) { }
        }

        /// <summary>
        /// Returns an empty string when there is no service, when the stored value is null, or on a
        /// CommunicationException; IstImTestzeitraum reads each of these cases as nothing stored.
        /// </summary>
        private string GetPersistString(string key)
        {
            try
            {
                if (_persistenceService != null)
                    return _persistenceService.GetValue(this, key) ?? "";
            }
            catch (global::LogicModule.ObjectModel.CommunicationException) { }
            return "";
        }
    }
}
