// Stand-in for the xBIM toolkit: the entity layer over the STEP records (only the IFC entities the worker and the mesher read).
using Xbim.Common;
using Xbim.Common.Metadata;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc
{
    /// <summary>One "#n = NAME(...)" record with typed access to its attributes.</summary>
    internal class Entity : IPersistEntity
    {
        private readonly StepRecord _record;

        public Entity(IfcStore model, StepRecord record, ExpressType type)
        {
            Model = model;
            _record = record;
            ExpressType = type;
        }

        protected IfcStore Model { get; }
        public int EntityLabel => _record.Label;
        public ExpressType ExpressType { get; }
        public string TypeName => _record.Type;

        public object? Arg(int index) => index < _record.Args.Count ? _record.Args[index] : null;

        public T? Ref<T>(int index) where T : class =>
            Arg(index) is StepRef r ? Model.Entity(r.Label) as T : null;

        /// <summary>
        /// A missing or wrongly typed reference throws InvalidDataException here. xBIM entities
        /// give null for an unset optional attribute.
        /// </summary>
        public T Required<T>(int index) where T : class =>
            Ref<T>(index) ?? throw new InvalidDataException(
                $"IFC {TypeName} #{EntityLabel}: attribute {index + 1} is missing or of the wrong type.");

        public IEnumerable<T> Refs<T>(int index) where T : class =>
            (Arg(index) as List<object?> ?? new List<object?>())
                .OfType<StepRef>().Select(r => Model.Entity(r.Label)).OfType<T>();

        public double? Number(int index) => Arg(index) switch
        {
            double d => d,
            StepTyped { Value: double d } => d,
            _ => null
        };

        public string? Text(int index) => Arg(index) switch
        {
            string s => s,
            StepTyped { Value: string s } => s,
            _ => null
        };

        public string? Enumeration(int index) => (Arg(index) as StepEnum)?.Value;

        public IfcLabel? Label(int index) => Text(index) is { } s ? new IfcLabel(s) : null;

        /// <summary>Reads a list of numbers, e.g. coordinates or direction ratios.</summary>
        public double[] Numbers(int index) =>
            (Arg(index) as List<object?> ?? new List<object?>()).Select(v => v switch
            {
                double d => d,
                StepTyped { Value: double d } => d,
                _ => throw new InvalidDataException($"IFC {TypeName} #{EntityLabel}: number expected.")
            }).ToArray();
    }

    /// <summary>
    /// Every name in ProductNames becomes this class, so IfcSite, IfcBuilding, IfcBuildingStorey,
    /// IfcSpace, IfcAnnotation, IfcGrid and IfcProxy all test true for IIfcElement here. In the IFC
    /// schema, and in xBIM, those types are products but not elements.
    /// </summary>
    internal sealed class Product : Entity, IIfcElement
    {
        public Product(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IfcGloballyUniqueId GlobalId => new(Text(0) ?? string.Empty);
        public IfcLabel? Name => Label(2);
        public IIfcObjectPlacement? ObjectPlacement => Ref<IIfcObjectPlacement>(5);
        public IIfcProductRepresentation? Representation => Ref<IIfcProductRepresentation>(6);
    }

    internal sealed class ProductDefinitionShape : Entity, IIfcProductRepresentation
    {
        public ProductDefinitionShape(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IItemSet<IIfcRepresentation> Representations => new ItemSet<IIfcRepresentation>(Refs<IIfcRepresentation>(2));
    }

    internal sealed class ShapeRepresentation : Entity, IIfcRepresentation
    {
        public ShapeRepresentation(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IfcLabel? RepresentationIdentifier => Label(1);
        public IfcLabel? RepresentationType => Label(2);
        public IItemSet<IIfcRepresentationItem> Items => new ItemSet<IIfcRepresentationItem>(Refs<IIfcRepresentationItem>(3));
    }

    /// <summary>A representation item that is not geometry (styled or topological items).</summary>
    internal class RepresentationItem : Entity, IIfcRepresentationItem
    {
        public RepresentationItem(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    /// <summary>Any geometric item; only the subclasses below are meshed.</summary>
    internal class GeometricItem : Entity, IIfcGeometricRepresentationItem, IIfcBooleanOperand, IIfcCsgSelect
    {
        /// <summary>
        /// All subclasses count as boolean operands and CSG selects here, placements and
        /// transformation operators included. In xBIM those interfaces belong only to the solid,
        /// half-space and tessellated types that the schema allows as operands.
        /// </summary>
        public GeometricItem(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    internal sealed class ExtrudedAreaSolid : GeometricItem
    {
        public ExtrudedAreaSolid(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public Entity? SweptArea => Ref<Entity>(0);
        public Axis2Placement? Position => Ref<Axis2Placement>(1);
        public Entity? ExtrudedDirection => Ref<Entity>(2);
        public double Depth => Number(3) ?? 0;
    }

    internal sealed class TriangulatedFaceSet : GeometricItem
    {
        public TriangulatedFaceSet(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public Entity? Coordinates => Ref<Entity>(0);
        public List<object?> CoordIndex => Arg(3) as List<object?> ?? new List<object?>();

        /// <summary>IFC4 ADD2's PnIndex (a flat list); IFC4's NormalIndex there is a list of lists and is not read.</summary>
        public double[]? PnIndex => Arg(4) is List<object?> { Count: > 0 } list && list[0] is double ? Numbers(4) : null;
    }

    internal sealed class BooleanResult : GeometricItem, IIfcBooleanResult
    {
        public BooleanResult(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcBooleanOperand FirstOperand => Required<IIfcBooleanOperand>(1);
        public IIfcBooleanOperand SecondOperand => Required<IIfcBooleanOperand>(2);
    }

    internal sealed class CsgSolid : GeometricItem, IIfcCsgSolid
    {
        public CsgSolid(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcCsgSelect TreeRootExpression => Required<IIfcCsgSelect>(0);
    }

    internal sealed class GeometricSet : GeometricItem, IIfcGeometricSet
    {
        public GeometricSet(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    internal sealed class MappedItem : RepresentationItem, IIfcMappedItem
    {
        public MappedItem(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcRepresentationMap MappingSource => Required<IIfcRepresentationMap>(0);
        public IIfcCartesianTransformationOperator MappingTarget => Required<IIfcCartesianTransformationOperator>(1);
    }

    internal sealed class RepresentationMap : Entity, IIfcRepresentationMap
    {
        public RepresentationMap(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcAxis2Placement MappingOrigin => Required<IIfcAxis2Placement>(0);
        public IIfcRepresentation MappedRepresentation => Required<IIfcRepresentation>(1);
    }

    /// <summary>IfcCartesianTransformationOperator2D/3D(Axis1, Axis2, LocalOrigin, Scale[, Axis3]).</summary>
    internal sealed class TransformationOperator : GeometricItem, IIfcCartesianTransformationOperator
    {
        public TransformationOperator(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    /// <summary>IfcAxis2Placement3D(Location, Axis, RefDirection) or IfcAxis2Placement2D(Location, RefDirection).</summary>
    internal sealed class Axis2Placement : GeometricItem, IIfcAxis2Placement
    {
        public Axis2Placement(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    /// <summary>IfcLocalPlacement(PlacementRelTo, RelativePlacement).</summary>
    internal sealed class LocalPlacement : Entity, IIfcObjectPlacement
    {
        public LocalPlacement(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    /// <summary>A placement kind the stand-in does not compute (IfcGridPlacement and later kinds).</summary>
    internal sealed class OtherPlacement : Entity, IIfcObjectPlacement
    {
        public OtherPlacement(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
    }

    internal sealed class RelVoidsElement : Entity, IIfcRelVoidsElement
    {
        public RelVoidsElement(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcElement RelatingBuildingElement => Required<IIfcElement>(4);
    }

    internal sealed class RelProjectsElement : Entity, IIfcRelProjectsElement
    {
        public RelProjectsElement(IfcStore model, StepRecord record, ExpressType type) : base(model, record, type) { }
        public IIfcElement RelatingElement => Required<IIfcElement>(4);
    }

    /// <summary>Decides the class and the express type name of each record.</summary>
    internal static class EntityFactory
    {
        // IfcProduct subtypes: all start with GlobalId, OwnerHistory, Name, Description, ObjectType,
        // ObjectPlacement, Representation.
        private static readonly string[] ProductNames =
        {
            "IfcWall", "IfcWallStandardCase", "IfcWallElementedCase", "IfcCurtainWall", "IfcBuildingElementProxy",
            "IfcSlab", "IfcSlabStandardCase", "IfcSlabElementedCase", "IfcRoof", "IfcBeam", "IfcBeamStandardCase",
            "IfcColumn", "IfcColumnStandardCase", "IfcMember", "IfcMemberStandardCase", "IfcPlate",
            "IfcPlateStandardCase", "IfcDoor", "IfcDoorStandardCase", "IfcWindow", "IfcWindowStandardCase",
            "IfcStair", "IfcStairFlight", "IfcRamp", "IfcRampFlight", "IfcRailing", "IfcCovering", "IfcFooting",
            "IfcPile", "IfcChimney", "IfcShadingDevice", "IfcFurnishingElement", "IfcFurniture",
            "IfcSystemFurnitureElement", "IfcOpeningElement", "IfcOpeningStandardCase", "IfcProjectionElement",
            "IfcVoidingFeature", "IfcSpace", "IfcSite", "IfcBuilding", "IfcBuildingStorey", "IfcElementAssembly",
            "IfcFlowSegment", "IfcFlowFitting", "IfcFlowTerminal", "IfcFlowController", "IfcFlowMovingDevice",
            "IfcFlowStorageDevice", "IfcFlowTreatmentDevice", "IfcEnergyConversionDevice", "IfcDistributionElement",
            "IfcDistributionControlElement", "IfcDistributionFlowElement", "IfcPipeSegment", "IfcPipeFitting",
            "IfcDuctSegment", "IfcDuctFitting", "IfcCableSegment", "IfcCableCarrierSegment", "IfcMechanicalFastener",
            "IfcFastener", "IfcDiscreteAccessory", "IfcReinforcingBar", "IfcReinforcingMesh", "IfcTendon",
            "IfcBuildingElementPart", "IfcElementComponent", "IfcTransportElement", "IfcVirtualElement",
            "IfcGeographicElement", "IfcCivilElement", "IfcProxy", "IfcAnnotation", "IfcGrid",
        };

        private static readonly Dictionary<string, string> KnownNames = ProductNames
            .Concat(new[]
            {
                "IfcProductDefinitionShape", "IfcShapeRepresentation", "IfcTopologyRepresentation",
                "IfcExtrudedAreaSolid", "IfcTriangulatedFaceSet", "IfcBooleanResult", "IfcBooleanClippingResult",
                "IfcCsgSolid", "IfcGeometricSet", "IfcGeometricCurveSet", "IfcMappedItem", "IfcRepresentationMap",
                "IfcCartesianTransformationOperator3D", "IfcCartesianTransformationOperator3DnonUniform",
                "IfcCartesianTransformationOperator2D", "IfcCartesianTransformationOperator2DnonUniform",
                "IfcAxis2Placement3D", "IfcAxis2Placement2D", "IfcLocalPlacement", "IfcGridPlacement",
                "IfcRelVoidsElement", "IfcRelProjectsElement", "IfcStyledItem", "IfcFacetedBrep", "IfcClosedShell",
                "IfcOpenShell", "IfcFace", "IfcPolyLoop", "IfcCartesianPoint", "IfcDirection",
                "IfcCartesianPointList3D", "IfcRectangleProfileDef", "IfcProject", "IfcUnitAssignment", "IfcSIUnit",
                "IfcConversionBasedUnit", "IfcMeasureWithUnit", "IfcGeometricRepresentationContext",
            })
            .ToDictionary(n => n.ToUpperInvariant(), n => n);

        private static readonly HashSet<string> Products = ProductNames.Select(n => n.ToUpperInvariant()).ToHashSet();

        private static readonly HashSet<string> NonGeometricItems = new()
        {
            "IFCSTYLEDITEM", "IFCCLOSEDSHELL", "IFCOPENSHELL", "IFCFACE", "IFCPOLYLOOP", "IFCVERTEXPOINT", "IFCEDGE",
        };

        /// <summary>
        /// Ids are positions in the KnownNames listing, counted from 1, and any type not listed
        /// gets 0. These are not the type ids that xBIM generates from the schema.
        /// </summary>
        private static readonly Dictionary<string, short> TypeIds = KnownNames.Keys
            .Select((name, index) => (name, index))
            .ToDictionary(x => x.name, x => (short)(x.index + 1));

        /// <summary>
        /// Creates the entity for a record. Records referenced as representation items (items of a
        /// representation, boolean operands, CSG roots) that have no class of their own become
        /// plain geometric items, so unsupported geometry is still seen as geometry.
        /// </summary>
        public static Entity Create(IfcStore model, StepRecord record, bool referencedAsItem)
        {
            // An unlisted record type keeps its upper-case STEP spelling as the express type name.
            // xBIM gives every schema type its mixed-case name, such as IfcWall.
            var type = new ExpressType(KnownNames.GetValueOrDefault(record.Type, record.Type),
                TypeIds.GetValueOrDefault(record.Type));
            if (Products.Contains(record.Type)) return new Product(model, record, type);
            switch (record.Type)
            {
                case "IFCPRODUCTDEFINITIONSHAPE": return new ProductDefinitionShape(model, record, type);
                case "IFCSHAPEREPRESENTATION":
                case "IFCTOPOLOGYREPRESENTATION": return new ShapeRepresentation(model, record, type);
                case "IFCEXTRUDEDAREASOLID": return new ExtrudedAreaSolid(model, record, type);
                case "IFCTRIANGULATEDFACESET": return new TriangulatedFaceSet(model, record, type);
                case "IFCBOOLEANRESULT":
                case "IFCBOOLEANCLIPPINGRESULT": return new BooleanResult(model, record, type);
                case "IFCCSGSOLID": return new CsgSolid(model, record, type);
                case "IFCGEOMETRICSET":
                case "IFCGEOMETRICCURVESET": return new GeometricSet(model, record, type);
                case "IFCMAPPEDITEM": return new MappedItem(model, record, type);
                case "IFCREPRESENTATIONMAP": return new RepresentationMap(model, record, type);
                case "IFCCARTESIANTRANSFORMATIONOPERATOR3D":
                case "IFCCARTESIANTRANSFORMATIONOPERATOR3DNONUNIFORM":
                case "IFCCARTESIANTRANSFORMATIONOPERATOR2D":
                case "IFCCARTESIANTRANSFORMATIONOPERATOR2DNONUNIFORM": return new TransformationOperator(model, record, type);
                case "IFCAXIS2PLACEMENT3D":
                case "IFCAXIS2PLACEMENT2D": return new Axis2Placement(model, record, type);
                case "IFCLOCALPLACEMENT": return new LocalPlacement(model, record, type);
                case "IFCGRIDPLACEMENT":
                case "IFCLINEARPLACEMENT": return new OtherPlacement(model, record, type);
                case "IFCRELVOIDSELEMENT": return new RelVoidsElement(model, record, type);
                case "IFCRELPROJECTSELEMENT": return new RelProjectsElement(model, record, type);
            }
            if (NonGeometricItems.Contains(record.Type)) return new RepresentationItem(model, record, type);
            // An unlisted record that is not referenced as an item becomes a bare Entity that
            // implements no IFC interface. xBIM has a typed class for every schema entity.
            return referencedAsItem ? new GeometricItem(model, record, type) : new Entity(model, record, type);
        }

        /// <summary>Labels that stand where a representation item is expected.</summary>
        public static IEnumerable<int> ItemReferences(StepRecord record)
        {
            IEnumerable<object?> values = record.Type switch
            {
                "IFCSHAPEREPRESENTATION" or "IFCTOPOLOGYREPRESENTATION" => ListAt(record, 3),
                "IFCBOOLEANRESULT" or "IFCBOOLEANCLIPPINGRESULT" => new[] { At(record, 1), At(record, 2) },
                "IFCCSGSOLID" => new[] { At(record, 0) },
                "IFCGEOMETRICSET" or "IFCGEOMETRICCURVESET" => ListAt(record, 0),
                _ => Array.Empty<object?>()
            };
            return values.OfType<StepRef>().Select(r => r.Label);
        }

        private static object? At(StepRecord record, int index) => index < record.Args.Count ? record.Args[index] : null;

        private static IEnumerable<object?> ListAt(StepRecord record, int index) =>
            At(record, index) as List<object?> ?? new List<object?>();
    }
}
