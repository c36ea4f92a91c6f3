/*
 * Builds linear and angular dimensions on a plane, using a style taken from
 * PatternAnnotationFactory.ResolveNeutralStyle. Each builder checks its measured value against the
 * caller's expected value. It returns null on a mismatch, an invalid result or an exception, so
 * callers get either a dimension whose number agrees with theirs or nothing. Accepted dimensions
 * share one look scaled from a single text height.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    internal sealed class DrawingDimensionFactory
    {
        private readonly DimensionStyle _style;
        private readonly double _textHeight;
        private readonly int _resolution;

        public DrawingDimensionFactory(RhinoDoc document, double textHeight, int resolution = 1)
        {
            // A NaN, infinite, zero or negative text height becomes 1, and a negative resolution
            // becomes 0.
            _textHeight = double.IsFinite(textHeight) && textHeight > 0 ? textHeight : 1;
            _resolution = Math.Max(0, resolution);
            _style = PatternAnnotationFactory.ResolveNeutralStyle(document);
        }

        /// <summary>
        /// This is false when no style was resolved, and both builders then return null.
        /// </summary>
        public bool CanCreateDimensions => _style != null;

        public LinearDimension Linear(Plane plane, Point3d a, Point3d b, Point3d line, bool horizontal, double expected)
        {
            // The negated test also rejects a NaN expected value. Vertical dimensions are rotated
            // by -90 degrees from the plane's X axis.
            if (_style is null || !(expected > 0)) return null;
            double rotation = horizontal ? 0 : -Math.PI / 2;
            try
            {
                var dimension = LinearDimension.Create(
                    AnnotationType.Rotated, _style, plane, plane.XAxis, a, b, line, rotation);
                if (dimension is null || !dimension.IsValid) return null;
                // The tolerance is relative, with a floor of 1: expected 250 allows 2.5e-4, and
                // expected 0.5 allows 1e-6.
                if (Math.Abs(dimension.NumericValue - expected) > Math.Max(expected, 1.0) * 1e-6)
                    return null;
                ApplyLook(dimension);
                dimension.ArrowheadType1 = DimensionStyle.ArrowType.SolidTriangle;
                dimension.ArrowheadType2 = DimensionStyle.ArrowType.SolidTriangle;
                return dimension;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public AngularDimension Angle(
            Plane plane,
            Point3d vertex,
            Point3d onArm1,
            Point3d onArm2,
            Point3d arcPoint,
            double expectedDegrees)
        {
            if (_style is null) return null;
            // VectorAngle gives the unsigned angle between the arms, so an expected value outside
            // 0 to 180 degrees can never pass.
            double measuredDegrees = RhinoMath.ToDegrees(Vector3d.VectorAngle(onArm1 - vertex, onArm2 - vertex));
            if (Math.Abs(measuredDegrees - expectedDegrees) > 1e-6) return null;
            try
            {
                var dimension = AngularDimension.Create(_style, plane, plane.XAxis, vertex, onArm1, onArm2, arcPoint);
                if (dimension is null || !dimension.IsValid) return null;
                double numeric = dimension.NumericValue;
                // NumericValue is accepted whether it reads in degrees or radians, provided one of
                // the two matches the arms.
                bool acceptedDegrees = Math.Abs(numeric - measuredDegrees) < 1e-6;
                bool acceptedRadians = Math.Abs(RhinoMath.ToDegrees(numeric) - measuredDegrees) < 1e-6;
                if (!acceptedDegrees && !acceptedRadians) return null;
                ApplyLook(dimension);
                dimension.AngleResolution = _resolution;
                dimension.AngleZeroSuppression = DimensionStyle.ZeroSuppression.SuppressTrailing;
                dimension.ArrowheadType1 = DimensionStyle.ArrowType.SolidTriangle;
                dimension.ArrowheadType2 = DimensionStyle.ArrowType.SolidTriangle;
                return dimension;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void ApplyLook(Dimension dimension)
        {
            dimension.TextHeight = _textHeight;
            // All sizes follow the text height: a height of 2 gives arrows of 1.4, an extension
            // offset of 0.6 and an extension of 1.0.
            dimension.ArrowSize = 0.7 * _textHeight;
            dimension.ExtensionLineOffset = 0.3 * _textHeight;
            dimension.ExtensionLineExtension = 0.5 * _textHeight;
            dimension.LengthResolution = _resolution;
            dimension.ZeroSuppression = DimensionStyle.ZeroSuppression.SuppressTrailing;
        }
    }
}
