/*
 * Declares two positional records: a request that pairs a destination path with a read-only list
 * of geometry, and a result that lists output paths with a total byte count.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace BelbeVan.Helps
{
    internal sealed record CadExchangeExportRequest(string DestinationPath, IReadOnlyList<GeometryBase> Geometry);
    internal sealed record CadExchangeExportResult(IReadOnlyList<string> Paths, long TotalBytes);
}
