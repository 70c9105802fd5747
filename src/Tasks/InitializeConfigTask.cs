/*
 * Placeholder: filled by the issue that names this command's job.
 */
using SpecSync.Configuration.Wizards;

namespace SpecSync.Tasks
{
    public class InitializeConfigTask
    {
        public CommandResult Execute(InitializeConfigContext context) => throw new NotSupportedException("Not available yet.");
    }
}
