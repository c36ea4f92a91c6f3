using System;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.Utils;

// Turns the annotations that flow through Grasshopper into geometry the document will accept.
internal static class AnnotationBake
{
    // Preference order: TextEntity, then LinearDimension, then the shared base.
    public static AnnotationBase FromGoo(IGH_GeometricGoo goo)
    {
        if (goo is null) return null;
        // The casts run from most specific to most general, so a text or linear dimension keeps
        // its concrete type.
        if (goo is IGH_Goo { } asGoo)
        {
            if (asGoo.CastTo(out TextEntity text) && text is not null) return text;
            if (asGoo.CastTo(out LinearDimension dimension) && dimension is not null) return dimension;
            if (asGoo.CastTo(out AnnotationBase annotation) && annotation is not null) return annotation;
        }
        return null;
    }

    // Returns a duplicate linked to a stored style that matches its look, with the input's
    // effective style applied as overrides. The input is never modified.
    public static AnnotationBase Prepare(AnnotationBase annotation, RhinoDoc document)
    {
        if (annotation is null) throw new ArgumentNullException(nameof(annotation));
        if (document is null) throw new ArgumentNullException(nameof(document));

        // The style is read against the annotation's stored parent, so its own overrides end up in
        // the result.
        DimensionStyle effective = annotation.GetDimensionStyle(ResolveParent(document, annotation.DimensionStyleId));
        Font font = annotation.Font;
        // The annotation's font wins over the font the style resolved to.
        if (font is not null) effective.Font = font;

        // All edits go to the copy, so the caller's annotation is untouched.
        AnnotationBase duplicate = (AnnotationBase)annotation.Duplicate();
        // With no stored match, the document's current style becomes the parent and the overrides
        // carry the look.
        DimensionStyle matched = FindMatchingStyle(document, effective) ?? document.DimStyles.Current;
        duplicate.DimensionStyleId = matched.Id;
        // Setting the overrides after the parent id ties them to the matched style.
        duplicate.SetOverrideDimStyle(effective);
        return duplicate;
    }

    // What the annotation actually looks like once read on its own, for inspection. Not an edit.
    public static DimensionStyle Effective(AnnotationBase annotation, RhinoDoc document)
    {
        return annotation.GetDimensionStyle(ResolveParent(document, annotation.DimensionStyleId));
    }

    // The stored style named by the annotation's own id, else the document's current one.
    static DimensionStyle ResolveParent(RhinoDoc document, Guid id)
    {
        if (id != Guid.Empty)
        {
            // A failed or empty lookup falls back to the current style, so this never returns
            // nothing for a bad id.
            try
            {
                DimensionStyle style = document.DimStyles.FindId(id);
                if (style is not null) return style;
            }
            catch (Exception) { }
        }
        return document.DimStyles.Current;
    }

    // The current style if its look matches, else the first stored style whose look matches.
    static DimensionStyle FindMatchingStyle(RhinoDoc document, DimensionStyle effective)
    {
        DimensionStyle current = document.DimStyles.Current;
        if (current is not null && SameLook(current, effective)) return current;

        foreach (DimensionStyle candidate in document.DimStyles)
        {
            // Deleted and reference styles are skipped, so the copy only links to a live style.
            if (candidate is null || candidate.IsDeleted || candidate.IsReference) continue;
            if (SameLook(candidate, effective)) return candidate;
        }

        return null;
    }

    static bool SameLook(DimensionStyle a, DimensionStyle b) =>
        Near(a.TextHeight, b.TextHeight)
        && Near(a.ArrowLength, b.ArrowLength)
        && Near(a.TextGap, b.TextGap)
        && Near(a.ExtensionLineOffset, b.ExtensionLineOffset)
        && Near(a.ExtensionLineExtension, b.ExtensionLineExtension)
        && Near(a.DimensionScale, b.DimensionScale)
        && a.ArrowType1 == b.ArrowType1
        && a.ArrowType2 == b.ArrowType2
        && a.LengthResolution == b.LengthResolution
        && string.Equals(a.Font?.QuartetName, b.Font?.QuartetName, StringComparison.Ordinal)
        && a.Font?.Bold == b.Font?.Bold
        && a.Font?.Italic == b.Font?.Italic;

    /// <summary>
    /// The tolerance is relative with a floor of 1e-9. For example, 1000 and 1000.000001 differ by
    /// 1e-6, which equals the allowed 1e-6, so they count as equal.
    /// </summary>
    static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
}
