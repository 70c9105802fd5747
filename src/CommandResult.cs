/*
 * The outcome of a command; its numeric value is the process exit code (see CliHandlerBase.GetExitCode).
 */
namespace SpecSync
{
    public enum CommandResult
    {
        Success = 0,
        Warning = 1,
        Error = 2,
        InvalidConfiguration = 3,
        InvalidArgument = 4
    }
}
