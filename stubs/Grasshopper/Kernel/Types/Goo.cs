// Stand-in for the Grasshopper SDK: goo types (IGH_Goo, GH_Goo<T>, GH_Number, GH_Curve ...) and GH_Convert.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's IGH_Goo also declares EmitProxy; this stub leaves it out, so goo here has no
    /// proxy.
    /// </summary>
    public interface IGH_Goo : GH_IO.GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
    }

    /// <summary>
    /// Grasshopper's IGH_GeometricGoo also has Boundingbox, GetBoundingBox, Transform and Morph.
    /// This stub declares none of them, so geometric goo here cannot be transformed or measured
    /// through the interface.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        bool IsGeometryLoaded { get; }
        IGH_GeometricGoo DuplicateGeometry();
        bool LoadGeometry();
        bool LoadGeometry(RhinoDoc doc);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }

        protected GH_Goo(T internal_data) { m_value = internal_data; }

        protected GH_Goo(GH_Goo<T> other) { m_value = other.m_value; }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public abstract bool IsValid { get; }
        public virtual string IsValidWhyNot => IsValid ? string.Empty : "This " + TypeName + " is not valid.";
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();

        /// <summary>Takes a value of type T, the value of a goo holding T, or what the shared conversions turn into T.</summary>
        public virtual bool CastFrom(object source)
        {
            if (source is T direct)
            {
                Value = direct;
                return true;
            }
            if (GH_Convert.TryConvert(source, out T converted, GH_Conversion.Both))
            {
                Value = converted;
                return true;
            }
            return false;
        }

        /// <summary>Gives this goo, its value, or what the shared conversions make of its value.</summary>
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (this is Q self)
            {
                target = self;
                return true;
            }
            if (m_value is Q value)
            {
                target = value;
                return true;
            }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)))
            {
                if (typeof(Q).IsAbstract || typeof(Q).IsInterface || typeof(Q).GetConstructor(Type.EmptyTypes) == null) return false;
                var goo = (IGH_Goo)Activator.CreateInstance(typeof(Q));
                if (!goo.CastFrom(m_value)) return false;
                target = (Q)goo;
                return true;
            }
            if (GH_Convert.TryConvert(m_value, out Q converted, GH_Conversion.Both))
            {
                target = converted;
                return true;
            }
            return false;
        }

        bool IGH_Goo.CastTo<Q>(out Q target)
        {
            target = default;
            return CastTo(ref target);
        }

        public virtual object ScriptVariable() => Value;
        /// <summary>
        /// Write and Read store and restore nothing for every goo in this stub, so a serialized goo
        /// comes back with its default value. Grasshopper's built-in goo such as GH_Number and
        /// GH_String write and read their values.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }

        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }

        public virtual Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public virtual bool IsGeometryLoaded => m_value != null;
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public override IGH_Goo Duplicate() => DuplicateGeometry();

        /// <summary>Referenced geometry also casts to the Guid of its document object.</summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(Guid) && IsReferencedGeometry)
            {
                target = (Q)(object)ReferenceID;
                return true;
            }
            return base.CastTo(ref target);
        }

        public bool LoadGeometry() => LoadGeometry(RhinoDoc.ActiveDoc);

        /// <summary>Referenced geometry is read from the document object with <see cref="ReferenceID"/>.</summary>
        public virtual bool LoadGeometry(RhinoDoc doc)
        {
            if (!IsReferencedGeometry) return IsGeometryLoaded;
            var obj = doc?.Objects.FindId(ReferenceID);
            if (obj == null || obj.Geometry == null) return false;
            var id = ReferenceID;
            if (!CastFrom(obj.Geometry)) return false;
            ReferenceID = id;
            return true;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double number) : base(number) { }
        public override bool IsValid => true;
        public override string TypeName => "Number";
        public override string TypeDescription => "A double precision floating point number.";
        public override IGH_Goo Duplicate() => new GH_Number(Value);
        public override string ToString() => Value.ToString(CultureInfo.CurrentCulture);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override string TypeDescription => "A 32-bit signed integer.";
        public override IGH_Goo Duplicate() => new GH_Integer(Value);
        public override string ToString() => Value.ToString(CultureInfo.CurrentCulture);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Text";
        public override string TypeDescription => "A text string.";
        public override IGH_Goo Duplicate() => new GH_String(Value);
        public override string ToString() => Value ?? "";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string TypeDescription => "A boolean value (True or False).";
        public override IGH_Goo Duplicate() => new GH_Boolean(Value);
        public override string ToString() => Value ? "True" : "False";
    }

    public class GH_Guid : GH_Goo<Guid>
    {
        public GH_Guid() { }
        public GH_Guid(Guid value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Guid";
        public override string TypeDescription => "A globally unique identifier.";
        public override IGH_Goo Duplicate() => new GH_Guid(Value);
        public override string ToString() => Value.ToString();
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override string TypeDescription => "An ARGB colour.";
        public override IGH_Goo Duplicate() => new GH_Colour(Value);
        public override string ToString() => Value.A + "," + Value.R + "," + Value.G + "," + Value.B;
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Domain";
        public override string TypeDescription => "A numeric interval.";
        public override IGH_Goo Duplicate() => new GH_Interval(Value);
        public override string ToString() => Value.T0.ToString(CultureInfo.CurrentCulture) + " To " + Value.T1.ToString(CultureInfo.CurrentCulture);
    }

    public class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform() { }
        public GH_Transform(Transform value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Transform";
        public override string TypeDescription => "A 4x4 transformation matrix.";
        public override IGH_Goo Duplicate() => new GH_Transform(Value);
        public override string ToString() => "Transform";
    }

    /// <summary>Any object without a goo type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override bool IsValid => Value != null;
        public override string TypeName => Value == null ? "Null" : Value.GetType().Name;
        public override string TypeDescription => "A wrapped object.";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(Value);
        public override string ToString() => Value?.ToString() ?? "Null";

        public override bool CastFrom(object source)
        {
            Value = source is GH_ObjectWrapper w ? w.Value : source;
            return true;
        }
    }

    // ---------------- geometry goo ----------------

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Point";
        public override string TypeDescription => "A 3D point.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(Value) { ReferenceID = ReferenceID };
        public override string ToString() => "{" + Value.X.ToString(CultureInfo.CurrentCulture) + ", " + Value.Y.ToString(CultureInfo.CurrentCulture) + ", " + Value.Z.ToString(CultureInfo.CurrentCulture) + "}";
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Vector";
        public override string TypeDescription => "A 3D vector.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Vector(Value);
        public override string ToString() => "{" + Value.X.ToString(CultureInfo.CurrentCulture) + ", " + Value.Y.ToString(CultureInfo.CurrentCulture) + ", " + Value.Z.ToString(CultureInfo.CurrentCulture) + "}";
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Plane";
        public override string TypeDescription => "A 3D plane.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(Value);
        public override string ToString() => "Plane at " + new GH_Point(Value.Origin);
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Line";
        public override string TypeDescription => "A line segment.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Line(Value);
        public override string ToString() => "Line (L:" + Value.Length.ToString(CultureInfo.CurrentCulture) + ")";
    }

    public class GH_Circle : GH_GeometricGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Circle";
        public override string TypeDescription => "A circle.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Circle(Value);
        public override string ToString() => "Circle (R:" + Value.Radius.ToString(CultureInfo.CurrentCulture) + ")";
    }

    public class GH_Arc : GH_GeometricGoo<Arc>
    {
        public GH_Arc() { }
        public GH_Arc(Arc value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Arc";
        public override string TypeDescription => "A circular arc.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Arc(Value);
        public override string ToString() => "Arc (R:" + Value.Radius.ToString(CultureInfo.CurrentCulture) + ")";
    }

    public class GH_Box : GH_GeometricGoo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Box";
        public override string TypeDescription => "An oriented box.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Box(Value);
        public override string ToString() => "Box";
    }

    public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override bool IsGeometryLoaded => true;
        public override string TypeName => "Rectangle";
        public override string TypeDescription => "A rectangle on a plane.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Rectangle(Value);
        public override string ToString() => "Rectangle";
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve curve) : base(curve) { }
        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Curve";
        public override string TypeDescription => "A curve.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(Value?.DuplicateCurve()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Curve" : (Value.IsClosed ? "Closed Curve" : "Open Curve");
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep brep) : base(brep) { }
        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Brep";
        public override string TypeDescription => "A boundary representation.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Brep(Value?.DuplicateBrep()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Brep" : (Value.IsSolid ? "Closed Brep" : "Open Brep");
    }

    /// <summary>A surface goo holds its surface as a one-face Brep, as Grasshopper's does.</summary>
    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep brep) : base(brep) { }
        public GH_Surface(Surface surface) : base(surface == null ? null : Brep.CreateFromSurface(surface)) { }
        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Surface";
        public override string TypeDescription => "A surface.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Surface(Value?.DuplicateBrep()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Surface" : "Surface";
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Mesh";
        public override string TypeDescription => "A polygon mesh.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Mesh(Value?.DuplicateMesh()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Mesh" : "Mesh (V:" + Value.Vertices.Count + " F:" + Value.Faces.Count + ")";
    }

    public class GH_Extrusion : GH_GeometricGoo<Extrusion>
    {
        public GH_Extrusion() { }
        public GH_Extrusion(Extrusion extrusion) : base(extrusion) { }
        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Extrusion";
        public override string TypeDescription => "An extrusion.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Extrusion((Extrusion)Value?.Duplicate()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Extrusion" : "Extrusion";
    }

    public class GH_TextEntity : GH_GeometricGoo<TextEntity>
    {
        public GH_TextEntity() { }
        public GH_TextEntity(TextEntity text) : base(text) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Text Entity";
        public override string TypeDescription => "A text annotation.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_TextEntity((TextEntity)Value?.Duplicate()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Text" : "Text: " + Value.PlainText;
    }

    public class GH_TextDot : GH_GeometricGoo<TextDot>
    {
        public GH_TextDot() { }
        public GH_TextDot(TextDot dot) : base(dot) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Text Dot";
        public override string TypeDescription => "A text dot.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_TextDot((TextDot)Value?.Duplicate()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Dot" : "Dot: " + Value.Text;
    }

    public class GH_LinearDimension : GH_GeometricGoo<LinearDimension>
    {
        public GH_LinearDimension() { }
        public GH_LinearDimension(LinearDimension dimension) : base(dimension) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Linear Dimension";
        public override string TypeDescription => "A linear dimension.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_LinearDimension((LinearDimension)Value?.Duplicate()) { ReferenceID = ReferenceID };
        public override string ToString() => Value == null ? "Null Dimension" : "Linear Dimension";
    }

    /// <summary>A block instance: either a reference to an instance object of the document, or instance geometry of its own.</summary>
    public class GH_InstanceReference : GH_GeometricGoo<InstanceReferenceGeometry>
    {
        public GH_InstanceReference() { }
        public GH_InstanceReference(InstanceReferenceGeometry reference) : base(reference) { }
        public GH_InstanceReference(Guid instanceObjectId) { ReferenceID = instanceObjectId; }

        public override bool IsValid => Value != null || IsReferencedGeometry;
        public override string TypeName => "Block Instance";
        public override string TypeDescription => "A block instance.";
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_InstanceReference((InstanceReferenceGeometry)Value?.Duplicate()) { ReferenceID = ReferenceID };
        public override string ToString() => "Block Instance";

        /// <summary>The block definition of the active document the instance points to, or null.</summary>
        public ModelInstanceDefinition InstanceDefinition
        {
            get
            {
                var doc = RhinoDoc.ActiveDoc;
                if (Value == null && IsReferencedGeometry) LoadGeometry(doc);
                var idef = Value == null ? null : doc?.InstanceDefinitions.FindId(Value.ParentIdefId);
                return idef == null ? null : new ModelInstanceDefinition(idef);
            }
        }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_Conversion
    {
        Primary,
        Secondary,
        Both
    }

    /// <summary>Conversions between Grasshopper goo, RhinoCommon values and plain .NET values.</summary>
    public static class GH_Convert
    {
        /// <summary>Wraps a raw value in the goo of its kind; goo is returned as it is and unknown objects go in a GH_ObjectWrapper.</summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case decimal m: return new GH_Number((double)m);
                case int i: return new GH_Integer(i);
                case short s: return new GH_Integer(s);
                case long l when l >= int.MinValue && l <= int.MaxValue: return new GH_Integer((int)l);
                case string str: return new GH_String(str);
                case bool b: return new GH_Boolean(b);
                case Guid g: return new GH_Guid(g);
                case Color c: return new GH_Colour(c);
                case Interval iv: return new GH_Interval(iv);
                case Transform x: return new GH_Transform(x);
                default: return (IGH_Goo)ToGeometricGoo(data) ?? new GH_ObjectWrapper(data);
            }
        }

        /// <summary>Wraps geometry (RhinoCommon values or GeometryBase) in geometric goo; null for anything else.</summary>
        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            switch (data)
            {
                case IGH_GeometricGoo goo: return goo;
                case Point3d p: return new GH_Point(p);
                case Point3f pf: return new GH_Point(new Point3d(pf.X, pf.Y, pf.Z));
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Line ln: return new GH_Line(ln);
                case Circle ci: return new GH_Circle(ci);
                case Arc a: return new GH_Arc(a);
                case Box bx: return new GH_Box(bx);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Polyline poly: return new GH_Curve(new PolylineCurve(poly));
                case Rhino.Geometry.Point pt: return new GH_Point(pt.Location);
                case Curve crv: return new GH_Curve(crv);
                case Brep brep: return new GH_Brep(brep);
                case Extrusion ext: return new GH_Extrusion(ext);
                case Surface srf: return new GH_Surface(srf);
                case Mesh mesh: return new GH_Mesh(mesh);
                case TextEntity text: return new GH_TextEntity(text);
                case TextDot dot: return new GH_TextDot(dot);
                case LinearDimension dim: return new GH_LinearDimension(dim);
                case InstanceReferenceGeometry iref: return new GH_InstanceReference(iref);
                default: return null;
            }
        }

        private static object Unwrap(object data)
        {
            while (true)
            {
                switch (data)
                {
                    case GH_ObjectWrapper w: data = w.Value; continue;
                    case IGH_Goo g: return g.ScriptVariable();
                    default: return data;
                }
            }
        }

        /// <summary>The conversions every goo uses: raw value or goo to <typeparamref name="T"/>.</summary>
        internal static bool TryConvert<T>(object data, out T target, GH_Conversion level)
        {
            target = default;
            if (data is null) return false;
            if (data is T same)
            {
                target = same;
                return true;
            }
            // A goo of the plug-in may know how to become T (or a goo holding T).
            if (data is IGH_Goo goo && goo.GetType().Namespace != typeof(GH_Number).Namespace)
            {
                if (goo.CastTo(out T cast)) { target = cast; return true; }
            }
            var raw = Unwrap(data);
            if (raw is null) return false;
            if (raw is T rawSame)
            {
                target = rawSame;
                return true;
            }
            var secondary = level != GH_Conversion.Primary;
            object result = null;
            var t = typeof(T);
            if (t == typeof(double)) { if (ToDouble(raw, out double d, level)) result = d; }
            else if (t == typeof(int)) { if (ToInt32(raw, out int i, level)) result = i; }
            else if (t == typeof(bool)) { if (ToBoolean(raw, out bool b, level)) result = b; }
            else if (t == typeof(string)) { if (ToString(data, out string s, level)) result = s; }
            else if (t == typeof(Guid)) { if (ToGUID(data, out Guid g, level)) result = g; }
            else if (t == typeof(Point3d)) { Point3d p = Point3d.Unset; if (ToPoint3d(raw, ref p, level)) result = p; }
            else if (t == typeof(Vector3d)) { Vector3d v = Vector3d.Unset; if (ToVector3d(raw, ref v, level)) result = v; }
            else if (t == typeof(Plane)) { Plane pl = Plane.Unset; if (ToPlane(raw, ref pl, level)) result = pl; }
            else if (t == typeof(Line)) { Line ln = Line.Unset; if (ToLine(raw, ref ln, level)) result = ln; }
            else if (t == typeof(Circle)) { if (raw is Arc a && a.IsCircle) result = new Circle(a.Plane, a.Radius); else if (raw is Curve c && c.TryGetCircle(out Circle ci)) result = ci; }
            else if (t == typeof(Arc)) { if (raw is Circle ci) result = new Arc(ci, 2 * Math.PI); else if (raw is Curve c && c.TryGetArc(out Arc a)) result = a; }
            else if (t == typeof(Box)) { if (raw is BoundingBox bb) result = new Box(bb); }
            else if (t == typeof(Rectangle3d)) { if (raw is Curve c && c.TryGetPolyline(out Polyline pl) && pl.Count == 5 && pl.IsClosed && Enumerable.Range(0, 4).All(i => Math.Abs(Vector3d.VectorAngle(pl[i + 1] - pl[i], pl[(i + 2) % 4] - pl[i + 1]) - Math.PI / 2) <= RhinoMath.DefaultAngleTolerance)) result = new Rectangle3d(new Plane(pl[0], pl[1] - pl[0], pl[3] - pl[0]), pl[0].DistanceTo(pl[1]), pl[0].DistanceTo(pl[3])); }
            else if (t == typeof(Polyline)) { if (raw is Curve c && c.TryGetPolyline(out Polyline pl)) result = pl; }
            else if (t == typeof(Brep)) { Brep br = null; if (ToBrep(raw, ref br, level)) result = br; }
            else if (t == typeof(Mesh)) { if (raw is Mesh m) result = m; }
            else if (t == typeof(Interval)) { if (secondary && ToDouble(raw, out double d)) result = new Interval(0, d); }
            else if (t == typeof(Color)) { if (raw is int argb) result = Color.FromArgb(argb); else if (secondary && raw is string name) result = Color.FromName(name); }
            else if (typeof(Curve).IsAssignableFrom(t)) { Curve c = null; if (ToCurve(raw, ref c, level)) result = c; }
            else if (typeof(Surface).IsAssignableFrom(t)) { if (raw is Brep b && b.Faces.Count == 1) result = b.Faces[0].DuplicateSurface(); }
            else if (typeof(GeometryBase).IsAssignableFrom(t)) result = ToGeometryBase(raw);
            if (result is T typed)
            {
                target = typed;
                return true;
            }
            return false;
        }

        private static bool ToDouble(object raw, out double value)
        {
            return ToDouble(raw, out value, GH_Conversion.Both);
        }

        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            destination = double.NaN;
            var raw = Unwrap(data);
            var secondary = conversion_level != GH_Conversion.Primary;
            switch (raw)
            {
                case double d: destination = d; return true;
                case float f: destination = f; return true;
                case int i: destination = i; return true;
                case long l: destination = l; return true;
                case short s: destination = s; return true;
                case decimal m: destination = (double)m; return true;
                case bool b when secondary: destination = b ? 1.0 : 0.0; return true;
                case string str when secondary:
                    if (double.TryParse(str.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out destination)) return true;
                    if (double.TryParse(str.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out destination)) return true;
                    destination = double.NaN;
                    return false;
                default: return false;
            }
        }

        public static bool ToInt32(object data, out int destination, GH_Conversion conversion_level)
        {
            destination = 0;
            var raw = Unwrap(data);
            switch (raw)
            {
                case int i: destination = i; return true;
                case short s: destination = s; return true;
                case long l when l >= int.MinValue && l <= int.MaxValue: destination = (int)l; return true;
                case bool b when conversion_level != GH_Conversion.Primary: destination = b ? 1 : 0; return true;
                case string str when conversion_level != GH_Conversion.Primary && int.TryParse(str.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out destination): return true;
            }
            if (ToDouble(raw, out double d, conversion_level) && !double.IsNaN(d) && d >= int.MinValue && d <= int.MaxValue)
            {
                destination = (int)Math.Round(d, MidpointRounding.AwayFromZero);
                return true;
            }
            return false;
        }

        public static bool ToBoolean(object data, out bool destination, GH_Conversion conversion_level)
        {
            destination = false;
            var raw = Unwrap(data);
            switch (raw)
            {
                case bool b: destination = b; return true;
                case int i: destination = i != 0; return true;
                case double d: destination = d != 0.0; return true;
                case string str:
                    switch (str.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "y": case "1": destination = true; return true;
                        case "false": case "no": case "n": case "0": destination = false; return true;
                    }
                    return false;
                default: return false;
            }
        }

        /// <summary>Text of a value; goo gives its own ToString.</summary>
        public static bool ToString(object data, out string destination, GH_Conversion conversion_level)
        {
            destination = null;
            switch (data)
            {
                case null: return false;
                case string s: destination = s; return true;
                case GH_String gs: destination = gs.Value; return gs.Value != null;
                case GH_ObjectWrapper w: return ToString(w.Value, out destination, conversion_level);
                case IGH_Goo goo: destination = goo.ToString(); return destination != null;
                case IFormattable f: destination = f.ToString(null, CultureInfo.CurrentCulture); return true;
                default: destination = data.ToString(); return destination != null;
            }
        }

        public static bool ToGUID(object data, out Guid destination, GH_Conversion conversion_level)
        {
            destination = Guid.Empty;
            if (data is IGH_GeometricGoo geo && geo.IsReferencedGeometry)
            {
                destination = geo.ReferenceID;
                return true;
            }
            switch (Unwrap(data))
            {
                case Guid g: destination = g; return true;
                case string s: return Guid.TryParse(s.Trim(), out destination);
                default: return false;
            }
        }

        public static bool ToPoint3d(object data, ref Point3d destination, GH_Conversion conversion_level)
        {
            var secondary = conversion_level != GH_Conversion.Primary;
            switch (Unwrap(data))
            {
                case Point3d p: destination = p; return true;
                case Point3f pf: destination = new Point3d(pf.X, pf.Y, pf.Z); return true;
                case Rhino.Geometry.Point pt: destination = pt.Location; return true;
                case Vector3d v when secondary: destination = new Point3d(v.X, v.Y, v.Z); return true;
                case Plane pl when secondary: destination = pl.Origin; return true;
                case Circle c when secondary: destination = c.Center; return true;
                case Arc a when secondary: destination = a.Center; return true;
                case string s when secondary: return TryParseTriple(s, out destination);
                default: return false;
            }
        }

        public static bool ToVector3d(object data, ref Vector3d destination, GH_Conversion conversion_level)
        {
            var secondary = conversion_level != GH_Conversion.Primary;
            switch (Unwrap(data))
            {
                case Vector3d v: destination = v; return true;
                case Vector3f vf: destination = new Vector3d(vf.X, vf.Y, vf.Z); return true;
                case Point3d p when secondary: destination = new Vector3d(p.X, p.Y, p.Z); return true;
                case Line ln when secondary: destination = ln.To - ln.From; return true;
                case string s when secondary:
                    if (!TryParseTriple(s, out Point3d p2)) return false;
                    destination = new Vector3d(p2.X, p2.Y, p2.Z);
                    return true;
                default: return false;
            }
        }

        public static bool ToPlane(object data, ref Plane destination, GH_Conversion conversion_level)
        {
            var secondary = conversion_level != GH_Conversion.Primary;
            switch (Unwrap(data))
            {
                case Plane pl: destination = pl; return true;
                case Circle c when secondary: destination = c.Plane; return true;
                case Arc a when secondary: destination = a.Plane; return true;
                case Rectangle3d r when secondary: destination = r.Plane; return true;
                case Box b when secondary: destination = b.Plane; return true;
                case Point3d p when secondary: destination = new Plane(p, Vector3d.XAxis, Vector3d.YAxis); return true;
                default: return false;
            }
        }

        public static bool ToLine(object data, ref Line destination, GH_Conversion conversion_level)
        {
            switch (Unwrap(data))
            {
                case Line ln: destination = ln; return true;
                case LineCurve lc: destination = lc.Line; return true;
                case Curve c when conversion_level != GH_Conversion.Primary && c.IsLinear():
                    destination = new Line(c.PointAtStart, c.PointAtEnd);
                    return true;
                default: return false;
            }
        }

        public static bool ToCurve(object data, ref Curve destination, GH_Conversion conversion_level)
        {
            if (data is IGH_Goo goo && goo is not GH_Goo<Curve> && goo.GetType().Namespace != typeof(GH_Number).Namespace && goo.CastTo(out Curve fromGoo) && fromGoo != null)
            {
                destination = fromGoo;
                return true;
            }
            switch (Unwrap(data))
            {
                case Curve c: destination = c; return true;
                case Line ln: destination = new LineCurve(ln); return true;
                case Circle ci: destination = new ArcCurve(ci); return true;
                case Arc a: destination = new ArcCurve(a); return true;
                case Polyline pl: destination = new PolylineCurve(pl); return true;
                case Rectangle3d r: destination = r.ToNurbsCurve(); return destination != null;
                default: return false;
            }
        }

        public static bool ToBrep(object data, ref Brep destination, GH_Conversion conversion_level)
        {
            switch (Unwrap(data))
            {
                case Brep b: destination = b; return true;
                case Extrusion e: destination = e.ToBrep(); return destination != null;
                case Surface s: destination = Brep.CreateFromSurface(s); return destination != null;
                case Box bx when conversion_level != GH_Conversion.Primary: destination = bx.ToBrep(); return destination != null;
                default: return false;
            }
        }

        /// <summary>GeometryBase of a value: geometry itself, or a curve/point made from a plain value.</summary>
        public static GeometryBase ToGeometryBase(object data)
        {
            var raw = Unwrap(data);
            if (raw is GeometryBase g) return g;
            Curve c = null;
            if (ToCurve(raw, ref c, GH_Conversion.Both)) return c;
            if (raw is Point3d p) return new Rhino.Geometry.Point(p);
            if (raw is Box b) return b.ToBrep();
            return null;
        }

        // Rhino writes CommonObjects in its 3dm binary format, which this stand-in does not have: the bytes are a
        // marker plus a key to a copy kept in this process, so a round trip works within one run only.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Rhino.Runtime.CommonObject> s_archived = new();
        private static readonly byte[] s_marker = System.Text.Encoding.ASCII.GetBytes("GHCO");

        public static byte[] CommonObjectToByteArray(Rhino.Runtime.CommonObject data)
        {
            if (data == null) return null;
            var key = Guid.NewGuid();
            // Geometry is duplicated when stored, and duplicated again when read, so neither the
            // caller nor later readers can change the kept copy. Each call adds a new key, even
            // when the same object is passed twice.
            s_archived[key] = data is GeometryBase g ? g.Duplicate() : data;
            return s_marker.Concat(key.ToByteArray()).ToArray();
        }

        public static T ByteArrayToCommonObject<T>(byte[] data) where T : Rhino.Runtime.CommonObject
        {
            // Only an array of exactly the marker length plus 16 key bytes gives an object here,
            // and only if it was made by CommonObjectToByteArray in this process. Bytes from
            // Rhino's own serialization give null in this stub, whereas Grasshopper's GH_Convert
            // reads them.
            if (data == null || data.Length != s_marker.Length + 16 || !data.Take(s_marker.Length).SequenceEqual(s_marker)) return null;
            if (!s_archived.TryGetValue(new Guid(data.Skip(s_marker.Length).ToArray()), out var stored)) return null;
            return (stored is GeometryBase g ? g.Duplicate() : stored) as T;
        }

        public static Rectangle ToRectangle(RectangleF rectangle) =>
            Rectangle.FromLTRB((int)Math.Floor(rectangle.Left), (int)Math.Floor(rectangle.Top), (int)Math.Ceiling(rectangle.Right), (int)Math.Ceiling(rectangle.Bottom));

        private static bool TryParseTriple(string text, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = text.Trim().Trim('{', '}', '(', ')').Split(',');
            if (parts.Length != 3) return false;
            var values = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}
