// Stand-in for the xBIM toolkit: the IFC4 interfaces (Xbim.Ifc4.Interfaces) and measure values the worker reads.
using Xbim.Common;

namespace Xbim.Ifc4.MeasureResource
{
    public readonly struct IfcLabel
    {
        private readonly string _value;
        public IfcLabel(string value) { _value = value; }
        public override string ToString() => _value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.UtilityResource
{
    public readonly struct IfcGloballyUniqueId
    {
        private readonly string _value;
        public IfcGloballyUniqueId(string value) { _value = value; }
        public override string ToString() => _value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.Interfaces
{
    using Xbim.Ifc4.MeasureResource;
    using Xbim.Ifc4.UtilityResource;

    /// <summary>
    /// IFC4's IfcRoot also carries OwnerHistory and Description, but this stub declares only
    /// GlobalId and Name, so code that reads the other two will not compile against it.
    /// </summary>
    public interface IIfcRoot : IPersistEntity
    {
        IfcGloballyUniqueId GlobalId { get; }
        IfcLabel? Name { get; }
    }

    public interface IIfcProduct : IIfcRoot
    {
        IIfcObjectPlacement? ObjectPlacement { get; }
        IIfcProductRepresentation? Representation { get; }
    }

    public interface IIfcElement : IIfcProduct { }

    public interface IIfcObjectPlacement : IPersistEntity { }

    public interface IIfcProductRepresentation : IPersistEntity
    {
        IItemSet<IIfcRepresentation> Representations { get; }
    }

    public interface IIfcRepresentation : IPersistEntity
    {
        IfcLabel? RepresentationIdentifier { get; }
        IfcLabel? RepresentationType { get; }
        IItemSet<IIfcRepresentationItem> Items { get; }
    }

    public interface IIfcRepresentationItem : IPersistEntity { }

    public interface IIfcGeometricRepresentationItem : IIfcRepresentationItem { }

    public interface IIfcBooleanOperand { }

    public interface IIfcCsgSelect { }

    public interface IIfcBooleanResult : IIfcGeometricRepresentationItem, IIfcBooleanOperand, IIfcCsgSelect
    {
        IIfcBooleanOperand FirstOperand { get; }
        IIfcBooleanOperand SecondOperand { get; }
    }

    public interface IIfcCsgSolid : IIfcGeometricRepresentationItem
    {
        IIfcCsgSelect TreeRootExpression { get; }
    }

    public interface IIfcGeometricSet : IIfcGeometricRepresentationItem { }

    public interface IIfcAxis2Placement : IPersistEntity { }

    public interface IIfcCartesianTransformationOperator : IIfcGeometricRepresentationItem { }

    public interface IIfcRepresentationMap : IPersistEntity
    {
        IIfcAxis2Placement MappingOrigin { get; }
        IIfcRepresentation MappedRepresentation { get; }
    }

    public interface IIfcMappedItem : IIfcRepresentationItem
    {
        IIfcRepresentationMap MappingSource { get; }
        IIfcCartesianTransformationOperator MappingTarget { get; }
    }

    public interface IIfcRelVoidsElement : IPersistEntity
    {
        IIfcElement RelatingBuildingElement { get; }
    }

    public interface IIfcRelProjectsElement : IPersistEntity
    {
        IIfcElement RelatingElement { get; }
    }
}
