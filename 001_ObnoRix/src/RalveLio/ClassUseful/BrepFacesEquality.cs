using System.Collections.Generic;
using Rhino.Geometry;
namespace RalveLio.ClassUseful
{
    //重写布尔值得比较

    public class BrepEqualityComparer : IEqualityComparer<Brep>
    {
        public bool Equals(Brep x, Brep y)
        {
            // Two nulls count as unequal, so a null never matches anything, including another
            // null.
            if (x == null || y == null)
                return false;
            // 比较几何
            return GeometryBase.GeometryEquals(x, y);
        }

        public int GetHashCode(Brep obj)
        {
            // The text is the type name, the same for breps that Equals finds equal, so hash and
            // equality stay consistent; a null argument throws here.
            return obj.ToString().GetHashCode();
        }
    }

    // 重写曲面值得比较

    public class SurfaceEqualityComparer : IEqualityComparer<Surface>
    {
        public bool Equals(Surface x, Surface y)
        {
            if (x == null || y == null)
                return false;
            // 比较几何
            return GeometryBase.GeometryEquals(x, y);
        }

        public int GetHashCode(Surface obj)
        {
            return obj.ToString().GetHashCode();
        }
    }

    // 曲线比较重写
    public class CurveEqualityComparer : IEqualityComparer<Curve>
    {
        public bool Equals(Curve x, Curve y)
        {
            if (x == null || y == null)
                return false;
            // 比较几何
            return GeometryBase.GeometryEquals(x, y);
        }

        public int GetHashCode(Curve obj)
        {
            return obj.ToString().GetHashCode();
        }
    }
}
