using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>
/// Rigid transform d -> d(x) + T. Axes are kept as a basis:
/// only reflections flip orientation (determinant -1).
/// </summary>
public readonly struct Rigid3 {
    /// <summary>
    /// The matrix images of the three base axes; column j of the Jacobian of the map.
    /// </summary>
    public Rigid3(Vec3 c0, Vec3 c1, Vec3 c2, Vec3 t) {
        C0 = c0;
        C1 = c1;
        C2 = c2;
        T = t;
    }

    /// <summary>The image of the global X axis; column 0 of the Jacobian.</summary>
    public Vec3 C0 { get; }

    /// <summary>The image of the global Y axis; column 1 of the Jacobian.</summary>
    public Vec3 C1 { get; }

    /// <summary>The image of the global Z axis; column 2 of the Jacobian.</summary>
    public Vec3 C2 { get; }

    /// <summary>The translation added after linearity in <see cref="Point"/>.</summary>
    public Vec3 T { get; }

    /// <summary>Vector part: <c>R·v</c>.</summary>
    public Vec3 Vector(Vec3 v) {
        return C0 * v.X + C1 * v.Y + C2 * v.Z;
    }

    /// <summary>Point part: <c>R·v + T</c>.</summary>
    public Vec3 Point(Vec3 p) {
        return Vector(p) + T;
    }

    /// <summary>True for a reflection, where the basis flips orientation.</summary>
    public bool Mirrors => Vec3.Dot(Vec3.Cross(C0, C1), C2) < 0;

    /// <summary>Pure translation by <paramref name="d"/>.</summary>
    public static Rigid3 Translation(Vec3 d) {
        return new Rigid3(Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ, d);
    }

    /// <summary>Rotation by <paramref name="rad"/> about the line through <paramref name="point"/> along <paramref name="axis"/>.</summary>
    public static Rigid3 Rotation(Vec3 point, Vec3 axis, double rad) {
        Vec3 u = axis.Unit();
        Vec3 R(Vec3 v) {
            return Vec3.RotateAbout(v, u, rad);
        }

        // Linear part only: v -> R(v); translation zeroed, then re-anchored at the point.
        Rigid3 r = new(R(Vec3.UnitX), R(Vec3.UnitY), R(Vec3.UnitZ), Vec3.Zero);
        // Anchoring T = point - R·point keeps the axis point fixed, so the rotation is about the
        // given line and not about the origin.
        return new Rigid3(r.C0, r.C1, r.C2, point - r.Vector(point));
    }

    /// <summary>Reflection across the plane anchored at <paramref name="point"/> with unit normal <paramref name="normal"/>.</summary>
    public static Rigid3 Reflection(Vec3 point, Vec3 normal) {
        Vec3 n = normal.Unit();
        Vec3 F(Vec3 v) {
            // Householder reflection v - 2(v·n)n; n must be unit length, which is why the normal
            // is normalised first.
            return v - n * (2.0 * Vec3.Dot(v, n));
        }

        Rigid3 r = new(F(Vec3.UnitX), F(Vec3.UnitY), F(Vec3.UnitZ), Vec3.Zero);
        // Same anchoring as for rotation: points on the mirror plane map onto themselves.
        return new Rigid3(r.C0, r.C1, r.C2, point - r.Vector(point));
    }
}

/// <summary>
/// Copies source features N times with rigid transforms. Each copy
/// is an ordinary feature instance with its own ID, parameter override and remap.
/// </summary>
[DataContract(Name = "Pattern", Namespace = "jaldatec")]
public sealed class PatternFeature : SmFeature {
    /// <summary>Source feature ids copied by the pattern.</summary>
    [DataMember(Order = 10)]
    public List<string> SourceIds { get; set; } = [];

    /// <summary>Feature type name stored in .rit JSON.</summary>
    public override string TypeName => "Pattern";

    /// <summary>Linear, circular or mirror pattern kind.</summary>
    [DataMember(Order = 11)]
    public PatternKind Kind { get; set; }

    /// <summary>Rotation axis point or mirror-plane point.</summary>
    [DataMember(Order = 12)]
    public Vec3 Point { get; set; }

    /// <summary>Primary linear direction, rotation axis direction or mirror-plane normal.</summary>
    [DataMember(Order = 13)]
    public Vec3 Direction { get; set; } = Vec3.UnitX;

    /// <summary>Primary spacing in millimetres.</summary>
    [DataMember(Order = 14)]
    public double Spacing { get; set; } = 20;

    /// <summary>Primary copy count including the original.</summary>
    [DataMember(Order = 15)]
    public int Count { get; set; } = 2;

    /// <summary>Second linear direction.</summary>
    [DataMember(Order = 16)]
    public Vec3 Direction2 { get; set; }

    /// <summary>Second spacing.</summary>
    [DataMember(Order = 17)]
    public double Spacing2 { get; set; }

    /// <summary>Second copy count including the original.</summary>
    [DataMember(Order = 18)]
    public int Count2 { get; set; } = 1;

    /// <summary>Total circular angle.</summary>
    [DataMember(Order = 19)]
    public double AngleDeg { get; set; } = 90;

    /// <summary>Equal angular spacing flag.</summary>
    [DataMember(Order = 20)]
    public bool EqualSpacing { get; set; }

    /// <summary>Skipped one-based copy indexes.</summary>
    [DataMember(Order = 21)]
    public List<int> Skip { get; set; } = [];

    /// <summary>Source feature ids copied by the pattern.</summary>
    public override IEnumerable<string> References() {
        return SourceIds;
    }

    /// <summary>Linear, circular or mirror.</summary>
    public List<Rigid3> Transforms() {
        List<Rigid3> result = [];
        if (Kind == PatternKind.Mirror) {
            // A zero normal cannot be normalised, so it is rejected before Unit() is called.
            if (Direction.Length < 1e-12) {
                throw SmFeature.Error("SM-E280", "Pháp tuyến mặt đối xứng bằng 0.");
            }

            result.Add(Rigid3.Reflection(Point, Direction));
            return result;
        }

        if (Kind != PatternKind.Circular) {
            // Count and Count2 include the original, so 1 is allowed and simply gives no copies
            // along that direction.
            if (Count < 1 || Count2 < 1 || Direction.Length < 1e-12) {
                throw SmFeature.Error("SM-E280", "Linear pattern cần số bản ≥ 1 và hướng khác 0.");
            }

            // Primary direction X Secondary grid; the original is never duplicated.
            Vec3 step = Direction.Unit() * Spacing;
            // A zero second direction collapses the second row onto the first; Count2 must then
            // stay 1, or copies would stack on each other.
            Vec3 step2 = Direction2.Length >= 1e-12
                ? Direction2.Unit() * Spacing2
                : Vec3.Zero;
            for (int j = 0; j < Count2; j++) {
                for (int i = 0; i < Count; i++) {
                    if (i == 0 && j == 0) {
                        continue;
                    }

                    // Grid offset i·step + j·step2; with Count 3, Count2 2, this gives 5
                    // transforms, since cell (0,0) is the original.
                    result.Add(Rigid3.Translation(step * i + step2 * j));
                }
            }

            return result;
        }

        // A circular pattern needs at least one copy besides the original.
        if (Count < 2 || Direction.Length < 1e-12) {
            throw SmFeature.Error("SM-E280", "Circular pattern cần ≥ 2 bản và trục khác 0.");
        }

        // With equal spacing, a full 360° turn splits into Count gaps so the last copy does not
        // land on the original; any other total splits into Count - 1 gaps so the last copy sits
        // at the end angle. Example: Count 4, 360° gives 90° steps; Count 4, 90° gives 30° steps.
        // Without equal spacing, AngleDeg is the step between neighbouring copies.
        double angle = EqualSpacing ? AngleDeg / (Math.Abs(AngleDeg - 360.0) < 1e-9 ? Count : Count - 1) : AngleDeg;
        // Starts at 1 because index 0 would be the identity, which is the original itself.
        for (int i = 1; i < Count; i++) {
            result.Add(Rigid3.Rotation(Point, Direction, angle * i * Math.PI / 180.0));
        }

        return result;
    }

    /// <summary>Inserts the transformed copies of every source feature.</summary>
    public override void Apply(RegenContext ctx) {
        if (SourceIds.Count == 0) {
            throw SmFeature.Error("SM-E280", "Pattern chưa chọn feature nguồn.");
        }

        List<Rigid3> transforms = Transforms();
        int made = 0;
        for (int s = 0; s < SourceIds.Count; s++) {
            SmFeature source = ctx.Part.Features.FirstOrDefault(f => f.Id == SourceIds[s])
                ?? throw SmFeature.Error("SM-E010", $"Không tìm thấy feature nguồn '{SourceIds[s]}'.");
            // A source placed after the pattern would be regenerated later, so copying it here
            // would use geometry that does not exist yet.
            if (ctx.Part.Features.IndexOf(source) > ctx.Part.Features.IndexOf(this)) {
                throw SmFeature.Error("SM-E280", "Feature nguồn phải đứng trước pattern.");
            }

            // Suppressed sources are skipped without a warning; they count neither as made nor as
            // failed.
            if (source.Suppressed) {
                continue;
            }

            for (int i = 0; i < transforms.Count; i++) {
                // Skip holds one-based indexes matching the numbers shown in warnings, so
                // transform i is checked as i + 1.
                if (Skip.Contains(i + 1)) {
                    continue;
                }

                // Copy originals only: clones of the sources copied earlier must
                // not receive the transform again, which would multiply it.
                SmFeature copy = SmJson.CloneFeature(source);
                // The id is unique per pattern, source position and copy index, so regenerations
                // produce the same ids.
                copy.Id = $"{this.Id}.{s}.{i + 1}";

                // Log why a copy cannot be mapped before skipping it, so the
                // modeler knows which parts disappear.
                PoseSolver.Result before = CornerTools.Solve(ctx);
                string? problem = PatternMapper.Map(ctx, before, source, copy, transforms[i]);
                if (problem != null) {
                    ctx.Log(MessageLevel.Warning, "SM-W281", this.Id,
                        $"Bản {i + 1} của {source.Id}: {problem}");
                    continue;
                }

                try {
                    copy.Apply(ctx);
                    made++;
                } catch (SmFeatureException exc) {
                    ctx.Log(MessageLevel.Warning, "SM-W281", this.Id,
                        $"Bản {i + 1} của {source.Id}: {exc.Code} {exc.Message}");
                }
            }
        }

        // The pattern fails only when every copy was skipped, failed or suppressed.
        if (made == 0) {
            throw SmFeature.Error("SM-E281", "Pattern không tạo được bản sao nào.");
        }
    }
}
