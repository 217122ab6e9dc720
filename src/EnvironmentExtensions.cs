using System.Diagnostics;

namespace RemoSharpRhino
{
    /// <summary>
    /// Environment.TickCount64 is missing on net48, so its milliseconds come from Stopwatch.
    /// </summary>
    internal static class EnvironmentExtensions
    {
        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }
    }
}
