/*
 * Exercises DatabaseFactory end to end against device tables. Each test builds a table with
 * NewTable, writes rows with Insert (GetDataTable, then UpdateTableData) and reads them back with
 * Rows (SelectTableData). Between those steps the tests change field types, keys and conditions
 * and call UpdateTableSchema or CompactAndRepair, so what the table holds depends on the order of
 * calls. Results of UpdateTableData are compared as exact codes, 0 where the write should land.
 * The last test checks that a GenericCell keeps its row and column through binary serialization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Plugin.Common.Tests
{
    public class DatabaseFactoryTests
    {
        /// <summary>
        /// A new device, with its own GUID, holding one table of a STRING "Lot" key, an INT "Count"
        /// and a WEIGHT "Gross", whose schema is built.
        /// </summary>
        private static DeviceTable NewTable()
        {
            // Each call uses a fresh GUID, so each test works on its own device, even though every
            // table is named Weighings.
            Device device = new Device { Project = new Project { Name = "Tests" }, GUID = Guid.NewGuid().ToString() };
            DeviceTable table = new DeviceTable { Name = "Weighings", Device = device };
            // Index makes Lot the keyed column that the duplicate tests rely on; Bits 88 is the
            // only size hint, and the first test expects it to become Size 10.
            table.fields.Add(new DeviceField { Ident = "Lot", DataTypeIEC = DataTypeIEC.STRING, Bits = 88, Index = true });
            table.fields.Add(new DeviceField { Ident = "Count", DataTypeIEC = DataTypeIEC.INT });
            table.fields.Add(new DeviceField { Ident = "Gross", DataTypeIEC = DataTypeIEC.WEIGHT });
            device.Tables.Add(table);
            // The schema must exist before GetDataTable can return a table; for a table that was
            // never built it returns null.
            Assert.True(DatabaseFactory.UpdateTableSchema(device));
            return table;
        }

        /// <summary>
        /// Adds one row for each four values: Lot, Count, Gross and Gross_unit.
        /// </summary>
        private static int Insert(DeviceTable table, params object[] values)
        {
            DataTable data = DatabaseFactory.GetDataTable(table);
            // Callers pass a multiple of four values; for example, eight values run x = 0 and x =
            // 4 and add two rows.
            for (int x = 0; x < values.Length; x += 4)
            {
                DataRow row = data.NewRow();
                row["Lot"] = values[x];
                row["Count"] = values[x + 1];
                row["Gross"] = values[x + 2];
                row["Gross_unit"] = values[x + 3];
                data.Rows.Add(row);
            }
            // All rows go in one UpdateTableData call, so its single code covers the whole batch,
            // and the unique-key test shows that a failed batch keeps none of its rows.
            return DatabaseFactory.UpdateTableData(table.Device, data);
        }

        private static List<DataRow> Rows(DeviceTable table)
        {
            // Goes through SelectTableData, so any ConditionType set on the fields also filters
            // what this helper returns.
            return DatabaseFactory.SelectTableData(table).Rows.Cast<DataRow>().ToList();
        }

        [Fact]
        public void UpdateTableSchema_BuildsTypedColumnsWithWeightCompanions()
        {
            DeviceTable table = NewTable();

            DataColumnCollection columns = DatabaseFactory.GetTableColumns(table.Device, "Weighings");
            // AutoID comes first, and the WEIGHT field Gross is followed by three companion
            // columns: _unit, _raw and _kg.
            Assert.Equal(new[] { "AutoID", "Lot", "Count", "Gross", "Gross_unit", "Gross_raw", "Gross_kg" }, columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // INT maps to short; WEIGHT maps to a double value, a string unit and raw text, and a
            // double in kilograms.
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(short), typeof(double), typeof(string), typeof(string), typeof(double) }, columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(10, table.fields[0].Size);
            // An 11-character Lot against Size 10 is expected to give 3163 instead of 0.
            Assert.Equal(3163, Insert(table, "ElevenChars", 1, 1.0, "kg"));

            // After the change to WORD, 65535, which does not fit a short, has to round-trip as an
            // int.
            table.fields[1].DataTypeIEC = DataTypeIEC.WORD;
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));
            // Rows(table)[0] is expected to be this row.
            Assert.Equal(0, Insert(table, "A", 65535, 1.0, "kg"));
            Assert.Equal(65535, Rows(table)[0]["Count"]);
        }

        [Fact]
        public void UpdateTableSchema_RebuildsChangedKeyAndFields_DropsRemovedOnes()
        {
            DeviceTable table = NewTable();
            // Moving the key from Lot to Count lets the two A lots go in, while a repeated Count
            // of 2 then gives 3022.
            table.fields[0].Index = false;
            table.fields[1].Index = true;
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));
            Assert.Equal(0, Insert(table, "A", 1, 1.0, "kg", "A", 2, 1.0, "kg"));
            Assert.Equal(3022, Insert(table, "B", 2, 1.0, "kg"));

            // Count's type changes and Gross is removed in one pass; the Gross companions go with
            // it, and existing Count values come back as DBNull rather than converted.
            table.fields[1].DataTypeIEC = DataTypeIEC.DINT;
            table.fields.RemoveAt(2);
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));

            DataColumnCollection columns = DatabaseFactory.GetTableColumns(table.Device, "Weighings");
            Assert.Equal(new[] { "AutoID", "Lot", "Count" }, columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(typeof(int), columns["Count"].DataType);
            Assert.All(Rows(table), row => Assert.Equal(DBNull.Value, row["Count"]));

            table.fields[1].DataTypeIEC = DataTypeIEC.LREAL;
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));
            // Turning an existing field into WEIGHT adds its companions, which the check sees
            // through Count_raw.
            table.fields[1].DataTypeIEC = DataTypeIEC.WEIGHT;
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));
            Assert.Contains("Count_raw", DatabaseFactory.GetTableColumns(table.Device, "Weighings").Cast<DataColumn>().Select(c => c.ColumnName));
        }

        [Fact]
        public void CompactAndRepair_FillsWeights_RebuildsOnlyRowsThatChanged()
        {
            DeviceTable table = NewTable();
            // One weight is in kg and one in g, so repair must convert: 500 g becomes 0.5 kg.
            Assert.Equal(0, Insert(table, "A", 1, 2.0, "kg", "B", 2, 500.0, "g"));

            Assert.True(DatabaseFactory.CompactAndRepair(table.Device));
            List<DataRow> rows = Rows(table);
            Assert.Equal(new[] { 2.0, 0.5 }, rows.Select(r => (double)r["Gross_kg"]));
            // Gross_raw holds an XML-serialized Weight whose Value keeps the original 500.
            Assert.Equal(500.0, Serialize.XmlDeserializeFromString<Weight>((string)rows[1]["Gross_raw"]).Value);

            DataTable data = DatabaseFactory.SelectTableData(table);
            // Row 0's Gross is left as it was, so its hand-set Gross_kg of 7 survives repair; row
            // 1's Gross changes to 1500 g, so its kg is recomputed to 1.5.
            data.Rows[0]["Gross_kg"] = 7.0;
            data.Rows[1]["Gross"] = 1500.0;
            Assert.Equal(0, DatabaseFactory.UpdateTableData(table.Device, data));
            Assert.True(DatabaseFactory.CompactAndRepair(table.Device));
            Assert.Equal(new[] { 7.0, 1.5 }, Rows(table).Select(r => (double)r["Gross_kg"]));

            // A WEIGHT field added later is filled on existing rows with 0, kg and 0 kg.
            table.fields.Add(new DeviceField { Ident = "Tare", DataTypeIEC = DataTypeIEC.WEIGHT });
            Assert.True(DatabaseFactory.UpdateTableSchema(table.Device));
            Assert.True(DatabaseFactory.CompactAndRepair(table.Device));
            Assert.All(Rows(table), row => Assert.Equal(new object[] { 0.0, "kg", 0.0 }, new[] { row["Tare"], row["Tare_unit"], row["Tare_kg"] }));

            // A device with no tables still repairs successfully, and no Weighings table appears.
            Device newDevice = new Device { Project = new Project { Name = "Tests" }, GUID = Guid.NewGuid().ToString() };
            Assert.True(DatabaseFactory.CompactAndRepair(newDevice));
            Assert.False(DatabaseFactory.TableExists(newDevice, "Weighings"));
        }

        [Fact]
        public void UpdateSecondaryKey_LetsDuplicatesIn_UniqueKeyRollsBackTheBatch()
        {
            DeviceTable table = NewTable();
            Assert.Equal(0, Insert(table, "A", 1, 1.0, "kg"));

            // With Lot keyed, a clashes with the stored A, and the whole batch is rolled back, B
            // included.
            Assert.Equal(3022, Insert(table, "B", 2, 1.0, "kg", "a", 3, 1.0, "kg"));
            Assert.Single(Rows(table));

            // Passing false lifts uniqueness, so the same batch now lands, giving three rows.
            DatabaseFactory.UpdateSecondaryKey(table, false);
            Assert.Equal(0, Insert(table, "B", 2, 1.0, "kg", "a", 3, 1.0, "kg"));
            Assert.Equal(3, Rows(table).Count);
        }

        [Fact]
        public void GetDataTable_GivesEmptyTableWithDefaults_NullWhenTableIsMissing()
        {
            DeviceTable table = NewTable();
            Assert.Equal(0, Insert(table, "A", 1, 1.0, "kg"));

            // The table returned holds no stored rows, only the schema, and new rows take
            // defaults: * for raw, kg for unit and a short 0 for Count.
            DataTable data = DatabaseFactory.GetDataTable(table);
            Assert.Empty(data.Rows);
            DataRow row = data.NewRow();
            Assert.Equal("*", row["Gross_raw"]);
            Assert.Equal("kg", row["Gross_unit"]);
            Assert.Equal((short)0, row["Count"]);

            Assert.Null(DatabaseFactory.GetDataTable(new DeviceTable { Name = "Missing", Device = table.Device }));
        }

        [Fact]
        public void SelectTableData_AppliesEveryCondition_WeightInKg_NullWhenTableIsMissing()
        {
            DeviceTable table = NewTable();
            Assert.Equal(0, Insert(table, "A", 1, 2.0, "kg", "B", 2, 3.0, "kg", "C", 3, 500.0, "g", "D", 4, 1500.0, "g"));
            // Repair fills Gross_kg, so the weight condition below compares in kilograms: 500 g as
            // 0.5 and 1500 g as 1.5.
            Assert.True(DatabaseFactory.CompactAndRepair(table.Device));
            Assert.Equal(4, Rows(table).Count);

            // Conditions combine: Count != 2 drops B, and Gross_kg >= 1 drops C at 0.5 kg, leaving
            // A at 2 kg and D at 1.5 kg.
            table.fields[1].ConditionType = ConditionType.NOT_EQUAL;
            table.fields[1].ConditionValue = 2;
            Weight oneKg = new Weight { Unit = WeightUnit.KG, Value = 1 };
            oneKg.Update(true, true);
            table.fields[2].ConditionType = ConditionType.GREATER_EQUAL;
            table.fields[2].ConditionValue = oneKg;
            Assert.Equal(new[] { "A", "D" }, Rows(table).Select(r => (string)r["Lot"]));

            Assert.Null(DatabaseFactory.SelectTableData(new DeviceTable { Name = "Missing", Device = table.Device }));
        }

        [Fact]
        public void UpdateTableData_WritesDeletedModifiedAndAddedRows()
        {
            DeviceTable table = NewTable();
            Assert.Equal(0, Insert(table, "A", 1, 1.0, "kg", "B", 2, 1.0, "kg"));

            DataTable data = DatabaseFactory.SelectTableData(table);
            // The deletion, the edit and the addition are all written by one UpdateTableData call.
            data.Rows[0].Delete();
            data.Rows[1]["Count"] = 20;
            DataRow added = data.NewRow();
            added["Lot"] = "C";
            data.Rows.Add(added);
            Assert.Equal(0, DatabaseFactory.UpdateTableData(table.Device, data));

            List<DataRow> rows = Rows(table);
            Assert.Equal(new[] { "B", "C" }, rows.Select(r => (string)r["Lot"]));
            // B keeps AutoID 2 and C gets 3, so deleting A renumbers nothing.
            Assert.Equal(new object[] { 2, 3 }, rows.Select(r => r["AutoID"]));
            // 20 is assigned as an int but reads back as the column's short.
            Assert.Equal((short)20, rows[0]["Count"]);
        }

        [Fact]
        public void ClearTable_RemovesEveryRowAndKeepsTheTable()
        {
            DeviceTable table = NewTable();
            Assert.Equal(0, Insert(table, "A", 1, 1.0, "kg"));

            // Clearing removes the rows but leaves the table in place.
            DatabaseFactory.ClearTable(table.Device, "Weighings");
            Assert.Empty(Rows(table));
            Assert.True(DatabaseFactory.TableExists(table.Device, "Weighings"));
        }

        [Fact]
        public void DeleteTable_DropsTheTable_MissingTableIsIgnored()
        {
            DeviceTable table = NewTable();

            DatabaseFactory.DeleteTable(table.Device, "Weighings");
            Assert.False(DatabaseFactory.TableExists(table.Device, "Weighings"));
            // Dropping a table that is already gone must not throw.
            DatabaseFactory.DeleteTable(table.Device, "Weighings");
        }

        [Fact]
        public void GenericCell_SerializesWithItsRowAndColumn()
        {
            // BinaryFormatter needs the cell, row and column types to be serializable, and the
            // copy must keep all three.
            GenericCell cell = new GenericCell { Value = 42, Row = new GenericRow(), Column = new GenericColumn() };
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, cell);
                stream.Position = 0;
                GenericCell copy = (GenericCell)formatter.Deserialize(stream);
                Assert.Equal(42, copy.Value);
                Assert.NotNull(copy.Row);
                Assert.NotNull(copy.Column);
            }
        }
    }
}
