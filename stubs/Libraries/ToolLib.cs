// Replacement for the rage.ToolLib library, which can't be had here, with only the member that
// WaveEncoder calls.
using System.Collections.Generic;

namespace rage.ToolLib
{
    public static class Utility
    {
        /// <summary>
        /// Parses key/value pairs such as "decrease=2,increase=4".
        /// </summary>
        public static Dictionary<string, string> ParseKeyValueString(string text)
        {
            var pairs = new Dictionary<string, string>();
            foreach (string pair in text.Split(','))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                pairs[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return pairs;
        }
    }
}
