/*
 * An immutable key/value pair: Key and Value can be set only through the two-argument constructor,
 * otherwise they stay null.
 */
namespace Valvarel.RemoteAdministrator.Models {
    public class SettingEntry {
        public SettingEntry() {
        }

        public SettingEntry(string key, string value) {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }
}
