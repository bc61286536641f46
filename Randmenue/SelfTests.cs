/*
 * Check adds a PASS line to the shared results list or throws; Report adds any failure and writes
 * every line to test-results/name.txt under the app directory.
 */
using System.IO;
using System.Text.Json;

namespace Randmenue;

internal static partial class SelfTests
{
    private static void Check(bool value, string description)
    {
        if (!value)
        {
            throw new InvalidOperationException(description);
        }

        results.Add("PASS " + description);
    }

    private static int Report(string name, Exception? error = null)
    {
        if (error != null)
        {
            results.Add("FAIL " + error);
        }

        string directory = Path.Combine(AppContext.BaseDirectory, "test-results");
        Directory.CreateDirectory(directory);
        File.WriteAllLines(Path.Combine(directory, name + ".txt"), results);
        // Returns 1 when an error was given and 0 otherwise.
        return error != null ? 1 : 0;
    }
}
