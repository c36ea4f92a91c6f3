/*
 * Immutable record of one consistency-check result, holding level, code, subject and message. Null
 * strings become empty ones, so ToString always yields "Level [Code] Subject: Message" without
 * null text.
 */
namespace ToolCore.SheetMetal
{
    /// <summary>
    /// Một phát hiện từ việc kiểm tra tính nhất quán.
    /// </summary>
    public sealed class ConsistencyFinding
    {
        public ConsistencyFinding(ConsistencyLevel level, string code, string subject, string message)
        {
            Level = level;
            Code = code ?? "";
            Subject = subject ?? "";
            Message = message ?? "";
        }

        public ConsistencyLevel Level { get; }
        public string Code { get; }
        public string Subject { get; }
        public string Message { get; }

        public override string ToString()
        {
            return Level + " [" + Code + "] " + Subject + ": " + Message;
        }
    }
}
