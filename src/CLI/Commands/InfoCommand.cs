/*
 * Declares the 'info' command; it adds no options or behaviour beyond its base class.
 */
namespace SpecSync.CLI.Commands
{
    public class InfoCommand : SpecSyncCommand
    {
        public InfoCommand() : base("info", "Display configuration and license information.")
        {
        }
    }
}
