// Stand-in for the Gira X1 logic engine's SDK (LogicModule.Nodes.Helpers): only the members the nodes call.
namespace LogicModule.Nodes.Helpers
{
    using LogicModule.ObjectModel;

    public abstract class LogicNodeBase : ILogicNode
    {
        protected LogicNodeBase(INodeContext context) { }

        public abstract void Execute();
    }
}
