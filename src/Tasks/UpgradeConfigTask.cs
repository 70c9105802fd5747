/*
 * Placeholder: filled by the issue that names this command's job.
 */
using SpecSync.Configuration.Wizards;

namespace SpecSync.Tasks
{
    public class UpgradeConfigTask
    {
        public CommandResult Execute(ConfigUpgradeContext context) => throw new NotSupportedException("Not available yet.");
    }
}
