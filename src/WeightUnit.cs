using System.ComponentModel;

namespace Plugin.Common
{
    /// <summary>
    /// The description of each unit is the text kept in a weight's "_unit" column.
    /// </summary>
    public enum WeightUnit
    {
        [Description("kg")]
        KG,
        [Description("g")]
        G,
        [Description("mg")]
        MG,
        [Description("t")]
        T,
        [Description("lb")]
        LB,
        [Description("oz")]
        OZ
    }
}
