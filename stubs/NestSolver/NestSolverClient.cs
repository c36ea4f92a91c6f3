// Stand-in for the nesting core: starts the solver program, sends the request as JSON on its stdin,
// passes its stderr lines to the log callback and reads the JSON answer from its stdout.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace NestSolver
{
    public sealed class NestSolverClient
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly string _exe;
        private readonly string[] _args;

        public NestSolverClient(string exe, string[] args)
        {
            _exe = exe;
            _args = args ?? Array.Empty<string>();
        }

        /// <summary>
        /// Runs the solver once. Throws Win32Exception when the program cannot be started,
        /// NestSolverException when it refuses the request, stops or times out, and
        /// OperationCanceledException when cancelled (the process is killed).
        /// </summary>
        public async Task<NestResponse> RunAsync(NestRequest request, TimeSpan timeout, CancellationToken cancel, Action<string> onLogLine)
        {
            var psi = new ProcessStartInfo(_exe)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (string a in _args) psi.ArgumentList.Add(a);
            using var proc = Process.Start(psi);
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            string lastLog = "";
            Task log = Task.Run(async () =>
            {
                string line;
                while ((line = await proc.StandardError.ReadLineAsync()) != null)
                {
                    lastLog = line;
                    onLogLine?.Invoke(line);
                }
            });
            using (var input = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)))
                await input.WriteAsync(JsonSerializer.Serialize(request, Json));

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(timeout);
            try
            {
                await proc.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                proc.Kill(entireProcessTree: true);
                cancel.ThrowIfCancellationRequested();
                throw new NestSolverException("timeout", "The solver gave no answer within " + timeout + ".");
            }
            string text = await output;
            await log;

            JsonDocument doc;
            try { doc = JsonDocument.Parse(text); }
            catch (JsonException)
            {
                throw new NestSolverException("crash", "The solver exited with code " + proc.ExitCode + " without an answer. " + lastLog);
            }
            using (doc)
            {
                if (doc.RootElement.TryGetProperty("error", out JsonElement kind))
                {
                    string message = doc.RootElement.TryGetProperty("message", out JsonElement m) ? m.GetString() : "";
                    throw new NestSolverException(kind.GetString(), message);
                }
                return doc.RootElement.Deserialize<NestResponse>(Json);
            }
        }
    }
}
