using System.ComponentModel;

namespace Plugin.Common
{
    /// <summary>
    /// The description of each condition is the SQL operator that SelectTableData writes.
    /// </summary>
    public enum ConditionType
    {
        NONE,
        [Description("=")]
        EQUAL,
        [Description("!=")]
        NOT_EQUAL,
        [Description("<")]
        LESS,
        [Description("<=")]
        LESS_EQUAL,
        [Description(">")]
        GREATER,
        [Description(">=")]
        GREATER_EQUAL
    }
}
