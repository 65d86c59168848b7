/*
 * Starts a program with the given arguments and extra environment variables, reads all its
 * standard output, waits for it to exit, and returns that text.
 */
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Runs a program as its users do and gives back what it printed.
/// </summary>
internal static class Processes
{
    public static string Run(string fileName, IDictionary<string, string> environment, params string[] arguments)
    {
        ProcessStartInfo start = new ProcessStartInfo(fileName) { RedirectStandardOutput = true };
        foreach (string argument in arguments)
        {
            // ArgumentList keeps each argument whole, so one containing spaces is not split.
            start.ArgumentList.Add(argument);
        }

        foreach (KeyValuePair<string, string> variable in environment)
        {
            // Adds a variable or replaces an inherited one of the same name.
            start.Environment[variable.Key] = variable.Value;
        }

        using (Process process = Process.Start(start))
        {
            // Output is read to the end before waiting, because the child can block on a full
            // output pipe and never exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
