// Stand-in for the nesting core: the solver program refused the request or stopped ("part_too_large", "bad_sheet", ...).
namespace NestSolver
{
    public sealed class NestSolverException : Exception
    {
        public string Kind { get; }

        public NestSolverException(string kind, string message) : base(message)
        {
            Kind = kind;
        }
    }
}
