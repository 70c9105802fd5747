/*
 * What the init and upgrade commands hand to the engine.
 */
namespace SpecSync.Configuration.Wizards
{
    public class InitializeConfigContext
    {
        public string? ProjectUrl { get; set; }
        public string? ConfigFilePath { get; set; }
    }

    public class ConfigUpgradeContext
    {
        public string? ConfigFilePath { get; set; }
    }
}
