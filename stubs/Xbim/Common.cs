// Stand-in for the xBIM toolkit: Xbim.Common (entities, item sets, model, progress delegate).
using Xbim.Common.Metadata;

namespace Xbim.Common
{
    public delegate void ReportProgressDelegate(int percentProgress, object userState);

    public interface IPersistEntity
    {
        int EntityLabel { get; }
        ExpressType ExpressType { get; }
    }

    public interface IItemSet<out T> : IReadOnlyList<T>
    {
    }

    public interface IModelFactors
    {
        double OneMilliMeter { get; }
        double Precision { get; }
        double DeflectionTolerance { get; }
        double DeflectionAngle { get; }
    }

    /// <summary>
    /// Instances is a plain read-only list here, whereas xBIM's IModel exposes an IEntityCollection
    /// with typed lookups.
    /// </summary>
    public interface IModel
    {
        IReadOnlyList<IPersistEntity> Instances { get; }
        IModelFactors ModelFactors { get; }
    }

    internal sealed class ItemSet<T> : List<T>, IItemSet<T>
    {
        public ItemSet(IEnumerable<T> items) : base(items) { }
    }
}

namespace Xbim.Common.Metadata
{
    public sealed class ExpressType
    {
        internal ExpressType(string name, short typeId) { Name = name; TypeId = typeId; }
        public string Name { get; }
        internal short TypeId { get; }
    }
}
