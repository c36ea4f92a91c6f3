/*
 * Builds Rhino linear dimensions and text entities that share one text height, one arrow style and
 * one font. The constructor clamps the height, resolves a neutral dimension style and registers a
 * height-named style in the document, which may prune other unused height-named styles. Dimension
 * projects a segment onto a plane, creates an aligned dimension from the neutral style and checks
 * its measured value before applying size overrides. Text places a middle-centred entity at a
 * point, oriented like the given plane. Failures return null or leave the document's styles as
 * they were, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    // Editable dimensions and text entities for the Patterns brep.
    internal sealed class PatternAnnotationFactory
    {
        public const string StyleName = "ObnoRix_XPatterns";
        /// <summary>
        /// Used as the neutral style id when the probe in NeutralStyleId yields no style id or
        /// throws.
        /// </summary>
        internal static readonly Guid OpenNurbsDefaultStyleId = new Guid("25B90869-0022-4E04-B498-98B4175F65FD");
        /// <summary>
        /// Set on the first call to NeutralStyleId and then reused for every instance and every
        /// document.
        /// </summary>
        static Guid? _neutralStyleId;

        readonly DimensionStyle _style;
        readonly double _textHeight;
        readonly Font _font;

        // Per-height style name.
        public static string StyleNameFor(double height)
        {
            // Invariant culture with up to six decimals, e.g. 2.5 gives "ObnoRix_XPatterns h=2.5"
            // and 2 gives "ObnoRix_XPatterns h=2".
            return StyleName + " h=" + height.ToString("0.######", CultureInfo.InvariantCulture);
        }

        public PatternAnnotationFactory(RhinoDoc document, double textHeight)
        {
            // NaN, infinities, zero and negative values fall back to 1.0, so -3 gives a height of
            // 1.0.
            _textHeight = double.IsFinite(textHeight) && textHeight > 0 ? textHeight : 1.0;
            _style = ResolveNeutralStyle(document);
            // The named style is only registered when a neutral style exists, because its font,
            // gap and scale are copied from it.
            if (_style != null)
                EnsureNamedStyle(document, _style, _textHeight);
            _font = BuildFont();
        }

        // False when no neutral dimension style could be resolved.
        public bool CanCreateDimensions
        {
            get { return _style != null; }
        }

        public LinearDimension Dimension(Plane plane, Point3d start, Point3d end, Point3d textPoint)
        {
            if (_style == null)
                return null;
            // Only the in-plane components count: a delta of (3,4,5) on WorldXY gives u=3 and v=4,
            // so the length is 5 and Z is ignored.
            Vector3d delta = end - start;
            double u = delta * plane.XAxis;
            double v = delta * plane.YAxis;
            double length = Math.Sqrt(u * u + v * v);
            // Points that coincide once projected give null rather than a zero-length dimension.
            if (length < RhinoMath.ZeroTolerance)
                return null;

            // The angle of the segment's direction in the plane, so the dimension measures along
            // it, e.g. a side along plane Y gives atan2(1,0) = π/2.
            double localTextAngle = Math.Atan2(v, u);
            try
            {
                // Built from the neutral style, not the height-named one; the height and look are
                // applied afterwards as per-dimension overrides.
                var dimension = LinearDimension.Create(
                    AnnotationType.Aligned, _style, plane, plane.XAxis,
                    start, end, textPoint, localTextAngle);
                if (dimension == null || !dimension.IsValid)
                    return null;
                // Reject a dimension whose measured value does not match the side length.
                if (Math.Abs(dimension.NumericValue - length) > length * 1e-6)
                    return null;
                // Overrides are applied only after the value check above, whose tolerance is
                // relative: a side of 100 allows a difference of up to 0.0001.
                ApplyLook(dimension, _textHeight);
                return dimension;
            }
            catch (Exception)
            {
                // An exception from Create or from the overrides ends the same way as an invalid
                // result, so callers must handle null.
                return null;
            }
        }

        public TextEntity Text(string label, Plane plane, Point3d origin)
        {
            var text = new TextEntity
            {
                PlainText = label,
                Plane = new Plane(origin, plane.XAxis, plane.YAxis),
                TextHeight = _textHeight,
                Justification = TextJustification.MiddleCenter,
            };
            // When BuildFont returned null, the entity keeps its default font.
            if (_font != null)
                text.Font = _font;
            return text;
        }

        static void ApplyLook(Dimension dimension, double height)
        {
            dimension.TextHeight = height;
            dimension.ArrowheadType1 = DimensionStyle.ArrowType.Dot;
            dimension.ArrowheadType2 = DimensionStyle.ArrowType.Dot;
            // Every size scales from the height: at 2.5, the arrows, offset and extension are 1.0
            // each and the centermark is 2.5.
            dimension.ArrowSize = height * 0.4;
            dimension.ExtensionLineOffset = height * 0.4;
            dimension.ExtensionLineExtension = height * 0.4;
            dimension.CentermarkSize = height;
            // These match the values EnsureNamedStyle writes into the named style, keeping the
            // overrides and the style in step.
            dimension.LengthResolution = 1;
        }

        internal static DimensionStyle ResolveNeutralStyle(RhinoDoc document)
        {
            if (document == null)
                return null;
            try
            {
                // When the cached id is not in this document, the current style is used; an
                // exception falls back to the same style.
                return document.DimStyles.FindId(NeutralStyleId(document))
                    ?? document.DimStyles.Current;
            }
            catch (Exception)
            {
                return document.DimStyles.Current;
            }
        }

        static Guid NeutralStyleId(RhinoDoc document)
        {
            if (_neutralStyleId.HasValue)
                return _neutralStyleId.Value;

            var fallback = OpenNurbsDefaultStyleId;
            try
            {
                // A throwaway unit-length dimension made from the current style; the style id read
                // back through the Grasshopper wrapper becomes the neutral id.
                var probe = LinearDimension.Create(AnnotationType.Aligned,
                    document.DimStyles.Current, Plane.WorldXY, Vector3d.XAxis,
                    Point3d.Origin, new Point3d(1, 0, 0), new Point3d(0.5, -1, 0), 0);
                var id = probe == null
                    ? Guid.Empty
                    : new GH_LinearDimension(probe).Value?.DimensionStyleId ?? Guid.Empty;
                if (id != Guid.Empty)
                    fallback = id;
            }
            catch (Exception)
            {
                // Keep the OpenNurbs default style id.
            }
            // Cached even when only the default id is available, so later calls skip the probe.
            _neutralStyleId = fallback;
            return fallback;
        }

        // Add a height-suffixed style derived from the neutral style the first
        // time this document needs that height. Any failure is a deliberate
        // no-op.
        static void EnsureNamedStyle(RhinoDoc document, DimensionStyle neutral, double height)
        {
            try
            {
                var name = StyleNameFor(height);
                // An existing style with this exact name is reused, so a repeated height adds
                // nothing and skips pruning.
                if (document.DimStyles.FindName(name) != null)
                    return;

                var style = new DimensionStyle
                {
                    Name = name,
                    Font = neutral.Font,
                    TextGap = neutral.TextGap,
                    DimensionScale = neutral.DimensionScale,
                    TextHeight = height,
                    ArrowType1 = DimensionStyle.ArrowType.Dot,
                    ArrowType2 = DimensionStyle.ArrowType.Dot,
                    ArrowLength = height * 0.4,
                    ExtensionLineOffset = height * 0.4,
                    ExtensionLineExtension = height * 0.4,
                    CentermarkSize = height,
                    LengthResolution = 1,
                    LeaderArrowType = DimensionStyle.ArrowType.Dot,
                    LeaderArrowLength = height * 0.4,
                };
                // A negative index is treated as failure, and pruning then does not run.
                if (document.DimStyles.Add(style, false) < 0)
                    return;

                // Pruning only runs after a new style has been added.
                RemoveUnusedSizedStyles(document, name);
            }
            catch (Exception)
            {
                // Leave the styles untouched on any failure.
            }
        }

        // Delete height-suffixed styles other than the kept one and the current
        // style that no annotation in the document or its blocks references.
        static void RemoveUnusedSizedStyles(RhinoDoc document, string keep)
        {
            var sized = new List<DimensionStyle>();
            foreach (var style in document.DimStyles)
            {
                if (style == null || style.IsDeleted || style.IsReference)
                    continue;
                // Ordinal prefix match on the StyleNameFor format; the kept style and the current
                // style are never candidates for deletion.
                if (!style.Name.StartsWith(StyleName + " h=", StringComparison.Ordinal)
                    || style.Name == keep
                    || style.Index == document.DimStyles.CurrentIndex)
                    continue;
                sized.Add(style);
            }
            if (sized.Count == 0)
                return;

            var referenced = new HashSet<Guid>();
            // Collects the style ids used by top-level annotation objects.
            foreach (var obj in document.Objects.GetObjectList(ObjectType.Annotation))
            {
                var annotation = obj.Geometry as AnnotationBase;
                if (annotation != null)
                    referenced.Add(annotation.DimensionStyleId);
            }
            // Block definitions are scanned too, so a style used only inside a block survives.
            foreach (var instance in document.InstanceDefinitions)
            {
                if (instance == null || instance.IsDeleted)
                    continue;
                foreach (var obj in instance.GetObjects())
                {
                    var annotation = obj?.Geometry as AnnotationBase;
                    if (annotation != null)
                        referenced.Add(annotation.DimensionStyleId);
                }
            }
            foreach (var style in sized)
            {
                // A candidate is deleted only when no collected annotation references its id.
                if (!referenced.Contains(style.Id))
                    document.DimStyles.Delete(style.Index, true);
            }
        }

        static Font BuildFont()
        {
            try
            {
                // On failure this returns null, which Text treats as keeping its default font.
                return new Font("monotxt",
                    Font.FontWeight.Normal, Font.FontStyle.Upright, false, false);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
