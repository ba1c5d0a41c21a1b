/*
 * Runs DatabaseFactory through one device's lifetime in a fixed order. The device and its
 * three-field table are built in memory, and UpdateTableSchema is called first, before any column
 * is listed or any row is written. Three rows go in through the DataTable that GetDataTable
 * returns. After CompactAndRepair, a condition on the weight field chooses the rows that
 * SelectTableData prints. It then selects a table that was never added to the device. Last, it
 * clears and deletes the real table, printing the row count after ClearTable and TableExists
 * before and after DeleteTable.
 */
using System;
using System.Data;

namespace Plugin.Common.Example
{
    /// <summary>
    /// Uses DatabaseFactory as a caller does: one device with one table, its schema, a few rows,
    /// a compact, a filtered select, and a table that is cleared and then dropped.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Device device = new Device { Project = new Project { Name = "Example" }, GUID = Guid.NewGuid().ToString() };
            DeviceTable table = new DeviceTable { Name = "Weighings", Device = device };
            table.fields.Add(new DeviceField { Ident = "Lot", DataTypeIEC = DataTypeIEC.STRING, Bits = 88, Index = true });
            table.fields.Add(new DeviceField { Ident = "Count", DataTypeIEC = DataTypeIEC.INT });
            table.fields.Add(new DeviceField { Ident = "Gross", DataTypeIEC = DataTypeIEC.WEIGHT });
            device.Tables.Add(table);

            DatabaseFactory.UpdateTableSchema(device);
            foreach (DataColumn column in DatabaseFactory.GetTableColumns(device, table.Name))
            {
                Console.WriteLine(column.ColumnName + ": " + column.DataType.Name);
            }

            DataTable data = DatabaseFactory.GetDataTable(table);
            AddRow(data, "L-001", 3, 2.5, "kg");
            AddRow(data, "L-002", 1, 750, "g");
            AddRow(data, "L-003", 2, 1.2, "kg");
            Console.WriteLine("UpdateTableData: " + DatabaseFactory.UpdateTableData(device, data));

            DatabaseFactory.CompactAndRepair(device);
            Weight oneKg = new Weight { Unit = WeightUnit.KG, Value = 1 };
            // Update(true, true) sets ValueKg to 1 * 1 = 1 for KG; without this call ValueKg would
            // stay 0.
            oneKg.Update(true, true);
            // fields[2] is Gross, the third field added; GREATER_EQUAL carries the description
            // ">=".
            table.fields[2].ConditionType = ConditionType.GREATER_EQUAL;
            table.fields[2].ConditionValue = oneKg;
            Console.WriteLine("Gross >= 1 kg:");
            foreach (DataRow row in DatabaseFactory.SelectTableData(table).Rows)
            {
                Console.WriteLine("  " + row["Lot"] + ", " + row["Count"] + ", " + row["Gross"] + " " + row["Gross_unit"] + ", Gross_kg " + row["Gross_kg"]);
            }

            // This table is never added to device.Tables, so it names a table the device does not
            // have.
            DeviceTable missing = new DeviceTable { Name = "Missing", Device = device };
            Console.WriteLine("SelectTableData on a missing table gives null: " + (DatabaseFactory.SelectTableData(missing) == null));
            Console.WriteLine("TableExists: " + DatabaseFactory.TableExists(device, table.Name));
            DatabaseFactory.ClearTable(device, table.Name);
            Console.WriteLine("after ClearTable, rows: " + DatabaseFactory.SelectTableData(table).Rows.Count);
            DatabaseFactory.DeleteTable(device, table.Name);
            Console.WriteLine("after DeleteTable, TableExists: " + DatabaseFactory.TableExists(device, table.Name));
        }

        /// <summary>
        /// Gross_kg is left unset here. The unit text is a WeightUnit description such as "kg" or
        /// "g". Assigning through row[...] throws ArgumentException for a column that GetDataTable
        /// did not create.
        /// </summary>
        private static void AddRow(DataTable data, string lot, short count, double gross, string unit)
        {
            DataRow row = data.NewRow();
            row["Lot"] = lot;
            row["Count"] = count;
            row["Gross"] = gross;
            row["Gross_unit"] = unit;
            data.Rows.Add(row);
        }
    }
}
