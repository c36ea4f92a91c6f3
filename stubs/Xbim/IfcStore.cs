// Stand-in for the xBIM toolkit: IfcStore (opens a .ifc file into memory) and its model factors (length unit and precision).
using Xbim.Common;

namespace Xbim.Ifc
{
    public sealed class XbimEditorCredentials
    {
    }

    public sealed class IfcStore : IModel, IDisposable
    {
        private readonly Dictionary<int, Entity> _entities = new();

        private IfcStore() { }

        public IReadOnlyList<IPersistEntity> Instances { get; private set; } = Array.Empty<IPersistEntity>();
        public IModelFactors ModelFactors { get; private set; } = new XbimModelFactors(1, 1e-5);

        /// <summary>
        /// Reads a STEP (.ifc) file of schema IFC2X3 or IFC4 (IFC4X3 too). The stand-in keeps the
        /// model in memory whatever the size threshold; .ifczip and .ifcxml are not read.
        /// </summary>
        public static IfcStore Open(string path, XbimEditorCredentials? editorDetails = null,
            double? ifcDatabaseSizeThreshHold = null, ReportProgressDelegate? progDelegate = null)
        {
            var extension = Path.GetExtension(path);
            if (!extension.Equals(".ifc", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(
                    $"The xBIM stand-in reads STEP .ifc files only, not '{extension}': {path}");
            progDelegate?.Invoke(0, "Reading " + Path.GetFileName(path));
            var (schema, records) = StepReader.Read(File.ReadAllText(path));
            if (!schema.StartsWith("IFC2X3", StringComparison.OrdinalIgnoreCase)
                && !schema.StartsWith("IFC4", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"IFC schema '{schema}' is not supported.");
            var store = new IfcStore();
            var itemLabels = records.Values.SelectMany(EntityFactory.ItemReferences).ToHashSet();
            foreach (var record in records.Values.OrderBy(r => r.Label))
                store._entities[record.Label] = EntityFactory.Create(store, record, itemLabels.Contains(record.Label));
            store.Instances = store._entities.Values.ToList();
            store.ModelFactors = new XbimModelFactors(store.LengthUnitInMetres(), store.ContextPrecision());
            progDelegate?.Invoke(100, $"{records.Count} entities read");
            return store;
        }

        internal Entity? Entity(int label) => _entities.GetValueOrDefault(label);

        private IEnumerable<Entity> OfType(string type) => _entities.Values.Where(e => e.TypeName == type);

        /// <summary>The project's LENGTHUNIT: an IfcSIUnit (with its prefix) or a conversion-based unit.</summary>
        private double LengthUnitInMetres()
        {
            var units = OfType("IFCPROJECT").Select(p => p.Ref<Entity>(8)).FirstOrDefault(u => u != null);
            foreach (var unit in units?.Refs<Entity>(0) ?? Enumerable.Empty<Entity>())
            {
                if (unit.TypeName == "IFCSIUNIT" && unit.Enumeration(1) == "LENGTHUNIT")
                    return SiFactor(unit);
                if (unit.TypeName == "IFCCONVERSIONBASEDUNIT" && unit.Enumeration(1) == "LENGTHUNIT"
                    && unit.Ref<Entity>(3) is { } measure)
                {
                    var value = measure.Number(0) ?? 1;
                    var baseUnit = measure.Ref<Entity>(1);
                    return value * (baseUnit?.TypeName == "IFCSIUNIT" ? SiFactor(baseUnit) : 1);
                }
            }
            return 1;
        }

        private static double SiFactor(Entity siUnit) => siUnit.Enumeration(2) switch
        {
            "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6, "KILO" => 1e3,
            "HECTO" => 1e2, "DECA" => 1e1, "DECI" => 1e-1, "CENTI" => 1e-2, "MILLI" => 1e-3, "MICRO" => 1e-6,
            "NANO" => 1e-9, "PICO" => 1e-12, "FEMTO" => 1e-15, "ATTO" => 1e-18,
            _ => 1
        };

        /// <summary>Precision of the first 3D geometric representation context (not a sub-context).</summary>
        private double ContextPrecision() =>
            OfType("IFCGEOMETRICREPRESENTATIONCONTEXT").Select(c => c.Number(3)).FirstOrDefault(p => p is > 0) ?? 1e-5;

        public void Dispose() => _entities.Clear();
    }

    /// <summary>Model units per millimetre, the context precision, and the meshing tolerances derived from them.</summary>
    internal sealed class XbimModelFactors : IModelFactors
    {
        public XbimModelFactors(double lengthUnitInMetres, double precision)
        {
            OneMilliMeter = 0.001 / lengthUnitInMetres;
            Precision = precision;
        }

        public double OneMilliMeter { get; }
        public double Precision { get; }
        public double DeflectionTolerance => OneMilliMeter * 10;
        public double DeflectionAngle => 0.5;
    }
}
