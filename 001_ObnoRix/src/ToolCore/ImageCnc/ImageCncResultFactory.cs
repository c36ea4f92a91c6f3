/*
 * Turns a generated primitive list into an ImageCncResult. Create records the entity count, adds
 * each panel validation message to the caller's warnings, and attaches a SHA-256 fingerprint of
 * the geometry. The fingerprint hashes a canonical invariant-culture text of the panel size and
 * every circle and polygon, fed to an incremental hash in chunks of about 64 K characters so no
 * single huge string is built.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ToolCore.ImageCnc
{
    internal static class ImageCncResultFactory
    {
        const int HashChunkLength = 64 * 1024;

        internal static ImageCncResult Create(
            ImageCncOptions options,
            List<CncPrimitive> primitives,
            ImageCncStatistics statistics,
            List<string> warnings)
        {
            // Mutates the statistics and warnings passed in; both are then handed to the result.
            statistics.EntityCount = primitives.Count;
            IReadOnlyList<ImageCncValidationIssue> validationIssues = ImageCncValidator.Validate(
                primitives,
                options.PanelWidthMm,
                options.PanelHeightMm,
                options.EdgeMarginMm);
            // Validation problems do not stop creation; they only become warning text.
            for (int index = 0; index < validationIssues.Count; index++)
                warnings.Add(validationIssues[index].Message);

            return new ImageCncResult(
                options.PanelWidthMm,
                options.PanelHeightMm,
                primitives,
                statistics,
                warnings,
                GeometryHash(options.PanelWidthMm, options.PanelHeightMm, primitives),
                options);
        }

        static string GeometryHash(
            double width,
            double height,
            IReadOnlyList<CncPrimitive> primitives)
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                StringBuilder canonical = new StringBuilder(HashChunkLength + 512);
                // The R format round-trips each double, so any change of value changes the text
                // and the digest; the invariant culture fixes the decimal separator.
                canonical.Append(width.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(height.ToString("R", CultureInfo.InvariantCulture)).AppendLine();
                for (int index = 0; index < primitives.Count; index++)
                {
                    CncPrimitive primitive = primitives[index];
                    CncCircle circle = primitive as CncCircle;
                    // A circle is one line C|x|y|r, and a polygon is P| followed by x,y; per
                    // point; primitives of any other kind add nothing.
                    if (circle != null)
                    {
                        canonical.Append('C').Append('|')
                            .Append(circle.Center.X.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                            .Append(circle.Center.Y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                            .Append(circle.RadiusMm.ToString("R", CultureInfo.InvariantCulture)).AppendLine();
                    }
                    else
                    {
                        CncPolygon polygon = primitive as CncPolygon;
                        if (polygon != null)
                        {
                            canonical.Append('P').Append('|');
                            for (int point = 0; point < polygon.Points.Count; point++)
                            {
                                canonical.Append(polygon.Points[point].X.ToString("R", CultureInfo.InvariantCulture))
                                    .Append(',')
                                    .Append(polygon.Points[point].Y.ToString("R", CultureInfo.InvariantCulture))
                                    .Append(';');
                                // Checked per point so one huge polygon cannot grow the builder
                                // without bound; the hash receives the same bytes however the text
                                // is split.
                                if (canonical.Length >= HashChunkLength)
                                    FlushHashChunk(hash, canonical);
                            }
                            canonical.AppendLine();
                        }
                    }

                    if (canonical.Length >= HashChunkLength)
                        FlushHashChunk(hash, canonical);
                }
                // Flushes the remaining tail, which can be shorter than a chunk.
                FlushHashChunk(hash, canonical);

                byte[] digest = hash.GetHashAndReset();
                StringBuilder builder = new StringBuilder(digest.Length * 2);
                // Lowercase hex at two characters per byte, 64 characters for SHA-256.
                for (int index = 0; index < digest.Length; index++)
                    builder.Append(digest[index].ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        static void FlushHashChunk(IncrementalHash hash, StringBuilder value)
        {
            if (value.Length == 0)
                return;

            byte[] bytes = Encoding.UTF8.GetBytes(value.ToString());
            hash.AppendData(bytes);
            value.Clear();
        }
    }
}
