/*
 * Applies 'path/to/setting=value' overrides to a configuration. The path is the one of the JSON
 * file (camelCase keys, matched case-insensitively), e.g. 'toolSettings/outputLevel=Verbose'; the
 * value is converted to the type of the setting, a list takes ';'-separated items, and a path into
 * a dictionary setting sets one entry, e.g. 'publishTestResults/testRunSettings/name=Run 1'.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SpecSync.IO;

namespace SpecSync.Configuration
{
    public static class ConfigUtils
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(SpecSyncConfigurationLoader.JsonSettings);

        /// <summary>
        /// The command line splits option values on ';', so an entry without '=' is the next list
        /// item of the entry before it. onApplied gets one line per setting applied.
        /// </summary>
        public static void OverrideConfigSettings(SpecSyncConfiguration config, string[]? overrides, IFileSystem fileSystem, Action<string> onApplied)
        {
            if (overrides == null || overrides.Length == 0)
                return;

            var entries = new List<string>();
            foreach (var entry in overrides)
            {
                if (!entry.Contains('=') && entries.Count > 0)
                    entries[^1] += ";" + entry;
                else
                    entries.Add(entry);
            }

            var applied = new List<string>();
            foreach (var entry in entries)
            {
                var separatorIndex = entry.IndexOf('=');
                if (separatorIndex <= 0)
                    throw new SpecSyncConfigurationException($"Invalid configuration override '{entry}', it should be in the form 'path/to/setting=value'.");
                var path = entry.Substring(0, separatorIndex).Trim();
                var value = entry.Substring(separatorIndex + 1).Trim();
                applied.Add($"  {SetValue(config, path, value)} = {value}");
            }
            onApplied(string.Join(Environment.NewLine, applied));
        }

        /// <summary>
        /// Walks the path through the configuration model, creating missing sections, and returns
        /// the path with the names of the file.
        /// </summary>
        private static string SetValue(SpecSyncConfiguration config, string path, string value)
        {
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length == 0)
                throw new SpecSyncConfigurationException($"Unknown configuration setting '{path}' in configuration override.");
            object current = config;
            var resolvedPath = new List<string>();
            for (int i = 0; i < segments.Length; i++)
            {
                var contract = Serializer.ContractResolver.ResolveContract(current.GetType());
                bool isLast = i == segments.Length - 1;
                if (contract is JsonDictionaryContract dictionaryContract && isLast)
                {
                    ((System.Collections.IDictionary)current)[segments[i]] = ConvertValue(value, dictionaryContract.DictionaryValueType!, path);
                    resolvedPath.Add(segments[i]);
                    break;
                }

                var property = (contract as JsonObjectContract)?.Properties.GetClosestMatchProperty(segments[i]);
                if (property == null || property.Ignored || !property.Writable)
                    throw new SpecSyncConfigurationException($"Unknown configuration setting '{path}' in configuration override.");
                resolvedPath.Add(property.PropertyName!);

                if (isLast)
                {
                    property.ValueProvider!.SetValue(current, ConvertValue(value, property.PropertyType!, path));
                    break;
                }

                var next = property.ValueProvider!.GetValue(current);
                if (next == null)
                {
                    var section = Serializer.ContractResolver.ResolveContract(property.PropertyType!);
                    if (section is not JsonObjectContract && section is not JsonDictionaryContract || section.DefaultCreator == null)
                        throw new SpecSyncConfigurationException($"Unknown configuration setting '{path}' in configuration override.");
                    next = section.DefaultCreator();
                    property.ValueProvider.SetValue(current, next);
                }
                current = next;
            }
            return string.Join("/", resolvedPath);
        }

        /// <summary>
        /// Converts the text as the configuration file would: 'true', '12', an enum name, a
        /// string, or ';'-separated items for a list or array.
        /// </summary>
        private static object? ConvertValue(string value, Type type, string path)
        {
            var contract = Serializer.ContractResolver.ResolveContract(type);
            JToken token = contract is JsonArrayContract
                ? new JArray(value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                : new JValue(value);
            try
            {
                var result = token.ToObject(type, Serializer);
                if (result is Enum && !Enum.IsDefined(type.IsEnum ? type : Nullable.GetUnderlyingType(type)!, result))
                    throw new FormatException();
                return result;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                throw new SpecSyncConfigurationException($"Invalid value '{value}' for configuration setting '{path}' in configuration override.", ex);
            }
        }
    }
}
