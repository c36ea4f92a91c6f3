// Stand-in for the Rhino SDK (RhinoCommon): ViewportInfo, a camera description.
using Rhino.Geometry;

namespace Rhino.DocObjects;

/// <summary>A camera: projection, location, direction, up and frustum, as set.</summary>
public class ViewportInfo
{
    private bool isParallelProjection;
    private Point3d cameraLocation;
    private Vector3d cameraDirection = -Vector3d.ZAxis;
    private Vector3d cameraUp = Vector3d.YAxis;
    private double frustumLeft, frustumRight, frustumBottom, frustumTop, frustumNear, frustumFar;

    /// <summary>
    /// The symmetricFrustum argument is ignored and the frustum stays as set; Rhino's ViewportInfo
    /// also reshapes the frustum for the parallel projection, symmetric when asked.
    /// </summary>
    public bool ChangeToParallelProjection(bool symmetricFrustum)
    {
        isParallelProjection = true;
        return true;
    }

    public bool SetCameraLocation(Point3d location)
    {
        if (!location.IsValid) return false;
        cameraLocation = location;
        return true;
    }

    public bool SetCameraDirection(Vector3d direction)
    {
        if (!direction.IsValid || direction.IsZero) return false;
        cameraDirection = direction;
        return true;
    }

    public bool SetCameraUp(Vector3d up)
    {
        if (!up.IsValid || up.IsZero) return false;
        cameraUp = up;
        return true;
    }

    public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
    {
        if (!(left < right) || !(bottom < top) || !(0 < nearDistance) || !(nearDistance < farDistance)) return false;
        (frustumLeft, frustumRight, frustumBottom, frustumTop, frustumNear, frustumFar) = (left, right, bottom, top, nearDistance, farDistance);
        return true;
    }
}
