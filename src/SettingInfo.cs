/*
 * Pairs a setting id with its value and an error text that can be set later.
 */
namespace Zalmerio.FctTool.Core
{
    public class SettingInfo
    {
        public SettingInfo(string id, object value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; private set; }
        public object Value { get; private set; }
        public string Error { get; set; }
    }
}
