// Stand-in for the Access database engine's OLE DB provider (System.Data.OleDb over
// Microsoft.ACE.OLEDB), which needs Windows; Mono's own OleDb classes only throw
// NotImplementedException. It reads the database files of the DAO stand-in (stubs/Dao.cs)
// through the same code, and understands only the SELECTs that DatabaseFactory writes:
// "Select * From [T]", optionally with WHERE conditions "[column] op ?" or "column=number"
// joined by AND.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Access.Dao;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            DataSource = (string)builder["data source"];
        }

        public string DataSource { get; }

        public void Open()
        {
            Database.Load(DataSource);
        }

        public void Close()
        {
        }
    }

    public class OleDbParameterCollection
    {
        internal List<object> values = new List<object>();

        /// <summary>
        /// Parameters are bound by position, in the order they are added; the name is not used.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            values.Add(value);
        }
    }

    public class OleDbCommand
    {
        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();
    }

    public class OleDbDataAdapter : IDisposable
    {
        public OleDbDataAdapter()
        {
        }

        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            SelectCommand = new OleDbCommand { CommandText = selectCommandText, Connection = new OleDbConnection(selectConnectionString) };
        }

        public OleDbCommand SelectCommand { get; set; }

        /// <summary>
        /// Adds the table's columns and its matching rows, left Unchanged; returns the row count.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            return Load(dataTable, true);
        }

        public DataTable FillSchema(DataTable dataTable, SchemaType schemaType)
        {
            // schemaType is ignored, and no PrimaryKey, MaxLength or AllowDBNull is set, unlike
            // OleDbDataAdapter.FillSchema.
            Load(dataTable, false);
            return dataTable;
        }

        public void Dispose()
        {
        }

        private int Load(DataTable dataTable, bool withRows)
        {
            Match query = Regex.Match(SelectCommand.CommandText, @"^\s*select\s+\*\s+from\s+\[(?<table>[^\]]+)\](\s+where\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase);
            if (query.Success == false)
            {
                throw new NotSupportedException(SelectCommand.CommandText);
            }
            // Reads the file as Database.Close last wrote it, so rows that a DAO Database has not
            // yet closed are not returned. The real provider sees each committed update.
            TableDef table = Database.Load(SelectCommand.Connection.DataSource)[query.Groups["table"].Value];

            foreach (Field field in table.Fields)
            {
                // Adding a column that the DataTable already has throws DuplicateNameException, so
                // Fill after FillSchema fails here; OleDbDataAdapter fills the existing columns
                // instead.
                DataColumn column = dataTable.Columns.Add(field.Name, field.ClrType);
                column.DefaultValue = field.ConstantDefault() ?? DBNull.Value;
            }
            if (withRows == false)
            {
                return 0;
            }

            List<string> columns = new List<string>();
            List<string> operators = new List<string>();
            List<object> values = new List<object>();
            int parameter = 0;
            foreach (string condition in Regex.Split(query.Groups["where"].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                if (condition.Trim().Length == 0)
                {
                    continue;
                }
                Match match = Regex.Match(condition, @"^\s*(\[(?<column>[^\]]+)\]|(?<column>\w+))\s*(?<op><>|<=|>=|=|<|>)\s*(?<value>.+?)\s*$");
                if (match.Success == false)
                {
                    throw new NotSupportedException(condition);
                }
                string value = match.Groups["value"].Value;
                columns.Add(match.Groups["column"].Value);
                operators.Add(match.Groups["op"].Value);
                if (value == "?")
                {
                    values.Add(SelectCommand.Parameters.values[parameter++]);
                }
                else
                {
                    values.Add(double.Parse(value, CultureInfo.InvariantCulture));
                }
            }

            int count = 0;
            foreach (Dictionary<string, object> row in table.rows)
            {
                bool matches = true;
                for (int x = 0; x < columns.Count && matches; x++)
                {
                    object stored = Recordset.Get(row, table.Fields[columns[x]].Name);
                    matches = stored is DBNull == false && Holds(Field.Compare(stored, values[x]), operators[x]);
                }
                if (matches)
                {
                    object[] items = new object[table.Fields.items.Count];
                    for (int x = 0; x < items.Length; x++)
                    {
                        items[x] = Recordset.Get(row, table.Fields[x].Name);
                    }
                    dataTable.LoadDataRow(items, true);
                    count++;
                }
            }
            return count;
        }

        private static bool Holds(int order, string comparison)
        {
            switch (comparison)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                default: return order >= 0;
            }
        }
    }
}
