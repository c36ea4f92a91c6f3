/*
 * Base for serializable sheet-metal features. Each feature has an id, a name and a suppression
 * flag, lists the ids it depends on through References, and changes the model in Apply against a
 * RegenContext.
 */
using System.Runtime.Serialization;
using JaldaTec.SheetMetal.Engine;

namespace JaldaTec.SheetMetal.Features;

[DataContract(Namespace = "jaldatec")]
public abstract class SmFeature
{
    /// <summary>
    /// The default id is the first 8 hex characters of a new GUID in "N" format.
    /// </summary>
    [DataMember(Order = 1)]
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);

    [DataMember(Order = 2)]
    public string Name { get; set; } = "";

    [DataMember(Order = 3)]
    public bool Suppressed { get; set; }

    public abstract string TypeName { get; }

    public abstract void Apply(RegenContext ctx);

    public virtual IEnumerable<string> References() => Array.Empty<string>();

    protected static SmFeatureException Error(string code, string message) => new SmFeatureException(code, message);
}
