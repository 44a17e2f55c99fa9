// Stand-in for the Gira X1 logic engine's SDK (LogicModule.ObjectModel): only the members the nodes call.
namespace LogicModule.ObjectModel
{
    using System;

    public interface INodeContext
    {
        T GetService<T>();
    }

    public interface ILogicNode
    {
        void Execute();
    }

    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner) : base(message, inner) { }
    }

    public interface IPersistenceService
    {
        string GetValue(ILogicNode node, string key);
        void SetValue(ILogicNode node, string key, string value);
    }

    public interface ISchedulerService
    {
        SchedulerToken InvokeIn(TimeSpan delay, Action action);
    }

    /// <summary>Steht fuer einen eingeplanten Aufruf; haelt dessen Timer am Leben.</summary>
    public class SchedulerToken
    {
        internal SchedulerToken(IDisposable timer) { Timer = timer; }

        internal IDisposable Timer { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
        public bool IsInput { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }
}
