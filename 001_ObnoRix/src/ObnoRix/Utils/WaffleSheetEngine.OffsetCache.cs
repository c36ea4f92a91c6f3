using Rhino.Geometry;

namespace ObnoRix.Utils;

public static partial class WaffleSheetEngine
{
    // Nhớ các mặt offset theo (Brep, mặt, khoảng cách) để mỗi offset chỉ dựng một lần.
    sealed class OffsetCache
    {
        /// <summary>
        /// Keyed by Brep reference, then by face index and distance; a failed offset is stored as
        /// null so it is not retried.
        /// </summary>
        readonly Dictionary<Brep, Dictionary<(int Face, double Distance), Brep?>> _map =
            new Dictionary<Brep, Dictionary<(int, double), Brep?>>(ReferenceEqualityComparer.Instance);
        public Brep? Get(Brep brep, BrepFace face, double distance, double tol)
        {
            if (!_map.TryGetValue(brep, out var byBrep))
                _map[brep] = byBrep = new Dictionary<(int, double), Brep?>();
            var key = (face.FaceIndex, distance);
            if (!byBrep.TryGetValue(key, out var offset))
                byBrep[key] = offset = OffsetWall(face, distance, tol);
            return offset;
        }
    }

    // Thông tin dựng sẵn cho một tấm: hộp bao, tầm với và các cạnh hở.
    sealed class SheetInfo
    {
        public Brep Brep = null!;
        public BoundingBox Box;
        public double Reach;
        public List<BrepEdge> NakedEdges = new();
        /// <summary>
        /// Returns null when the source is invalid or has no panel, so that index is skipped in
        /// every pairing.
        /// </summary>
        public static SheetInfo? Of(Brep? brep, Brep? panel, double extension)
        {
            if (brep == null || !brep.IsValid || panel == null) return null;
            var s = new SheetInfo { Brep = brep, Box = brep.GetBoundingBox(true),
                Reach = ReachOf(brep, extension) };
            // Naked edges come from the mid-surface, not the panel, since slot openings are judged
            // at the mid-surface ends.
            foreach (BrepEdge e in brep.Edges)
                if (e.Valence == EdgeAdjacency.Naked) s.NakedEdges.Add(e);
            return s;
        }
    }
}
