/*
 * Runs a CliHandler in-process in a chosen working folder and captures what it writes to
 * Console.Out and Console.Error, then puts the console writers and the current directory back.
 * Both are process-wide, so the assembly attribute turns off parallel test runs; two runs at once
 * would swap each other's writers and folders. TempFolder gives each test a scratch folder that it
 * deletes afterwards.
 */
using SpecSync.CLI;
using SpecSync.IO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpecSync.Tests;

/// <summary>
/// Runs the tool as Program.Main does, in a folder of its own, and captures what it prints.
/// </summary>
public class CliRun
{
    public int ExitCode { get; private init; }
    public string Output { get; private init; } = "";
    public string Error { get; private init; } = "";
    public string All => Output + Error;

    /// <summary>
    /// The default handler works on the real file system.
    /// </summary>
    public static CliRun Run(string folder, params string[] args) => Run(new CliHandler(FileSystem.Instance), folder, args);

    public static CliRun Run(CliHandler handler, string folder, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // The old writers and folder are saved before anything is swapped, so the finally block
        // can always restore them.
        var (previousOut, previousError, previousFolder) = (Console.Out, Console.Error, Directory.GetCurrentDirectory());
        Console.SetOut(output);
        Console.SetError(error);
        Directory.SetCurrentDirectory(folder);
        try
        {
            // Blocks on the async Run, and the handler's return value becomes the exit code.
            var exitCode = handler.Run(args).GetAwaiter().GetResult();
            // The writers are read inside the try, before the console is restored.
            return new CliRun { ExitCode = exitCode, Output = output.ToString(), Error = error.ToString() };
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
            Directory.SetCurrentDirectory(previousFolder);
        }
    }
}

/// <summary>
/// A fresh temporary folder, deleted on dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates a new, uniquely named folder under the system temp folder when it is
    /// constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("specsync-test-").FullName;

    public string Write(string relativePath, string content)
    {
        var fullPath = System.IO.Path.Combine(Path, relativePath);
        // Creates any missing parent folders, so paths such as "sub/my.json" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, content);
        return fullPath;
    }

    public string Read(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Path, relativePath));

    /// <summary>
    /// The delete is recursive, so nested files go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
