/*
 * Placeholder: filled by the issue that names this command's job.
 */

namespace SpecSync.Tasks
{
    public class PushTask
    {
        public CommandResult Execute() => throw new NotSupportedException("Not available yet.");
    }
}
