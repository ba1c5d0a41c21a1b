namespace Plugin.Common
{
    public class DeviceField
    {
        public string Ident { get; set; }

        public DataTypeIEC DataTypeIEC { get; set; }

        /// <summary>
        /// The field is part of the table's secondary key.
        /// </summary>
        public bool Index { get; set; }

        public int Bits { get; set; }

        /// <summary>
        /// Text size of a STRING or WSTRING column, set by DatabaseFactory.UpdateTableSchema.
        /// </summary>
        public int Size { get; set; }

        public ConditionType ConditionType { get; set; }

        /// <summary>
        /// Value compared by SelectTableData; a Weight for a WEIGHT field.
        /// </summary>
        public object ConditionValue { get; set; }
    }
}
