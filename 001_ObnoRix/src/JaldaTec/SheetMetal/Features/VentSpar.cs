/*
 * Holds serializable data for one circular bar, a 2D centre and a radius, with no validation or
 * behaviour of its own.
 */
using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Một thanh chắn tròn: tâm và bán kính.</summary>
[DataContract(Name = "VentSpar", Namespace = "jaldatec")]
public sealed class VentSpar
{
    [DataMember(Order = 1)] public Vec2 Center { get; set; }
    [DataMember(Order = 2)] public double Radius { get; set; }
}
