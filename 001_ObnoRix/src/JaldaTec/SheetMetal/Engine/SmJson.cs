/*
 * Converts sheet-metal parts and form tools to and from JSON using the data-contract serializer.
 * Feature subclasses are registered as known types so that the polymorphic feature list
 * round-trips. Deserializing a part rejects data from a newer schema and stamps older data with
 * the current schema number. Form tools use a separate serializer, and deep clones are made by a
 * serialize–deserialize round trip.
 */
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using JaldaTec.Kernel.Diagnostics;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Contract-based JSON cho SmPart và form tool.</summary>
public static class SmJson
{
    /// <summary>
    /// Every concrete feature type that can appear in a part's feature list must be listed here;
    /// the serializer rejects types it does not know.
    /// </summary>
    private static readonly Type[] KnownTypes =
    {
        typeof(BaseFlangeFeature), typeof(EdgeFlangeFeature), typeof(HemFeature), typeof(CutFeature),
        typeof(HoleFeature), typeof(ImportedSheetFeature),
        typeof(SketchedBendFeature), typeof(JogFeature), typeof(UnfoldFeature), typeof(FoldFeature),
        typeof(MiterFlangeFeature), typeof(ClosedCornerFeature), typeof(BreakCornerFeature), typeof(CornerReliefFeature), typeof(WeldedCornerFeature),
        typeof(FormToolFeature), typeof(VentFeature), typeof(CrossBreakFeature), typeof(GussetFeature), typeof(TabSlotFeature),
        typeof(PatternFeature), typeof(LoftedBendFeature), typeof(SweptFlangeFeature),
    };

    /// <summary>
    /// A new serializer is built on every call.
    /// </summary>
    private static DataContractJsonSerializer Serializer()
        => new(typeof(SmPart), new DataContractJsonSerializerSettings
        {
            KnownTypes = KnownTypes,
            UseSimpleDictionaryFormat = true,
            EmitTypeInformation = EmitTypeInformation.AsNeeded,
        });

    public static string Serialize(SmPart part)
    {
        // The stream bytes are decoded as UTF-8, matching the encoding that Deserialize uses.
        using (Perf.Scope("json.serialize")) { using var ms = new MemoryStream(); Serializer().WriteObject(ms, part); return Encoding.UTF8.GetString(ms.ToArray()); }
    }

    public static SmPart Deserialize(string json)
    {
        // Empty or whitespace-only input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON rỗng.", nameof(json));
        using (Perf.Scope("json.deserialize")) using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
        {
            var part = (SmPart?)Serializer().ReadObject(ms) ?? throw new SerializationException("Không đọc được SmPart.");
            // Data from a newer schema is refused. Older data only has its version number raised
            // here.
            if (part.SchemaVersion > SmPart.CurrentSchemaVersion)
                throw new SerializationException($"Dữ liệu được tạo bởi JaldaTec mới hơn (schema {part.SchemaVersion}) — hãy cập nhật JaldaTec.");
            part.SchemaVersion = SmPart.CurrentSchemaVersion;
            return part;
        }
    }

    private static DataContractJsonSerializer ToolSerializer()
        => new(typeof(FormToolDef), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

    public static string SerializeTool(FormToolDef tool)
    {
        using var ms = new MemoryStream();
        ToolSerializer().WriteObject(ms, tool);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static FormToolDef DeserializeTool(string json)
    {
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
        // A null result is turned into a SerializationException, so callers never receive null.
        return (FormToolDef?)ToolSerializer().ReadObject(ms) ?? throw new SerializationException("Không đọc được form tool.");
    }

    /// <summary>
    /// Deep-copies a tool by round-tripping it through JSON, so only data-contract members carry
    /// over.
    /// </summary>
    public static FormToolDef CloneTool(FormToolDef tool) => DeserializeTool(SerializeTool(tool));

    /// <summary>Deep clone 1 feature qua round-trip (wall/flange clone, copy/paste).</summary>
    public static SmFeature CloneFeature(SmFeature f) => Deserialize(Serialize(new SmPart { Features = { f } })).Features[0];
}
