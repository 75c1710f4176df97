// Stand-in for the maker's CommonUtils.OsExecute: runs a program and hands back its exit code and output.
namespace CommonUtils.OsExecute
{
    using System.Diagnostics;
    using CommonUtils.OsDebugLog;

    public interface IOsExecute
    {
        /// <summary>Runs <paramref name="program"/> (found on PATH where it has no folder) and waits for it.</summary>
        /// <param name="output">What the program wrote to its standard output.</param>
        /// <returns>The program's exit code.</returns>
        int Execute(string program, string arguments, out string output);
    }

    public class OsExecute : IOsExecute
    {
        public int Execute(string program, string arguments, out string output)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Logger.Instance.Log(LogLevel.Debug, $"'{program} {arguments}' exited with {process.ExitCode}{(error.Result.Length > 0 ? ": " + error.Result.Trim() : string.Empty)}");
                return process.ExitCode;
            }
        }
    }
}
