using System;
using System.Globalization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// Part placement carried in front of the part json as <c>xf:&lt;16 numbers&gt;|&lt;json&gt;</c>. Resolving applies the
/// placement to the part: points are transformed with translation, directions with the rotation only.
/// </summary>
public static class PartPose
{
    public const string Prefix = "xf:";

    //Memoize the resolved json. ConditionalWeakTable compares references, so there is no risk of hash collisions
    //mixing up the poses of different parts.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<string, string> Resolved =
        new System.Runtime.CompilerServices.ConditionalWeakTable<string, string>();

    /// <summary>split "xf:&lt;16 numbers&gt;|&lt;json&gt;" into the matrix and the json; pose stays null when absent or malformed.</summary>
    public static string Split(string raw, out double[] pose)
    {
        // Every return path except success leaves pose null, so callers test pose rather than the
        // string.
        pose = null;
        if (raw == null || !raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return raw ?? "";
        }

        int bar = raw.IndexOf('|');
        if (bar < 0)
        {
            // With no bar the whole raw string, prefix included, is returned as the json.
            return raw;
        }

        string[] ps = raw.Substring(Prefix.Length, bar - Prefix.Length).Split(',');
        if (ps.Length != 16)
        {
            // A wrong count or an unparsable number drops the pose but still returns the json
            // after the bar.
            return raw.Substring(bar + 1);
        }

        var m = new double[16];
        for (int i = 0; i < 16; i++)
        {
            if (!double.TryParse(ps[i], NumberStyles.Float, CultureInfo.InvariantCulture, out m[i]))
            {
                return raw.Substring(bar + 1);
            }
        }

        pose = m;
        return raw.Substring(bar + 1);
    }

    /// <summary>forward form: write a double[16] matrix into the string; R format for a shortest round-trip.</summary>
    public static string Join(double[] pose, string json)
    {
        string[] s = new string[16];
        for (int i = 0; i < 16; i++)
        {
            // Each number must not contain a comma or bar, which Split uses as separators;
            // invariant culture keeps that true.
            s[i] = pose[i].ToString("R", CultureInfo.InvariantCulture);
        }

        return Prefix + string.Join(",", s) + "|" + json;
    }

    /// <summary>
    /// Document matrix (translation scaled to mm) × pose; the result's rotation part is orthonormalized.
    /// </summary>
    public static double[] Compose(double[] pose, double[] mDoc, double toMm)
    {
        // Cloned so scaling the translation never alters the caller's document matrix.
        double[] T = (double[])mDoc.Clone();

        // Row-major layout: indices 3, 7 and 11 are the translation column.
        T[3] *= toMm;
        T[7] *= toMm;
        T[11] *= toMm;

        // A null pose composes with identity, giving just the scaled document matrix.
        double[] C = pose ?? Identity();

        var R = new double[16];

        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++)
                {
                    s += T[i * 4 + k] * C[k * 4 + j];
                }
                R[i * 4 + j] = s;
            }
        }

        // Removes scale and shear from the product and resets the bottom row to 0 0 0 1.
        Orthonormalize(R);

        return R;
    }

    public static double[] Identity() => new double[]
    {
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1,
    };

    /// <summary>
    /// Thin adapter over <c>SmPart.Transform</c>: points include translation, vectors rotation only.
    /// </summary>
    public static void Apply(SmPart part, double[] pose)
    {
        part.Transform(
            p => new Vec3(pose[0] * p.X + pose[1] * p.Y + pose[2] * p.Z + pose[3],
                          pose[4] * p.X + pose[5] * p.Y + pose[6] * p.Z + pose[7],
                          pose[8] * p.X + pose[9] * p.Y + pose[10] * p.Z + pose[11]),
            v => new Vec3(pose[0] * v.X + pose[1] * v.Y + pose[2] * v.Z,
                          pose[4] * v.X + pose[5] * v.Y + pose[6] * v.Z,
                          pose[8] * v.X + pose[9] * v.Y + pose[10] * v.Z));
    }

    /// <summary>json with pose --> resolved json (input unchanged when not a pose/empty/malformed).</summary>
    public static string Resolve(string raw)
    {
        if (string.IsNullOrEmpty(raw) || !raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return raw ?? "";
        }

        // The cache is keyed by string reference, so an equal string held in another instance is
        // resolved again.
        if (Resolved.TryGetValue(raw, out string hit))
        {
            return hit;
        }

        double[] pose;
        string json = Split(raw, out pose);
        string res = json;

        // Without a valid pose the json is returned unchanged; an empty json is never
        // deserialized.
        if (pose != null && json.Length > 0)
        {
            SmPart part = SmJson.Deserialize(json);
            Apply(part, pose);
            res = SmJson.Serialize(part);
        }

        try
        {
            Resolved.Add(raw, res);
        }
        catch (ArgumentException)
        {
            //concurrent add: another thread already stored an equivalent result for the same string.
        }

        return res;
    }

    private static void Orthonormalize(double[] m)
    {
        var x = new Vec3(m[0], m[4], m[8]);
        var y = new Vec3(m[1], m[5], m[9]);

        x = x.Unit();
        // Gram-Schmidt: y loses its x component, then z is rebuilt; the sign check keeps z on the
        // same side as the original third column.
        y = (y - x * Vec3.Dot(x, y)).Unit();
        Vec3 z = Vec3.Cross(x, y);

        if (Vec3.Dot(z, new Vec3(m[2], m[6], m[10])) < 0)
        {
            z = z * -1;
        }

        m[0] = x.X;
        m[4] = x.Y;
        m[8] = x.Z;
        m[1] = y.X;
        m[5] = y.Y;
        m[9] = y.Z;
        m[2] = z.X;
        m[6] = z.Y;
        m[10] = z.Z;
        m[12] = m[13] = m[14] = 0;
        m[15] = 1;
    }
}
