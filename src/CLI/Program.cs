/*
 * Entry point: runs CliHandler on FileSystem.Instance and returns its result as the exit code.
 */
using System.Threading.Tasks;
using SpecSync.IO;

namespace SpecSync.CLI
{
    partial class Program
    {
        static async Task<int> Main(string[] args)
        {
            CliHandler cliHandler = new CliHandler(FileSystem.Instance);
            return await cliHandler.Run(args);
        }
    }
}
