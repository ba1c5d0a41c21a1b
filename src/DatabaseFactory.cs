/*
 * Keeps one Access database per device in line with that device's table and field definitions, and
 * moves rows between it and ADO.NET DataTables. Schema work (tables, columns, indexes, compaction)
 * goes through DAO. Reads go through the ACE OLE DB provider into DataTables, and UpdateTableData
 * writes their changed rows back through a DAO recordset that seeks on the PrimaryKey index. Each
 * public method except GetPrimaryKey does its database work inside the shared locker. The reads
 * and UpdateTableData depend on the AutoID column and PrimaryKey index that UpdateTableSchema
 * creates. CompactAndRepair also rebuilds the serialized weight columns that WEIGHT fields carry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using Microsoft.Office.Interop.Access.Dao;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using System.Reflection;

namespace Plugin.Common
{

    public static class DatabaseFactory
    {

        /// <summary>
        /// Name of the auto-increment key column that UpdateTableSchema puts in every table.
        /// UpdateTableData seeks on it through the PrimaryKey index, GetDataTable filters on it,
        /// and the column cleanup in UpdateTableSchema never drops it.
        /// </summary>
        static string primaryKeyName = "AutoID";

        /// <summary>
        /// Root folder for all device databases, under the machine-wide application data folder. It
        /// ends in a backslash, so each method builds a device's file path by appending the project
        /// name, a backslash, the device GUID and \Data.accdb.
        /// </summary>
        static string projectPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Sartorius\AccessIt\Projects\";

        /// <summary>
        /// One lock shared by all methods, so only one thread at a time opens or changes any device
        /// database. A C# lock is re-entrant for the thread that holds it, and CompactAndRepair
        /// needs this when it calls UpdateTableData while holding the lock.
        /// </summary>
        static object locker = new object();

        /// <summary>
        /// Runs in two phases and returns false only if the second fails. The first phase, under
        /// the lock, creates an empty database if none exists, or else compacts the file into
        /// Data_tmp.accdb and swaps that copy in. Errors in the first phase are shown in a message
        /// box and do not stop the second. The second phase reloads every table that has WEIGHT
        /// fields and makes its _raw and _kg columns agree with the value and unit columns, writing
        /// changed rows back through UpdateTableData.
        /// </summary>
        public static bool CompactAndRepair(Device device)
        {

            lock (locker)
            {
                try
                {
                    string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";
                    string tempDatabasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data_tmp.accdb";

                    DBEngine engine = new DBEngine();

                    // CompactDatabase needs a destination that does not exist yet, so a temp file
                    // left by an earlier run is removed first.
                    if (File.Exists(tempDatabasePath))
                    {
                        File.Delete(tempDatabasePath);
                    }

                    if (File.Exists(databasePath) == false)
                    {
                        // The locale string here is the same one UpdateTableSchema passes when it
                        // creates the file, so both paths produce the same kind of database. The
                        // returned Database is closed at once because only the file is needed.
                        engine.CreateDatabase(databasePath, ";LANGID=0x0409;CP=1252;COUNTRY=0", Type.Missing).Close();

                        engine.FreeLocks();
                        engine = null;                        

                        // The new file gets FullControl through PermissionController, as
                        // UpdateTableSchema does for the file it handles.
                        PermissionController permissions = new PermissionController(databasePath);
                        permissions.Allow(System.Security.AccessControl.FileSystemRights.FullControl);
                    }
                    else
                    {
                        // Compaction writes a separate copy to the temp path. The original stays
                        // untouched until that copy exists, so a failure here leaves Data.accdb as
                        // it was and only shows the error.
                        engine.CompactDatabase(databasePath, tempDatabasePath, Missing.Value, Missing.Value, Missing.Value);

                        engine = null;

                        PermissionController permissions = new PermissionController(tempDatabasePath);
                        permissions.Allow(System.Security.AccessControl.FileSystemRights.FullControl);

                        // The original is deleted and the compacted copy is renamed to take its
                        // place. If either step throws, the message box reports it, and a leftover
                        // temp file is removed at the start of the next call.
                        File.Delete(databasePath);
                        File.Move(tempDatabasePath, databasePath);
                    }


                }
                catch (Exception ex)
                {
                    // The error is only shown. The method goes on to the weight check whatever
                    // happened above.
                    MessageBoxManager.Register();
                    MessageBox.Show(ex.Message, "Compact Database", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MessageBoxManager.Unregister();
                }
            }

            //Check weight fields

            string databasePath2 = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";


            // In the second phase each table takes the lock on its own, so other callers can run
            // between tables. A table with no WEIGHT field is skipped without opening a
            // connection.
            foreach (DeviceTable deviceTable in device.Tables)
            {
                // Only WEIGHT fields have the _unit, _raw and _kg companion columns that this pass
                // reconciles.
                List<DeviceField> fieldList = deviceTable.fields.FindAll(p => p.DataTypeIEC == DataTypeIEC.WEIGHT);
                if (fieldList.Count == 0) { continue; }
                lock (locker)
                {
                    OleDbConnection oConn = null;
                    try
                    {
                        // All rows are read through the ACE OLE DB provider. Fill leaves them
                        // Unchanged, so only rows whose cells are assigned below become Modified
                        // and reach UpdateTableData.
                        oConn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;data source=" + databasePath2);
                        oConn.Open();
                        OleDbDataAdapter oAdapter = new OleDbDataAdapter();
                        OleDbCommand oCommand = new OleDbCommand();
                        oCommand.CommandText = "Select * From [" + deviceTable.Name + "]";

                        oCommand.Connection = oConn;
                        oAdapter.SelectCommand = oCommand;

                        DataTable table = new DataTable();
                        table.Locale = CultureInfo.InvariantCulture;
                        oAdapter.Fill(table);
                        oAdapter.Dispose();
                        oConn.Close();
                        table.TableName = deviceTable.Name;

                        for (int row = 0; row < table.Rows.Count; row++)
                        {
                            foreach (DeviceField field in fieldList)
                            {
                                // A "_raw" value of "*" is the column default set by
                                // UpdateTableSchema. It marks a row that has never had a
                                // serialized Weight, so one is built from the value and unit
                                // columns. Rows that the table held before the WEIGHT field was
                                // added have null, not the defaults, in its columns, so a null
                                // "_raw" is the same marker and a null value or unit gets its
                                // default.
                                string raw = Convert.ToString(table.Rows[row][field.Ident + "_raw"]);
                                // Convert.ToString turns a DBNull cell into an empty string, which
                                // is how a null _raw reaches this test.
                                if (raw == "*" || raw == "")
                                {
                                    Weight val = new Weight();
                                    if (table.Rows[row][field.Ident + "_unit"] == DBNull.Value)
                                    {
                                        table.Rows[row][field.Ident + "_unit"] = "kg";
                                    }
                                    if (table.Rows[row][field.Ident] == DBNull.Value)
                                    {
                                        table.Rows[row][field.Ident] = 0.0;
                                    }
                                    // The unit column holds text that GetValueFromDescription maps
                                    // back to a WeightUnit. For example, a row with _raw "*", a
                                    // null unit and a null value is given "kg" and 0.0. Its _raw
                                    // then becomes the XML of that Weight, and _kg takes the
                                    // Weight's ValueKg after Update.
                                    val.Unit = EnumEx.GetValueFromDescription<WeightUnit>(Convert.ToString(table.Rows[row][field.Ident + "_unit"]));
                                    val.Value = Convert.ToDouble(table.Rows[row][field.Ident]);
                                    val.Update(true, true);
                                    table.Rows[row][field.Ident + "_raw"] = Serialize.XmlSerializeToString(val);
                                    table.Rows[row][field.Ident + "_kg"] = val.ValueKg;
                                }
                                else
                                {
                                    // For a row that already has a serialized Weight, the value
                                    // and unit columns win. If either differs from what _raw
                                    // holds, the Weight takes the column values and _raw and _kg
                                    // are rebuilt. If both match, the row is not assigned, stays
                                    // Unchanged and is not written back.
                                    Weight val = Serialize.XmlDeserializeFromString<Weight>(raw);
                                    WeightUnit unit = EnumEx.GetValueFromDescription<WeightUnit>(Convert.ToString(table.Rows[row][field.Ident + "_unit"]));
                                    double input = Convert.ToDouble(table.Rows[row][field.Ident]);
                                    if (val.Unit != unit || val.Value != input)
                                    {
                                        val.Unit = unit;
                                        val.Value = input;
                                        val.Update(true, true);
                                        table.Rows[row][field.Ident + "_raw"] = Serialize.XmlSerializeToString(val);
                                        table.Rows[row][field.Ident + "_kg"] = val.ValueKg;
                                    }
                                }
                            }

                        }

                        // UpdateTableData returns 0 or the first DAO error number. Any nonzero
                        // result stops the whole check and returns false, so later tables are left
                        // unchecked.
                        if (DatabaseFactory.UpdateTableData(deviceTable.Device, table) != 0)
                        {
                            return false;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception in this table's pass closes the connection if it was made,
                        // shows the message and returns false. The remaining tables are not
                        // visited.
                        if (oConn != null)
                        {
                            oConn.Close();
                        }
                        MessageBoxManager.Register();
                        MessageBox.Show(ex.Message, "Check Database", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        MessageBoxManager.Unregister();

                        return false;
                    }
                }
            }

            
            // True means every table with WEIGHT fields was checked and written back without
            // error. A failure in the compaction phase alone does not change this result.
            return true;

        }

        /// <summary>
        /// If the table's SecondaryKey index is unique, replaces it with a non-unique index over
        /// the same fields in the same order. A non-unique index is left alone. If the database
        /// cannot be opened, the method returns quietly. If the table or index lookup throws, that
        /// exception reaches the caller after the database is closed in finally.
        /// </summary>
        public static void UpdateSecondaryKey(DeviceTable deviceTable, bool unique)
        {
            lock (locker)
            {

                List<string> keyFieldNames = new List<string>();

                string databasePath = projectPath + deviceTable.Device.Project.Name + @"\" + deviceTable.Device.GUID + @"\Data.accdb";

                DBEngine engine = new DBEngine();
                Database database = null;
                try
                {
                    // The file is opened exclusively (second argument) and not read-only (third),
                    // because the index is changed below.
                    database = engine.OpenDatabase(databasePath, true, false, Missing.Value);
                }
                catch (Exception ex)
                {
                    return;
                }

                try
                {
                    TableDef tableDef = database.TableDefs[deviceTable.Name];

                    Index secondaryKey = tableDef.Indexes["SecondaryKey"];

                    if (secondaryKey.Unique == true)
                    {

                        // The column names are captured before the old index is removed, so the
                        // new index can list the same columns.
                        foreach (Field oldIndexField in secondaryKey.Fields)
                        {
                            keyFieldNames.Add(oldIndexField.Name);
                        }

                        try
                        {
                            // A failed delete is ignored and the rebuild goes ahead.
                            tableDef.Indexes.Delete("SecondaryKey");
                        }
                        catch (Exception ex)
                        {

                        }

                        // The replacement keeps the settings UpdateTableSchema gives SecondaryKey
                        // except Unique. After this, duplicate combinations of the key fields are
                        // accepted.
                        secondaryKey = tableDef.CreateIndex("SecondaryKey");
                        secondaryKey.Name = "SecondaryKey";
                        secondaryKey.Primary = false;
                        secondaryKey.Required = true;
                        secondaryKey.IgnoreNulls = false;
                        secondaryKey.Unique = false;

                        foreach (string item in keyFieldNames)
                        {
                            // CreateField with only a name builds an index field that refers to
                            // the table column of that name.
                            secondaryKey.Fields.Append(tableDef.CreateField(item, Missing.Value, Missing.Value));
                        }

                        tableDef.Indexes.Append(secondaryKey);

                    }
                }
                finally
                {
                    // Closed in finally, so an exception from the lookups above still releases the
                    // file.
                    database.Close();
                }
                database = null;
                engine = null;
            }

        }

        /// <summary>
        /// Creates the device database if needed and makes each device table match its DeviceTable
        /// definition. That covers the table itself, the AutoID key and PrimaryKey index, one
        /// column per field with a DAO type chosen from its DataTypeIEC, companion columns for
        /// WEIGHT fields, removal of columns that no longer have a field, and a unique SecondaryKey
        /// over fields marked Index. Returns false only when the file cannot be created or opened.
        /// A column whose type changes is dropped and recreated, so its data is lost.
        /// </summary>
        public static bool UpdateTableSchema(Device device)
        {
            string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";

            lock (locker)
            {
                DBEngine engine = new DBEngine();
                Database database = null;

                try
                {
                    // A missing file is created here with the same locale string CompactAndRepair
                    // uses, and the returned handle is used directly for the schema work.
                    if (File.Exists(databasePath) == false)
                    {
                        database = engine.CreateDatabase(databasePath, ";LANGID=0x0409;CP=1252;COUNTRY=0", Type.Missing);
                    }
                    else
                    {
                        database = engine.OpenDatabase(databasePath, true, false, Missing.Value);
                    }


                }
                catch (Exception ex)
                {
                    MessageBoxManager.Register();
                    MessageBox.Show(ex.Message, "Open Database", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MessageBoxManager.Unregister();

                    return false;
                }




                try
                {
                    // Only tables listed in device.Tables are visited. A database table with no
                    // DeviceTable is left as it is; DeleteTable is the call that drops one.
                    foreach (DeviceTable table in device.Tables)
                    {

                        // Fields flagged Index make up the SecondaryKey, and their order in
                        // table.fields becomes the order of the index columns.
                        List<DeviceField> keyFieldList = table.fields.FindAll(p => p.Index == true);
                        // tableFields mirrors tableDef.Fields as the field loop adds and drops
                        // columns, so later lookups see those changes without re-reading the DAO
                        // collection.
                        List<Field> tableFields = new List<Field>();



                        Index primaryKey;
                        Index secondaryKey = null;

                        TableDef tableDef = null;



                        try
                        {
                            // The TableDefs indexer throws for an unknown name, so the catch is
                            // how a missing table is detected and then created.
                            tableDef = database.TableDefs[table.Name];
                        }
                        catch (Exception ex)
                        {
                            tableDef = database.CreateTableDef(table.Name);


                            Field refField = tableDef.CreateField(primaryKeyName, DataTypeEnum.dbLong);

                            // The auto-increment attribute makes AutoID the key that the engine
                            // assigns.
                            refField.Attributes = (int)FieldAttributeEnum.dbAutoIncrField;

                            tableDef.Fields.Append(refField);

                            // The new table holds only AutoID at this point. Its other columns and
                            // its indexes are added below to the appended TableDef.
                            database.TableDefs.Append(tableDef);
                        }

                        foreach (Field f in tableDef.Fields)
                        {
                            tableFields.Add(f);
                        }

                        // An existing table without AutoID gets the column appended after its
                        // existing columns.
                        if (tableFields.Find(p => p.Name == primaryKeyName) == null)
                        {
                            Field refField = tableDef.CreateField(primaryKeyName, DataTypeEnum.dbLong);

                            refField.Attributes = (int)FieldAttributeEnum.dbAutoIncrField;

                            tableDef.Fields.Append(refField);
                        }

                        Indexes indexes = tableDef.Indexes;

                        try
                        {
                            // A missing PrimaryKey index makes the indexer throw. The catch then
                            // builds the index over AutoID, which UpdateTableData's Seek relies
                            // on.
                            primaryKey = indexes["PrimaryKey"];
                        }
                        catch (Exception ex)
                        {
                            Index tmpPrimaryKey = tableDef.CreateIndex("PrimaryKey");
                            tmpPrimaryKey.Name = "PrimaryKey";
                            tmpPrimaryKey.Required = true;
                            tmpPrimaryKey.Primary = true;
                            tmpPrimaryKey.IgnoreNulls = false;
                            tmpPrimaryKey.Fields.Append(tableDef.CreateField(primaryKeyName, Missing.Value, Missing.Value));


                            tableDef.Indexes.Append(tmpPrimaryKey);
                            tableFields.Add(tableDef.Fields[primaryKeyName]);
                        }

                        try
                        {
                            // A missing SecondaryKey leaves null. The steps below read null as no
                            // index to drop, and at the end as a signal to build one if there are
                            // key fields.
                            secondaryKey = indexes["SecondaryKey"];

                        }
                        catch (Exception ex)
                        {

                            secondaryKey = null;
                        }

                        DataTypeEnum type = DataTypeEnum.dbInteger;
                        foreach (DeviceField field in table.fields)
                        {
                            string validationText = null;
                            string validationRule = null;
                            int size = 0;
                            string deftValue = null;
                            bool allowZeroLength = false;

                            // Each IEC type maps to a DAO type and a default. The 64-bit types
                            // LINT, LWORD and ULINT become text, and UDINT becomes Double. SINT,
                            // UINT and WORD get a validation rule on top of the column type.
                            switch (field.DataTypeIEC)
                            {
                                case DataTypeIEC.BOOL:
                                    deftValue = "false";
                                    type = DataTypeEnum.dbBoolean;
                                    break;
                                case DataTypeIEC.BYTE:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbByte;
                                    break;
                                case DataTypeIEC.DATE:
                                    // DATE, DT and TOD all become Date columns. Their defaults are
                                    // the Access functions Date(), Now() and Time(), so a new row
                                    // gets the current date, the current date and time, or the
                                    // current time.
                                    deftValue = "Date()";
                                    size = 0;
                                    type = DataTypeEnum.dbDate;
                                    break;
                                case  DataTypeIEC.DINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbLong;
                                    break;
                                case DataTypeIEC.DT:
                                    deftValue = "Now()";
                                    size = 50;
                                    type = DataTypeEnum.dbDate;
                                    break;
                                case DataTypeIEC.DWORD:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbLong;
                                    break;
                                case DataTypeIEC.INT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbInteger;
                                    break;
                                case DataTypeIEC.LINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbText;
                                    break;
                                case DataTypeIEC.LREAL:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbDouble;
                                    break;
                                case DataTypeIEC.LWORD:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbText;
                                    break;
                                case DataTypeIEC.REAL:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbSingle;
                                    break;
                                case DataTypeIEC.SINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbInteger;
                                    // SINT is stored as a 16-bit Integer, so its narrower range
                                    // comes only from the validation rule that Access checks on
                                    // each write.
                                    validationText = field.Ident + ": Number must be between -127 and 127";
                                    validationRule = "BETWEEN -127 AND 127";
                                    break;
                                case DataTypeIEC.STRING:
                                    deftValue = "";
                                    allowZeroLength = true;
                                    type = DataTypeEnum.dbText;
                                    // STRING length in characters is (Bits / 8) - 1, so 256 bits
                                    // give a 31-character text column. The size is also written
                                    // back to field.Size.
                                    size = ((field.Bits / 8) - 1);
                                    field.Size = size;
                                    break;
                                case DataTypeIEC.WSTRING:
                                    deftValue = "";
                                    allowZeroLength = true;
                                    type = DataTypeEnum.dbText;
                                    // WSTRING uses 16 bits per character, so 512 bits give (512 /
                                    // 16) - 1 = 31 characters. Integer division drops any
                                    // remainder, so 520 bits also give 31.
                                    size = ((field.Bits / 16) - 1);
                                    field.Size = size;
                                    break;
                                case DataTypeIEC.TIME:
                                    deftValue = "0";
                                    size = 0;
                                    type = DataTypeEnum.dbDouble;
                                    break;
                                case DataTypeIEC.TOD:
                                    deftValue = "Time()";
                                    size = 0;
                                    type = DataTypeEnum.dbDate;
                                    break;
                                case DataTypeIEC.UDINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbDouble;
                                    break;
                                case DataTypeIEC.UINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbLong;
                                    validationText = field.Ident + ": Number must be between 0 and 65536";
                                    validationRule = "BETWEEN 0 AND 65536";
                                    break;
                                case DataTypeIEC.ULINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbText;
                                    break;
                                case DataTypeIEC.USINT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbByte;
                                    break;
                                // dbComplexText is never created as a column type here. It only
                                // marks a WEIGHT field, which is stored as a Double value column
                                // plus _unit, _raw and _kg companions.
                                case DataTypeIEC.WEIGHT:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbComplexText;
                                    break;
                                case DataTypeIEC.WORD:
                                    deftValue = "0";
                                    type = DataTypeEnum.dbLong;
                                    validationText = field.Ident + ": Number must be between 0 and 65536";
                                    validationRule = "BETWEEN 0 AND 65536";
                                    break;
                            }

                            // Columns are matched to fields by name without regard to case. If a
                            // field's name changes only in case, its column and data are kept
                            // under the old spelling.
                            Field dbField = tableFields.Find(p => p.Name.ToLower() == field.Ident.ToLower());
                            if (dbField != null)
                            {

                                if (type == DataTypeEnum.dbComplexText)
                                {
                                    // A WEIGHT value column is a Double with a "_raw" companion. Any
                                    // other type, or a Double without "_raw", means the field used to
                                    // be something else, so the column and its companions are dropped
                                    // and then rebuilt below. This loses the data in them.
                                    if (dbField.Type != (short)DataTypeEnum.dbDouble || tableFields.Find(p => p.Name.ToLower() == field.Ident.ToLower() + "_raw") == null)
                                    {
                                    
                                        // Any SecondaryKey is dropped before columns are deleted,
                                        // so the index never points at a removed column. It is
                                        // rebuilt at the end of the table pass when key fields
                                        // exist.
                                        if (secondaryKey != null)
                                        {
                                            tableDef.Indexes.Delete(secondaryKey.Name);
                                            secondaryKey = null;
                                        }

                                        Field oldKgField = tableFields.Find(p => p.Name.ToLower() == field.Ident.ToLower() + "_kg");
                                        Field oldUnitField = tableFields.Find(p => p.Name.ToLower() == field.Ident.ToLower() + "_unit");
                                        Field oldRawField = tableFields.Find(p => p.Name.ToLower() == field.Ident.ToLower() + "_raw");

                                        // The value column and any existing companions are deleted
                                        // from both tableDef and tableFields. Setting dbField to
                                        // null then sends the field into the creation branch
                                        // below.
                                        tableDef.Fields.Delete(field.Ident);
                                        tableFields.Remove(dbField);
                                        if (oldUnitField != null)
                                        {
                                            tableDef.Fields.Delete(field.Ident + "_unit");
                                            tableFields.Remove(oldUnitField);
                                        }
                                        if (oldRawField != null)
                                        {
                                            tableDef.Fields.Delete(field.Ident + "_raw");
                                            tableFields.Remove(oldRawField);
                                        }
                                        if (oldKgField != null)
                                        {
                                            tableDef.Fields.Delete(field.Ident + "_kg");
                                            tableFields.Remove(oldKgField);
                                        }
                                        dbField = null;
                                    }
                                }
                                else
                                {
                                    // A non-WEIGHT column whose DAO type differs from the mapped
                                    // type is dropped and recreated empty. For example, an INT
                                    // field changed to DINT turns an Integer column into a Long
                                    // one and loses its values. A change in text size alone does
                                    // not trigger this, because only Type is compared.
                                    if (dbField.Type != (short)type)
                                    {
                                        if (secondaryKey != null)
                                        {
                                            tableDef.Indexes.Delete(secondaryKey.Name);
                                            secondaryKey = null;
                                        }

                                        tableFields.Remove(dbField);
                                        tableDef.Fields.Delete(field.Ident);

                                        dbField = null;
                                    }
                                }
                            }

                            if (dbField == null)
                            {
                                if (type == DataTypeEnum.dbComplexText)
                                {
                                    // For WEIGHT, the Double value column is created first, then
                                    // _unit (3-character text, default "kg"), _raw (memo, default
                                    // "*", the marker CompactAndRepair looks for) and _kg (Double,
                                    // default 0). Each companion gets its own DataTypeIEC
                                    // property. dbField is then reset to the value column so the
                                    // shared steps below apply to it.
                                    dbField = tableDef.CreateField(field.Ident, DataTypeEnum.dbDouble);
                                    tableDef.Fields.Append(dbField);
                                    dbField = tableDef.CreateField(field.Ident + "_unit", DataTypeEnum.dbText, 3);
                                    dbField.DefaultValue = "kg";
                                    dbField.AllowZeroLength = true;
                                    tableFields.Add(dbField);
                                    tableDef.Fields.Append(dbField);
                                    dbField.Properties.Append(tableDef.CreateProperty("DataTypeIEC", DataTypeEnum.dbText, DataTypeIEC.WEIGHT_UNIT.ToString()));
                                    dbField = tableDef.CreateField(field.Ident + "_raw", DataTypeEnum.dbMemo);
                                    dbField.DefaultValue = "*";
                                    tableFields.Add(dbField);
                                    tableDef.Fields.Append(dbField);
                                    dbField.Properties.Append(tableDef.CreateProperty("DataTypeIEC", DataTypeEnum.dbText, DataTypeIEC.WEIGHT_RAW.ToString()));
                                    dbField = tableDef.CreateField(field.Ident + "_kg", DataTypeEnum.dbDouble);
                                    dbField.DefaultValue = "0";
                                    tableFields.Add(dbField);
                                    tableDef.Fields.Append(dbField);
                                    dbField.Properties.Append(tableDef.CreateProperty("DataTypeIEC", DataTypeEnum.dbText, DataTypeIEC.WEIGHT_KG.ToString()));
                                    dbField = tableDef.Fields[field.Ident];
                                }
                                else
                                {

                                    dbField = tableDef.CreateField(field.Ident, type, size);
                                    tableDef.Fields.Append(dbField);
                                }

                                // These shared steps set the default, validation and zero-length
                                // settings on the new column. A WEIGHT value column gets the
                                // default "0". An empty default such as STRING's "" is skipped by
                                // IsNullOrEmpty.
                                if (String.IsNullOrEmpty(deftValue) == false)
                                {
                                    dbField.DefaultValue = deftValue;
                                }
                                if (String.IsNullOrEmpty(validationText) == false)
                                {
                                    dbField.ValidationText = validationText;
                                }
                                if (String.IsNullOrEmpty(validationRule) == false)
                                {
                                    dbField.ValidationRule = validationRule;
                                }
                                if (allowZeroLength == true)
                                {
                                    dbField.AllowZeroLength = true;
                                }

                                // A custom DataTypeIEC text property records the IEC type name on
                                // the column. It is set only when the column is created, so a
                                // column kept from an earlier run keeps the tag it had.
                                dbField.Properties.Append(tableDef.CreateProperty("DataTypeIEC", DataTypeEnum.dbText, field.DataTypeIEC.ToString()));

                                tableFields.Add(dbField);
                            }
                        }

                        // Removes columns whose field is gone. AutoID and any name ending in
                        // _unit, _raw or _kg are skipped here, because companions are removed only
                        // together with their base column. Deletions go to tableDef alone, not
                        // tableFields, because tableFields is the list being enumerated and
                        // changing it would throw.
                        foreach (Field tableField in tableFields)
                        {
                            string fieldName = tableField.Name;
                            if (fieldName == primaryKeyName || fieldName.EndsWith("_unit") || fieldName.EndsWith("_raw") || fieldName.EndsWith("_kg")) { continue; }
                            if (table.fields.Find(p => p.Ident.ToLower() == fieldName.ToLower()) == null)
                            {
                                // The SecondaryKey is dropped first, as in the type-change paths
                                // above.
                                if (secondaryKey != null)
                                {
                                    tableDef.Indexes.Delete(secondaryKey.Name);
                                    secondaryKey = null;
                                }


                                if (tableFields.Find(p => p.Name.ToLower() == fieldName.ToLower() + "_unit") != null)
                                {
                                    tableDef.Fields.Delete(fieldName + "_unit");
                                }
                                if (tableFields.Find(p => p.Name.ToLower() == fieldName.ToLower() + "_raw") != null)
                                {
                                    tableDef.Fields.Delete(fieldName + "_raw");
                                }
                                if (tableFields.Find(p => p.Name.ToLower() == fieldName.ToLower() + "_kg") != null)
                                {
                                    tableDef.Fields.Delete(fieldName + "_kg");
                                }
                                tableDef.Fields.Delete(fieldName);


                            }
                        }

                        // An existing SecondaryKey is kept only if it covers exactly the Index
                        // fields: each Index field must be in it, and each of its columns must be
                        // an Index field. Column order and the Unique flag are not compared, so an
                        // index made non-unique by UpdateSecondaryKey stays non-unique while its
                        // fields still match. A name lookup that throws sets removeIt.
                        if (secondaryKey != null)
                        {
                            bool removeIt = false;
                            foreach (DeviceField field in keyFieldList)
                            {
                                dynamic item;
                                try
                                {
                                    item = secondaryKey.Fields[field.Ident];
                                }
                                catch (Exception ex)
                                {
                                    removeIt = true;
                                    break;
                                }

                            }

                            foreach (Field item in secondaryKey.Fields)
                            {
                                if (keyFieldList.Find(p => p.Ident.ToLower() == item.Name.ToLower()) == null)
                                {
                                    removeIt = true;
                                    break;
                                }
                            }

                            if (removeIt == true)
                            {
                                tableDef.Indexes.Delete(secondaryKey.Name);
                                secondaryKey = null;
                            }

                        }

                        // A new SecondaryKey is unique and required, over the Index fields in
                        // field-list order. A table with no Index fields ends up with no
                        // SecondaryKey.
                        if (secondaryKey == null && keyFieldList.Count > 0)
                        {
                            secondaryKey = tableDef.CreateIndex("SecondaryKey");
                            secondaryKey.Name = "SecondaryKey";
                            secondaryKey.Primary = false;
                            secondaryKey.Required = true;
                            secondaryKey.IgnoreNulls = false;
                            secondaryKey.Unique = true;

                            foreach (DeviceField field in keyFieldList)
                            {
                                secondaryKey.Fields.Append(tableDef.CreateField(field.Ident, Missing.Value, Missing.Value));
                            }

                            tableDef.Indexes.Append(secondaryKey);
                        }
                    }
                }
                finally
                {
                    // The finally closes the database even when a schema step throws. The
                    // exception then leaves the method and the permission step below is skipped.
                    database.Close();
                }
                database = null;
                engine = null;
            }

            //ADD PERMISSION
            PermissionController permissions = new PermissionController(databasePath);
            // Permissions are set after the lock is released, on the file at databasePath whether
            // it was just created or already existed.
            permissions.Allow(System.Security.AccessControl.FileSystemRights.FullControl);

            return true;

        }


        /// <summary>
        /// Returns the named table's columns with no rows. FillSchema with SchemaType.Source reads
        /// column names, types and key information from the provider. The adapter is built from a
        /// connection string, so it opens and closes its own connection. Errors are not caught and
        /// reach the caller; the lock is released on the way out.
        /// </summary>
        public static DataColumnCollection GetTableColumns(Device device, string tableName)
        {
            lock (locker)
            {
                string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";
                OleDbDataAdapter oAdapter = new OleDbDataAdapter("SELECT * FROM [" + tableName + @"]", @"Provider=Microsoft.ACE.OLEDB.12.0;data source=" + databasePath);

                DataTable table = new DataTable();
                table.Locale = CultureInfo.InvariantCulture;
                oAdapter.FillSchema(table, SchemaType.Source);
                table.TableName = tableName;
                oAdapter.Dispose();



                return table.Columns;

            }
        }

        /// <summary>
        /// Loads the table's columns, with no rows in the normal case, by filtering on AutoID = -1.
        /// Rows added to the returned table are in the Added state, so UpdateTableData inserts
        /// them. Any failure closes the connection if it is open and returns null instead of
        /// throwing.
        /// </summary>
        public static DataTable GetDataTable(DeviceTable deviceTable)
        {
            lock (locker)
            {
                string databasePath = projectPath + deviceTable.Device.Project.Name + @"\" + deviceTable.Device.GUID + @"\Data.accdb";
                OleDbConnection oConn = null;
                try
                {
                    oConn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;data source=" + databasePath);
                    oConn.Open();
                    OleDbDataAdapter oAdapter = new OleDbDataAdapter();
                    OleDbCommand oCommand = new OleDbCommand();
                    string queryString = "Select * From [" + deviceTable.Name + "] Where " + primaryKeyName + "=-1";
                    oCommand.CommandText = queryString;

                    oCommand.Connection = oConn;
                    oAdapter.SelectCommand = oCommand;

                    DataTable table = new DataTable();
                    table.Locale = CultureInfo.InvariantCulture;
                    oAdapter.Fill(table);
                    oAdapter.Dispose();
                    oConn.Close();
                    table.TableName = deviceTable.Name;


                    return table;
                }
                catch (Exception ex)
                {
                    if (oConn != null)
                    {
                        oConn.Close();
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the whole table, or only the rows that meet every condition set on fields whose
        /// ConditionType is not NONE, joined with AND. Returns null on any error.
        /// </summary>
        public static DataTable SelectTableData(DeviceTable deviceTable)
        {
            lock (locker)
            {
                string databasePath = projectPath + deviceTable.Device.Project.Name + @"\" + deviceTable.Device.GUID + @"\Data.accdb";
                OleDbConnection oConn = null;
                try
                {


                    oConn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;data source=" + databasePath);
                    oConn.Open();
                    OleDbDataAdapter oAdapter = new OleDbDataAdapter();
                    OleDbCommand oCommand = new OleDbCommand();

                    int conditionCount = deviceTable.fields.FindAll(p => p.ConditionType != ConditionType.NONE).Count;
                    string queryString = "Select * From [" + deviceTable.Name + "]";
                    if (conditionCount > 0)
                    {
                        queryString = queryString + " WHERE";
                        foreach (DeviceField field in deviceTable.fields)
                        {
                            if (field.ConditionType == ConditionType.NONE) { continue; }
                            if (field.DataTypeIEC == DataTypeIEC.WEIGHT)
                            {
                                // A WEIGHT condition compares against the _kg column using the
                                // condition Weight's ValueKg. Both sides therefore come from a
                                // Weight's ValueKg, whatever unit each was entered in.
                                queryString = queryString + " [" + field.Ident + "_kg] " + EnumHelper.GetAttributeOfType<DescriptionAttribute>(field.ConditionType).Description + " ? AND";
                                Weight val = (Weight)field.ConditionValue;
                                // OLE DB binds ? placeholders by position, not by name. Each
                                // parameter must be added in the same order as its ? is appended,
                                // and the names here are labels only.
                                oCommand.Parameters.AddWithValue(field.Ident + "_kg", val.ValueKg);
                            }
                            else
                            {
                                // The operator is the Description text of the ConditionType value.
                                // For example, a description of ">" on field Temp appends " [Temp]
                                // > ? AND".
                                queryString = queryString + " [" + field.Ident + "] " + EnumHelper.GetAttributeOfType<DescriptionAttribute>(field.ConditionType).Description + " ? AND";
                                oCommand.Parameters.AddWithValue(field.Ident, field.ConditionValue);
                            }

                        }
                        // Drops the last "AND". With conditions on A and B the text ends "[A] = ?
                        // AND [B] > ? AND", and cutting three characters leaves "[B] > ? " with a
                        // trailing space, which SQL ignores.
                        queryString = queryString.Substring(0, (queryString.Length - 3));
                    }

                    //Replace all != with <> because != is not supported when used with parameters in SQL-Query
                    oCommand.CommandText = queryString.Replace("!=", "<>");

                    
                    oCommand.Connection = oConn;
                    oAdapter.SelectCommand = oCommand;

                    DataTable table = new DataTable();
                    table.Locale = CultureInfo.InvariantCulture;
                    // Fill leaves rows Unchanged, so a caller's later edits show up as Added,
                    // Modified or Deleted in UpdateTableData.
                    oAdapter.Fill(table);
                    oAdapter.Dispose();
                    oConn.Close();
                    table.TableName = deviceTable.Name;


                    return table;
                }
                catch (Exception ex)
                {
                    if (oConn != null)
                    {
                        oConn.Close();
                    }
                    return null;
                }
            }


        }

        /// <summary>
        /// Writes a DataTable's pending changes to the table of the same name through a DAO
        /// recordset on the PrimaryKey index, inside one transaction: deletes first, then edits,
        /// then inserts. Returns 0 on success, or the number of the first DAO error after rolling
        /// back every change in the batch. The DataTable's row states are left as they are.
        /// </summary>
        public static int UpdateTableData(Device device, DataTable table, bool sourceAutoUpload = false)
        {
            lock (locker)
            {
                string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";
                // GetChanges returns null when no row is in the given state, which the null checks
                // below handle.
                DataTable addedChanges = table.GetChanges(DataRowState.Added);
                DataTable deletedChanges = table.GetChanges(DataRowState.Deleted);
                DataTable updatedChanges = table.GetChanges(DataRowState.Modified);
                DBEngine engine = new DBEngine();

                // Opened with default options. A failure to open throws straight to the caller.
                Database database = engine.OpenDatabase(databasePath);
                Recordset rs = null;
                Field[] fields = null;
                try
                {
                    rs = database.OpenRecordset(table.TableName);
                    // Seek works on a table-type recordset with Index set. PrimaryKey covers only
                    // AutoID, so each Seek below finds a row by its key value.
                    rs.Index = "PrimaryKey";

                    fields = new Field[table.Columns.Count];

                    // fields maps DataTable columns to recordset fields by position. The
                    // DataTable's column order must therefore match the table's field order, with
                    // AutoID at index 0, as a SELECT * on this table returns them.
                    for (int x = 0; x < table.Columns.Count; x++)
                    {
                        fields[x] = rs.Fields[x];
                    }
                }
                catch (Exception ex)
                {
                    // A missing table, index or column closes the database and the error goes on
                    // to the caller.
                    database.Close();
                    throw;
                }

                try
                {
                    engine.BeginTrans();

                    if (deletedChanges != null)
                        for (int x = 0; x < deletedChanges.Rows.Count; x++)
                        {
                            // A deleted row no longer exposes current values, so its key is read
                            // from the Original version.
                            rs.Seek("=", deletedChanges.Rows[x][0, DataRowVersion.Original]);
                            if (rs.NoMatch == false)
                            {
                                rs.Delete();
                            }
                        }

                    if (updatedChanges != null)
                        for (int x = 0; x < updatedChanges.Rows.Count; x++)
                        {
                            // Each row is found by array[0], its current AutoID. Every other
                            // column is copied by name; column 0 is skipped so the key itself is
                            // never written.
                            object[] array = updatedChanges.Rows[x].ItemArray;
                            rs.Seek("=", array[0]);
                            if (rs.NoMatch == false)
                            {
                                rs.Edit();
                                for (int y = 1; y < array.Length; y++)
                                {
                                    rs.Fields[fields[y].Name].Value = array[y];
                                }
                                rs.Update();
                            }

                        }
                    // Inserts also skip column 0, so AutoID comes from the auto-increment column
                    // rather than from the DataTable. The DataTable row keeps whatever key value
                    // it had.
                    if (addedChanges != null)
                        for (int x = 0; x < addedChanges.Rows.Count; x++)
                        {
                            object[] array = addedChanges.Rows[x].ItemArray;
                            rs.AddNew();
                            for (int y = 1; y < array.Length; y++)
                            {
                                rs.Fields[fields[y].Name].Value = array[y];
                            }
                            rs.Update();
                        }

                    engine.CommitTrans();


                    rs.Close();
                    rs = null;
                    database.Close();
                    database = null;
                    engine = null;
                }
                catch (Exception ex)
                {
                    // Only the first entry in engine.Errors becomes the result. Rollback then
                    // undoes every delete, edit and insert made since BeginTrans.
                    int errorResult = 0;
                    Errors errList = engine.Errors;
                    foreach (Error err in errList)
                    {
                        errorResult = err.Number;
                        break;
                    }
                    engine.Rollback();

                    rs.Close();
                    rs = null;
                    database.Close();
                    database = null;
                    engine = null;

                    return errorResult;
                }

                return 0;
            }
        }

        /// <summary>
        /// Drops the named table from a database opened exclusively. A failed delete, such as for a
        /// table that is not there, is ignored. A failure to open the database is not caught and
        /// reaches the caller.
        /// </summary>
        public static void DeleteTable(Device device, string tableIdent)
        {
            lock (locker)
            {
                string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";

                DBEngine engine = new DBEngine();
                Database database = engine.OpenDatabase(databasePath, true, false, Type.Missing);
                try
                {
                    database.TableDefs.Delete(tableIdent);
                }
                catch (Exception ex)
                {

                }

                database.Close();
                database = null;
                engine = null;
            }
        }

        /// <summary>
        /// Deletes every row of the named table and keeps the table and its schema. An error from
        /// the delete is shown in a message box and not passed to the caller.
        /// </summary>
        public static void ClearTable(Device device, string tableName)
        {
            lock (locker)
            {
                string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";

                DBEngine engine = new DBEngine();
                Database database = engine.OpenDatabase(databasePath, Type.Missing, Type.Missing, Type.Missing);
                try
                {
                    database.Execute("Delete * from [" + tableName + @"]", Type.Missing);

                }
                catch (Exception ex)
                {
                    MessageBoxManager.Register();
                    MessageBox.Show(ex.Message, "Clear Table", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    MessageBoxManager.Unregister();
                }

                database.Close();
                database = null;
                engine = null;
            }
        }

        /// <summary>
        /// Reports whether the named table is in the device database. A missing name makes the
        /// TableDefs lookup throw, which leaves result false. A database that cannot be opened
        /// throws to the caller instead of returning false.
        /// </summary>
        public static bool TableExists(Device device, string tableName)
        {
            lock (locker)
            {
                string databasePath = projectPath + device.Project.Name + @"\" + device.GUID + @"\Data.accdb";

                DBEngine engine = new DBEngine();
                Database database = engine.OpenDatabase(databasePath, Type.Missing, Type.Missing, Type.Missing);

                bool result = false;

                try
                {
                    TableDef table = database.TableDefs[tableName];
                    if (table != null)
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {

                }

                database.Close();
                database = null;
                engine = null;

                return result;
            }
        }

        /// <summary>
        /// Returns the key column name without taking the lock; nothing in this class assigns
        /// primaryKeyName after it is initialized.
        /// </summary>
        public static string GetPrimaryKey()
        {
            return primaryKeyName;
        }
    }
}
