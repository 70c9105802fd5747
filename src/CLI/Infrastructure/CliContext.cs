/*
 * Bundles the parse result of one command-line invocation with the file system, so option readers
 * and command actions receive both together.
 */
using System.CommandLine;

namespace SpecSync.CLI.Infrastructure
{
    public class CliContext
    {
        public CliContext(ParseResult parseResult, SpecSync.IO.IFileSystem fileSystem)
        {
            this.ParseResult = parseResult;
            this.FileSystem = fileSystem;
        }

        public ParseResult ParseResult { get; }

        public SpecSync.IO.IFileSystem FileSystem { get; }
    }
}
