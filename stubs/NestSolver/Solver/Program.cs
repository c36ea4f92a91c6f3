// Stand-in for the nesting core: reads a NestRequest (JSON) on stdin, writes a NestResponse (JSON) on stdout,
// or {"error": kind, "message": text} with exit code 2. "-v" writes progress lines on stderr.
using System.Text.Json;
using NestSolver;
using NestSolver.Solver;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
Action<string> log = args.Contains("-v") ? Console.Error.WriteLine : _ => { };
NestRequest request;
try
{
    request = JsonSerializer.Deserialize<NestRequest>(Console.In.ReadToEnd(), json);
    if (request == null) throw new JsonException("empty request");
}
catch (JsonException ex)
{
    Console.Out.Write(JsonSerializer.Serialize(new { error = "bad_request", message = ex.Message }, json));
    return 2;
}
try
{
    Console.Out.Write(JsonSerializer.Serialize(Packer.Run(request, log), json));
    return 0;
}
catch (NestSolverException ex)
{
    Console.Out.Write(JsonSerializer.Serialize(new { error = ex.Kind, message = ex.Message }, json));
    return 2;
}
