/*
 * Untracked key, value and state triple used as a setting entry.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public class PolicySettingEntry
    {
        public PolicySettingEntry()
        {
        }

        public PolicySettingEntry(string key, string value, PolicyPropertyState state)
        {
            Key = key;
            Value = value;
            State = state;
        }

        /// <summary>
        /// Get-only, so only the three-argument constructor can set it; the parameterless one
        /// leaves it null for the object's lifetime.
        /// </summary>
        public string Key { get; }

        public string Value { get; set; }

        public PolicyPropertyState State { get; set; }
    }
}
