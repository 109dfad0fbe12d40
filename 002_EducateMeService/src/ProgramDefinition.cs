using System;
using System.Collections.Generic;
using MemoryGuardian;

namespace EducateMeService
{
    /// <summary>
    /// A program the administrator listed, known by its process names or parts of its window title.
    /// Unclocked is the flag every child inherits; UserUnclocked holds a child's own flag where it
    /// differs.
    /// </summary>
    public class ProgramDefinition
    {
        public int ID = -1;
        public string ProgramDescription;
        public StringGuardian[] ProcessNames;
        public StringGuardian[] TitleNames;
        public BoolGuardian Unclocked;
        public Dictionary<string, bool> UserUnclocked = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 0 when unclocked for no child, 1 when for every child, 2 when only some children have it.
        /// </summary>
        public int GetThreeState()
        {
            if (UserUnclocked.Count > 0)
                return 2;
            return Unclocked ? 1 : 0;
        }

        public bool GetUserUnclocked(string username)
        {
            bool unclocked;
            if (UserUnclocked.TryGetValue(username, out unclocked))
                return unclocked;
            return Unclocked;
        }

        /// <summary>
        /// A process matches by its name, ignoring case, or when its title contains a title part.
        /// </summary>
        public bool Matches(string processName, string title)
        {
            foreach (StringGuardian name in ProcessNames)
                if (string.Equals(name.Value, processName, StringComparison.OrdinalIgnoreCase))
                    return true;
            foreach (StringGuardian part in TitleNames)
                if (part.Value.Length > 0 && title != null && title.IndexOf(part.Value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
}
