// Stand-in for the Gira X1 logic engine's SDK (LogicModule.ObjectModel.TypeSystem): only the members the nodes call.
namespace LogicModule.ObjectModel.TypeSystem
{
    public interface ITypeService
    {
        StringValueObject CreateString(string type, string name, string defaultValue);
        IntValueObject CreateInt(string type, string name, int defaultValue);
        BoolValueObject CreateBool(string type, string name, bool defaultValue);
        DoubleValueObject CreateDouble(string type, string name, double defaultValue);
    }

    /// <summary>Ein Ein- oder Ausgang eines Knotens: haelt seinen Wert und merkt sich, ob er seit dem letzten Lauf gesetzt wurde.</summary>
    public abstract class ValueObject
    {
        public bool HasValue { get; protected set; }
        public bool WasSet { get; protected set; }

        /// <summary>Vom Host nach jedem Lauf des Knotens aufgerufen.</summary>
        internal void ClearWasSet() { WasSet = false; }
    }

    public abstract class ValueObject<T> : ValueObject
    {
        private T _value;

        protected ValueObject(T defaultValue)
        {
            _value = defaultValue;
            HasValue = true;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                HasValue = true;
                WasSet = true;
            }
        }
    }

    public class StringValueObject : ValueObject<string>
    {
        public StringValueObject(string defaultValue) : base(defaultValue) { }
    }

    public class IntValueObject : ValueObject<int>
    {
        public IntValueObject(int defaultValue) : base(defaultValue) { }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(bool defaultValue) : base(defaultValue) { }
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject(double defaultValue) : base(defaultValue) { }
    }
}
