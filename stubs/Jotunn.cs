// Small replacement for the Jotunn library's mod compatibility check (Jotunn.dll).
using System.Collections.Generic;

namespace Jotunn.Utils
{
    public static class ModCompatibility
    {
        /// <summary>
        /// GUIDs of the plug-ins that the joined server listed; the game's part fills it.
        /// </summary>
        public static readonly HashSet<string> ServerPlugins = new HashSet<string>();

        public static bool IsModuleOnServer(string guid) => ServerPlugins.Contains(guid);
    }
}
