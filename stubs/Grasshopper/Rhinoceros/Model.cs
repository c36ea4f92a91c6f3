// Stand-in for the Grasshopper SDK: Rhino model wrappers (ModelContentName, ModelInstanceDefinition, ModelObject).
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.DocObjects;

namespace Grasshopper.Rhinoceros
{
    /// <summary>The name of a model item.</summary>
    public readonly struct ModelContentName : IEquatable<ModelContentName>
    {
        private readonly string _value;

        public ModelContentName(string value) { _value = value ?? string.Empty; }

        public bool IsEmpty => string.IsNullOrEmpty(_value);

        public static explicit operator string(ModelContentName name) => name._value ?? string.Empty;
        public static implicit operator ModelContentName(string value) => new ModelContentName(value);

        public bool Equals(ModelContentName other) => string.Equals(_value ?? "", other._value ?? "", StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is ModelContentName n && Equals(n);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_value ?? "");
        public override string ToString() => _value ?? string.Empty;
    }
}

namespace Grasshopper.Rhinoceros.Model
{
    using Grasshopper.Rhinoceros;

    /// <summary>An object of the Rhino model (here: one inside a block definition).</summary>
    public class ModelObject
    {
        private readonly RhinoObject _object;

        public ModelObject(RhinoObject rhinoObject) { _object = rhinoObject; }

        public Guid Id => _object?.Id ?? Guid.Empty;

        /// <summary>The object's geometry as T (directly, or through the usual Grasshopper conversions); default when it is not.</summary>
        public bool CastTo<T>(out T target)
        {
            target = default;
            var geometry = _object?.Geometry;
            if (geometry == null) return false;
            if (geometry is T same)
            {
                target = same;
                return true;
            }
            return GH_Convert.TryConvert(geometry, out target, GH_Conversion.Both);
        }
    }

    /// <summary>A block definition of the Rhino model.</summary>
    public class ModelInstanceDefinition
    {
        private readonly InstanceDefinition _definition;

        public ModelInstanceDefinition(InstanceDefinition definition) { _definition = definition; }

        public Guid Id => _definition.Id;
        public ModelContentName Name => new ModelContentName(_definition.Name);
        public IReadOnlyList<ModelObject> Objects => _definition.GetObjects().Select(o => new ModelObject(o)).ToList();
    }
}
