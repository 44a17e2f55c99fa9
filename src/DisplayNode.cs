/*
 * Sends a text as a UDP display command to a device, gated by a license check with a 12-hour
 * trial. Each Execute first refreshes the license state through AktualisiereLizenzUndStatus. Then,
 * only if licensed and Text was set, SendeText builds the command, sends one datagram, and reports
 * success or the exception message on the outputs. LizenzTick reruns the same refresh 5 seconds
 * after construction and then every 60 seconds, so the status outputs change without input
 * activity. The trial start time is read once from persistence, or stored on first use, and all
 * later trial checks share it.
 */
namespace evrelia.Logic.KEBA
{
    using LogicModule.ObjectModel;
    using LogicModule.ObjectModel.TypeSystem;
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Globalization;
    using Licensing;

    public class DisplayNode : LogicModule.Nodes.Helpers.LogicNodeBase
    {
        // Dienste
        private readonly ITypeService typeService;
        private readonly IPersistenceService _persistenceService;
        private readonly ISchedulerService _schedulerService;

        // Konstanten
        private const int KEBA_UDP_PORT = 7090; // KeContactP30-UDP-Port
        /// <summary>
        /// Longer texts are cut before sending: a 30-character text sends only its first 23
        /// characters.
        /// </summary>
        private const int TEXT_MAX_LAENGE = 23; // KeContactP30

        // Lizenz
        private bool _isLicensed;
        /// <summary>
        /// Result of the last key validation, kept between calls; it is recomputed only when
        /// LizenzKey is set, on the first refresh, or every 60 seconds while an entered key is
        /// still invalid.
        /// </summary>
        private bool _keyGueltig;
        /// <summary>
        /// Serves both as the scheduler period of LizenzTick and as the minimum gap between
        /// re-checks of an invalid key.
        /// </summary>
        private const double LIZENZ_RETRY_SEK = 60.0;
        private bool _lizenzNochNiePrueft = true;
        /// <summary>
        /// MinValue makes the first interval comparison pass at once.
        /// </summary>
        private DateTime _letzteLizenzPruefung = DateTime.MinValue;
        private SchedulerToken _lizenzToken;

        // Testzeitraum
        private const double TRIAL_STUNDEN = 12.0;
        private DateTime _ersterStart = DateTime.MinValue;
        /// <summary>
        /// Until this is true, _ersterStart is meaningless; IstImTestzeitraum fills both on its
        /// first call.
        /// </summary>
        private bool _ersterStartGeladen;

        // ===============================================
        // PARAMETER
        // ===============================================

        [Parameter(DisplayOrder = 1, IsDefaultShown = true)]
        public StringValueObject IPAdresse { get; private set; }

        [Parameter(DisplayOrder = 2, IsDefaultShown = false)]
        public IntValueObject Port { get; private set; }

        [Parameter(DisplayOrder = 3, IsDefaultShown = true)]
        public IntValueObject AnzeigedauerMinSek { get; private set; }

        [Parameter(DisplayOrder = 4, IsDefaultShown = true)]
        public IntValueObject AnzeigedauerMaxSek { get; private set; }

        // ===============================================
        // INPUTS
        // ===============================================

        [Input(DisplayOrder = 5, IsInput = true)]
        public StringValueObject Text { get; private set; }

        [Input(DisplayOrder = 6, IsInput = false, IsDefaultShown = true)]
        public StringValueObject LizenzKey { get; private set; }

        // ===============================================
        // OUTPUTS
        // ===============================================

        [Output(DisplayOrder = 1, IsDefaultShown = true)]
        public BoolValueObject Gesendet { get; private set; }

        [Output(DisplayOrder = 2, IsDefaultShown = true)]
        public StringValueObject GesendeterText { get; private set; }

        [Output(DisplayOrder = 90, IsDefaultShown = true)]
        public BoolValueObject Fehler { get; private set; }

        [Output(DisplayOrder = 91, IsDefaultShown = true)]
        public StringValueObject Diagnose { get; private set; }

        [Output(DisplayOrder = 100, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }

        [Output(DisplayOrder = 101, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }

        [Output(DisplayOrder = 102, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }

        public DisplayNode(LogicModule.ObjectModel.INodeContext context)
            : base(context)
        {
            typeService = context.GetService<ITypeService>();
            _persistenceService = context.GetService<IPersistenceService>();
            _schedulerService = context.GetService<ISchedulerService>();

            IPAdresse = typeService.CreateString("STRING", "IP-Adresse", "192.168.1.100");
            Port = typeService.CreateInt("INTEGER", "Port", KEBA_UDP_PORT);
            AnzeigedauerMinSek = typeService.CreateInt("INTEGER", "Anzeigedauer min (s)", 0);
            AnzeigedauerMaxSek = typeService.CreateInt("INTEGER", "Anzeigedauer max (s)", 0);
            Text = typeService.CreateString("STRING", "Text", "");
            LizenzKey = typeService.CreateString("STRING", "Lizenzschlüssel", "");
            Gesendet = typeService.CreateBool("BINARY", "Gesendet", false);
            GesendeterText = typeService.CreateString("STRING", "Gesendeter Text", "");
            Fehler = typeService.CreateBool("BINARY", "Fehler", false);
            Diagnose = typeService.CreateString("STRING", "Diagnose", "");
            LizenzGueltig = typeService.CreateBool("BINARY", "Lizenz gültig", false);
            MacAdresse = typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = typeService.CreateString("STRING", "Lizenz-Status", "");

            // Lizenzschlüssel ist an die MAC-Adresse gebunden.
            MacAdresse.Value = LicenseValidator.GetMacAddressFormatted();
            LizenzStatus.Value = "Warte auf Prüfung...";

            // If scheduling throws, no periodic refresh runs and the license outputs only change
            // when Execute runs.
            try { _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(5), LizenzTick); }
            catch { /* kein Scheduler */ }
        }

        public override void Execute()
        {
            // The refresh runs before sending, so a key entered in the same cycle takes effect
            // immediately.
            AktualisiereLizenzUndStatus();

            if (!_isLicensed)
            {
                // Lizenz ungültig/abgelaufen: keine Ausgabe
                return;
            }

            // Sends only when Text was set for this Execute, so changes on other inputs such as
            // LizenzKey do not resend the old text.
            if (!Text.WasSet || !Text.HasValue)
            {
                return;
            }

            SendeText(Text.Value ?? "");
        }

        // ===============================================
        // SENDEN (sofort pro Execute)
        // ===============================================

        private void SendeText(string rohtext)
        {
            // Maximal 23 Zeichen, Leerzeichen durch '$' ersetzen (KeContactP30-Vorgabe)
            string gekuerzt = rohtext.Length > TEXT_MAX_LAENGE ? rohtext.Substring(0, TEXT_MAX_LAENGE) : rohtext;
            // Replacement happens after truncation, so the length stays at most 23; "Hallo Welt"
            // becomes "Hallo$Welt".
            string uebersetzt = gekuerzt.Replace(' ', '$');

            // Missing durations count as 0.
            int min = AnzeigedauerMinSek.HasValue ? AnzeigedauerMinSek.Value : 0;
            int max = AnzeigedauerMaxSek.HasValue ? AnzeigedauerMaxSek.Value : 0;
            // negative Zeiten auf 0
            if (min < 0) min = 0;
            if (max < 0) max = 0;
            // Obergrenze
            if (min > 3600) min = 3600;
            if (max > 3600) max = 3600;
            // max kleiner als min wird auf min angehoben
            if (max > 0 && max < min) max = min;

            // Prioritaet: 1 bei gesetzter Anzeigezeit (min/max > 0), sonst 0.
            int prioritaet = (min > 0 || max > 0) ? 1 : 0;

            // Kommando (KeContactP30-Vorgabe)
            string kommando = "display " + prioritaet.ToString() + " " + min.ToString() + " " + max.ToString() + " 0 " + uebersetzt;

            string ip = IPAdresse.HasValue ? IPAdresse.Value : "";
            int port = Port.HasValue ? Port.Value : KEBA_UDP_PORT;

            // A blank IP sets Fehler and returns without sending; GesendeterText keeps its
            // previous value.
            if (string.IsNullOrWhiteSpace(ip))
            {
                Fehler.Value = true;
                Diagnose.Value = "Keine IP-Adresse";
                Gesendet.Value = false;
                return;
            }

            UdpClient client = null;
            try
            {
                // Encoding.ASCII turns non-ASCII characters such as umlauts into '?'.
                byte[] payload = Encoding.ASCII.GetBytes(kommando);
                // A new client is created for each send and closed in finally. Success only means
                // the datagram was handed to the socket, because no reply is read.
                client = new UdpClient();
                client.Send(payload, payload.Length, ip, port);

                Gesendet.Value = true;
                // Reports the truncated text before the '$' substitution.
                GesendeterText.Value = gekuerzt;
                Fehler.Value = false;
                Diagnose.Value = "OK";
            }
            catch (System.Exception ex)
            {
                Fehler.Value = true;
                // Socket or host-resolution errors surface as their exception message.
                Diagnose.Value = ex.Message;
                Gesendet.Value = false;
            }
            finally
            {
                // Errors from Close are swallowed so they cannot overwrite the result outputs set
                // above.
                try { client?.Close(); } catch { }
            }
        }

        // ===============================================
        // LIZENZ-PRÜFUNG (Startup + wiederholend)
        // ===============================================

        private void LizenzTick()
        {
            // The finally block reschedules even if the refresh throws, keeping the loop alive; if
            // rescheduling itself fails, the loop stops.
            try { AktualisiereLizenzUndStatus(); }
            finally
            {
                try { _lizenzToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(LIZENZ_RETRY_SEK), LizenzTick); }
                catch { }
            }
        }

        private void AktualisiereLizenzUndStatus()
        {
            bool keyEingegeben = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);
            // With an invalid key entered, this allows revalidation at most once per 60 seconds; a
            // valid key is not rechecked unless the input is set again.
            bool pruefeNeu = !_keyGueltig && keyEingegeben &&
                             (DateTime.Now - _letzteLizenzPruefung) >= TimeSpan.FromSeconds(LIZENZ_RETRY_SEK);
            if (LizenzKey.WasSet || _lizenzNochNiePrueft || pruefeNeu)
            {
                _lizenzNochNiePrueft = false;
                // The timestamp is taken before validation, so a slow or throwing validator is
                // still rate-limited.
                _letzteLizenzPruefung = DateTime.Now;

                string eingetragen = LizenzKey.HasValue ? LizenzKey.Value : "";
                _keyGueltig = LicenseValidator.IsValidLicenseKey(eingetragen);
            }

            // The trial is checked on every call, even with a valid key, so the first call always
            // loads or stores the first-start time.
            bool imTestzeitraum = IstImTestzeitraum();
            _isLicensed = _keyGueltig || imTestzeitraum;
            LizenzGueltig.Value = _isLicensed;

            if (_keyGueltig)
            {
                LizenzStatus.Value = "Lizenz gültig";
            }
            else if (imTestzeitraum)
            {
                // Remaining hours are rounded up: after 2.5 hours, 9.5 remains and "noch 10 h" is
                // shown.
                int rest = (int)Math.Ceiling(TRIAL_STUNDEN - (DateTime.Now - _ersterStart).TotalHours);
                if (rest < 0) rest = 0;
                LizenzStatus.Value = "Testzeitraum – noch " + rest.ToString() + " h";
            }
            else
            {
                // Separates an empty key from a key that failed validation, for the status text.
                bool keyNochAnwesend = !string.IsNullOrWhiteSpace(LizenzKey.HasValue ? LizenzKey.Value : "");
                if (!keyNochAnwesend)
                {
                    // Testzeitraum vorbei, kein Schluessel eingetragen
                    LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
                }
                else
                {
                    LizenzStatus.Value = "Ungültige Lizenz";
                }
            }
        }
        private bool IstImTestzeitraum()
        {
            if (!_ersterStartGeladen)
            {
                // Ersten Start aus der Persistenz laden, sonst jetzt setzen und speichern.
                string gespeichert = GetPersistString("ErsterStart_Display");
                DateTime start;
                // A missing or unparsable stored value restarts the trial at the current time and
                // overwrites the stored value; the "o" round-trip format matches the RoundtripKind
                // parse.
                if (string.IsNullOrEmpty(gespeichert) ||
                    !DateTime.TryParse(gespeichert, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out start))
                {
                    start = DateTime.Now;
                    SetPersistString("ErsterStart_Display", start.ToString("o"));
                }
                _ersterStart = start;
                _ersterStartGeladen = true;
            }
            // Example: a start 11 hours ago gives true, and 12 hours or more gives false.
            return (DateTime.Now - _ersterStart) < TimeSpan.FromHours(TRIAL_STUNDEN);
        }
        private void SetPersistString(string key, string value)
        {
            // Only CommunicationException is swallowed; with no persistence service nothing is
            // stored, so each new instance starts its own trial.
            try { _persistenceService?.SetValue((LogicModule.ObjectModel.ILogicNode)this, key, value ?? ""); }
            catch (LogicModule.ObjectModel.CommunicationException) { }
        }
        private string GetPersistString(string key)
        {
            // Returns "" when there is no service, the value is null, or a CommunicationException
            // occurs; IstImTestzeitraum treats all three as no stored start.
            try { return _persistenceService?.GetValue((LogicModule.ObjectModel.ILogicNode)this, key) ?? ""; }
            catch (LogicModule.ObjectModel.CommunicationException) { return ""; }
        }
    }
}
