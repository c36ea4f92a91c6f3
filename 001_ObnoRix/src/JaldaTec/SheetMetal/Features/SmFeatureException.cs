/*
 * Exception that pairs a feature error code, such as SM-E220, with its message.
 */
namespace JaldaTec.SheetMetal.Features;

public sealed class SmFeatureException : Exception
{
    public SmFeatureException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
