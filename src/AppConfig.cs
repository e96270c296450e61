/*
 * Reads appsettings.json from the program's base directory into a flat string-to-string map and
 * serves lookups by key; AppConfigKeys holds key names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Config.App
{
    public static class AppConfig
    {
        /// <summary>
        /// Loaded on first use of AppConfig; a missing or malformed file, or a non-string value,
        /// makes that use and every later one throw TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, string> _values =
            JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

        /// <summary>
        /// The key's value in appsettings.json beside the program, read once.
        /// </summary>
        public static string Get(string key)
        {
            // A key absent from the file throws KeyNotFoundException.
            return _values[key];
        }
    }

    public static class AppConfigKeys
    {
        public static class OPC
        {
            public const string NODE_PREFIX = "OPC.NodePrefix";
        }
    }
}
