// Stand-in for the Gira X1 logic engine (the host that loads the nodes): serves the SDK's services
// to a node and runs it as the engine does.
namespace LogicModule.Host
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using LogicModule.ObjectModel;
    using LogicModule.ObjectModel.TypeSystem;

    public class NodeHost : INodeContext, ITypeService, IPersistenceService, ISchedulerService
    {
        // Knoten-Code laeuft wie in der Logik-Engine nie gleichzeitig: Execute und Scheduler-Aufrufe teilen diese Sperre.
        private readonly object _sync = new object();
        private readonly string _persistenzDatei;

        /// <param name="persistenzDatei">Datei, in der die Persistenz jedes Knotens seine Schluessel/Wert-Paare haelt.</param>
        public NodeHost(string persistenzDatei)
        {
            _persistenzDatei = persistenzDatei;
        }

        public T GetService<T>()
        {
            return (T)(object)this;
        }

        /// <summary>Ein Lauf wie in der Engine: Execute(), danach WasSet an jedem Wertobjekt des Knotens loeschen.</summary>
        public void Run(ILogicNode node)
        {
            lock (_sync)
            {
                try { node.Execute(); }
                finally
                {
                    foreach (var property in node.GetType().GetProperties())
                        (property.GetValue(node) as ValueObject)?.ClearWasSet();
                }
            }
        }

        // ── ITypeService ─────────────────────────────────────────────────

        public StringValueObject CreateString(string type, string name, string defaultValue) { return new StringValueObject(defaultValue); }
        public IntValueObject CreateInt(string type, string name, int defaultValue) { return new IntValueObject(defaultValue); }
        public BoolValueObject CreateBool(string type, string name, bool defaultValue) { return new BoolValueObject(defaultValue); }
        public DoubleValueObject CreateDouble(string type, string name, double defaultValue) { return new DoubleValueObject(defaultValue); }

        // ── IPersistenceService: eine Zeile "Knotentyp<TAB>Schluessel<TAB>Wert" je Paar ──

        public string GetValue(ILogicNode node, string key)
        {
            string value;
            return LesePersistenz().TryGetValue(PersistenzSchluessel(node, key), out value) ? value : null;
        }

        public void SetValue(ILogicNode node, string key, string value)
        {
            lock (_sync)
            {
                var eintraege = LesePersistenz();
                eintraege[PersistenzSchluessel(node, key)] = value;
                try { File.WriteAllLines(_persistenzDatei, eintraege.Select(e => e.Key + "\t" + e.Value)); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new CommunicationException("Persistenz nicht schreibbar: " + ex.Message, ex);
                }
            }
        }

        private static string PersistenzSchluessel(ILogicNode node, string key)
        {
            return node.GetType().FullName + "\t" + key;
        }

        private Dictionary<string, string> LesePersistenz()
        {
            var eintraege = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(_persistenzDatei))
                    return eintraege;
                foreach (string zeile in File.ReadAllLines(_persistenzDatei))
                {
                    int trenner = zeile.IndexOf('\t', zeile.IndexOf('\t') + 1);
                    if (trenner > 0)
                        eintraege[zeile.Substring(0, trenner)] = zeile.Substring(trenner + 1);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new CommunicationException("Persistenz nicht lesbar: " + ex.Message, ex);
            }
            return eintraege;
        }

        // ── ISchedulerService ────────────────────────────────────────────

        public SchedulerToken InvokeIn(TimeSpan delay, Action action)
        {
            var timer = new Timer(_ => { lock (_sync) action(); }, null, delay, Timeout.InfiniteTimeSpan);
            return new SchedulerToken(timer);
        }
    }
}
