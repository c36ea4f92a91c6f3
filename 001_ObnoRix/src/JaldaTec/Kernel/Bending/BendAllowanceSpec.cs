using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Bending;

/// <summary>
/// Settings that decide how a bend allowance is computed: the profile and material to
/// resolve from, groove checks, and an optional quick mode with its value.
/// </summary>
[DataContract]
public sealed class BendAllowanceSpec
{
    /// <summary>The profile to resolve from; empty by default.</summary>
    [DataMember(Order = 1)] public string ProfileId { get; set; } = "";

    /// <summary>The material to look up.</summary>
    [DataMember(Order = 2)] public string MaterialId { get; set; } = "";

    /// <summary>An optional rule override; empty by default.</summary>
    [DataMember(Order = 3)] public string RuleIdOverride { get; set; } = "";

    /// <summary>How much material must remain where a bend sits over a groove, in mm.</summary>
    [DataMember(Order = 4)] public double GrooveRemainMm { get; set; }

    /// <summary>Whether a <b>back</b> groove is checked as well.</summary>
    [DataMember(Order = 5)] public bool BackGroove { get; set; }

    /// <summary>Which quick allowance mode applies.</summary>
    [DataMember(Order = 6)] public QuickAllowanceType Quick { get; set; }

    /// <summary>The value the quick mode uses; 0.5 by default.</summary>
    [DataMember(Order = 7)] public double QuickValue { get; set; } = 0.5;

    /// <summary>The lower-die V opening in mm; <c>0</c> when unknown.</summary>
    [DataMember(Order = 8)] public double DieVMm { get; set; }

    /// <summary>Build the explicit-<i>K</i> mode from a bare number (the model's public input).</summary>
    public static BendAllowanceSpec KFactor(double k)
        => new() { Quick = QuickAllowanceType.KFactor, QuickValue = k };

    /// <summary>Resolve from the bundled profile data for a material.</summary>
    public static BendAllowanceSpec FromProfile(string materialId)
        => new() { MaterialId = materialId ?? "" };

    /// <summary>
    /// A shallow copy is enough here because every member is a string, number, bool or enum.
    /// </summary>
    public BendAllowanceSpec Clone() => (BendAllowanceSpec)MemberwiseClone();
}
