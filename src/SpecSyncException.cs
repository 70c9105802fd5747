/*
 * An expected failure of an operation (a refused login, an unknown project, a missing file); the
 * command prints its message and ends with CommandResult.Error.
 */
namespace SpecSync
{
    public class SpecSyncException : Exception
    {
        public SpecSyncException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }
}
