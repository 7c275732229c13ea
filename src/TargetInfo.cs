/*
 * Holds board properties as string pairs for SysGetInfo. Add throws on a key already present,
 * GetValue returns null for an absent key, and Keys exposes the dictionary's live key collection.
 */
using System.Collections.Generic;

namespace Zalmerio.FctTool.Core
{
    class TargetInfo
    {
        Dictionary<string, string> targetProperties;

        public TargetInfo()
        {
            targetProperties = new Dictionary<string, string>();
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return targetProperties.Keys;
            }
        }

        public void Add(string key, string value)
        {
            targetProperties.Add(key, value);
        }

        public string GetValue(string key)
        {
            targetProperties.TryGetValue(key, out string res);
            return res;
        }
    }
}
