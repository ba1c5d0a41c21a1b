// Stand-in for the Access database engine's DAO interface (Microsoft.Office.Interop.Access.Dao),
// a Windows COM library that is not available here. A database is the one file at its path,
// holding its table definitions, indexes and rows, written with BinaryFormatter. Only the members
// that DatabaseFactory calls are here. Text sizes, and the uniqueness of primary and unique
// indexes, are enforced; validation rules are kept but not evaluated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Access.Dao
{
    public enum DataTypeEnum
    {
        dbBoolean = 1,
        dbByte = 2,
        dbInteger = 3,
        dbLong = 4,
        dbSingle = 6,
        dbDouble = 7,
        dbDate = 8,
        dbText = 10,
        dbMemo = 12,
        dbComplexText = 109
    }

    public enum FieldAttributeEnum
    {
        dbAutoIncrField = 16
    }

    public class DBEngine
    {
        private List<Database> databases = new List<Database>();

        /// <summary>
        /// Each opened database as it was at BeginTrans.
        /// </summary>
        private Dictionary<Database, byte[]> savedState = new Dictionary<Database, byte[]>();

        public Errors Errors { get; } = new Errors();

        public Database CreateDatabase(string Name, string Locale, object Option)
        {
            if (File.Exists(Name))
            {
                Fail(3204, "Database already exists.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Name));
            Database database = new Database(this, Name, new TableDefs());
            database.Close();
            databases.Add(database);
            return database;
        }

        /// <summary>
        /// Exclusive, ReadOnly and Connect are ignored in this stub. DAO honors them, so there a
        /// database opened with ReadOnly true refuses changes.
        /// </summary>
        public Database OpenDatabase(string Name, object Exclusive = null, object ReadOnly = null, object Connect = null)
        {
            Database database = new Database(this, Name, Database.Load(Name));
            databases.Add(database);
            return database;
        }

        public void CompactDatabase(string SrcName, string DstName, object DstLocale, object Options, object SrcLocale)
        {
            if (File.Exists(DstName))
            {
                Fail(3204, "Database already exists.");
            }
            // The tables are copied as they are, and locales and options are ignored. DAO instead
            // rebuilds the file and can change its version or encryption.
            File.WriteAllBytes(DstName, Database.Write(Database.Load(SrcName)));
        }

        public void FreeLocks()
        {
        }

        public void BeginTrans()
        {
            foreach (Database database in databases)
            {
                savedState[database] = Database.Write(database.tableDefs);
            }
        }

        public void CommitTrans()
        {
            savedState.Clear();
        }

        public void Rollback()
        {
            foreach (KeyValuePair<Database, byte[]> saved in savedState)
            {
                saved.Key.tableDefs = Database.Read(saved.Value);
            }
            savedState.Clear();
        }

        /// <summary>
        /// Records the error as the only one of the failed operation, and throws it.
        /// </summary>
        internal void Fail(int number, string description)
        {
            Errors.items.Clear();
            Errors.items.Add(new Error { Number = number });
            throw new COMException(description);
        }
    }

    public class Error
    {
        public int Number { get; internal set; }
    }

    public class Errors : IEnumerable
    {
        internal List<Error> items = new List<Error>();

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class Database
    {
        internal DBEngine engine;

        internal string path;

        internal TableDefs tableDefs;

        internal Database(DBEngine engine, string path, TableDefs tableDefs)
        {
            this.engine = engine;
            this.path = path;
            this.tableDefs = tableDefs;
        }

        public TableDefs TableDefs => tableDefs;

        public TableDef CreateTableDef(string Name)
        {
            return new TableDef { Name = Name };
        }

        public Recordset OpenRecordset(string Name)
        {
            return new Recordset(this, tableDefs[Name]);
        }

        /// <summary>
        /// Runs "Delete * from [table]"; no other SQL is understood.
        /// </summary>
        public void Execute(string Query, object Options)
        {
            Match match = Regex.Match(Query, @"^\s*delete\s+\*\s+from\s+\[([^\]]+)\]\s*$", RegexOptions.IgnoreCase);
            if (match.Success == false)
            {
                throw new NotSupportedException(Query);
            }
            tableDefs[match.Groups[1].Value].rows.Clear();
        }

        public void Close()
        {
            // Only Close writes the file in this stub, so another OpenDatabase or the OleDb stub
            // sees none of a database's changes before Close. DAO writes each change as it is
            // made.
            File.WriteAllBytes(path, Write(tableDefs));
        }

        internal static TableDefs Load(string path)
        {
            return Read(File.ReadAllBytes(path));
        }

        internal static TableDefs Read(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return (TableDefs)new BinaryFormatter().Deserialize(stream);
            }
        }

        internal static byte[] Write(TableDefs tableDefs)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, tableDefs);
                return stream.ToArray();
            }
        }
    }

    [Serializable]
    public abstract class DaoObject
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A collection whose items are found by name, without regard to case; an unknown name throws.
    /// </summary>
    [Serializable]
    public abstract class DaoCollection<T> : IEnumerable<T> where T : DaoObject
    {
        internal List<T> items = new List<T>();

        public T this[string Name]
        {
            get
            {
                T item = items.Find(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                {
                    throw new COMException("Item not found in this collection: " + Name);
                }
                return item;
            }
        }

        public T this[int Index] => items[Index];

        public void Append(T Object)
        {
            // A name already in the collection is appended again, and lookup by name then finds
            // only the first one; DAO rejects a duplicate name.
            items.Add(Object);
        }

        public virtual void Delete(string Name)
        {
            items.Remove(this[Name]);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    [Serializable]
    public class TableDefs : DaoCollection<TableDef>
    {
    }

    [Serializable]
    public class Indexes : DaoCollection<Index>
    {
    }

    [Serializable]
    public class Properties : DaoCollection<Property>
    {
    }

    [Serializable]
    public class Fields : DaoCollection<Field>
    {
        /// <summary>
        /// The table whose rows hold the values of these fields; null for an index's fields.
        /// </summary>
        private TableDef table;

        internal Fields(TableDef table)
        {
            this.table = table;
        }

        public override void Delete(string Name)
        {
            base.Delete(Name);
            if (table != null)
            {
                foreach (Dictionary<string, object> row in table.rows)
                {
                    row.Remove(Name);
                }
            }
        }
    }

    [Serializable]
    public class TableDef : DaoObject
    {
        internal List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

        internal int nextAutoNumber = 1;

        public TableDef()
        {
            Fields = new Fields(this);
            Indexes = new Indexes();
        }

        public Fields Fields { get; }

        public Indexes Indexes { get; }

        public Field CreateField(object Name = null, object Type = null, object Size = null)
        {
            Field field = new Field { Name = Name as string };
            if (Type != null && Type != Missing.Value)
            {
                field.Type = Convert.ToInt16(Type);
            }
            if (Size != null && Size != Missing.Value)
            {
                field.size = Convert.ToInt32(Size);
            }
            return field;
        }

        public Index CreateIndex(string Name)
        {
            return new Index { Name = Name };
        }

        public Property CreateProperty(object Name, object Type, object Value)
        {
            // Type is ignored, so Value keeps its own type; DAO gives the property the data type
            // named by Type.
            return new Property { Name = Name as string, Value = Value };
        }
    }

    [Serializable]
    public class Property : DaoObject
    {
        public object Value { get; set; }
    }

    [Serializable]
    public class Index : DaoObject
    {
        public bool Primary { get; set; }

        public bool Unique { get; set; }

        public bool Required { get; set; }

        public bool IgnoreNulls { get; set; }

        public Fields Fields { get; } = new Fields(null);
    }

    [Serializable]
    public class Field : DaoObject
    {
        /// <summary>
        /// Most characters of a Text field; 0 means 255.
        /// </summary>
        internal int size;

        /// <summary>
        /// The recordset whose current row gives Value; null for a table's or an index's field.
        /// </summary>
        [NonSerialized]
        private Recordset recordset;

        public short Type { get; set; }

        /// <summary>
        /// FieldAttributeEnum.dbAutoIncrField makes the field auto-increment.
        /// </summary>
        public int Attributes { get; set; }

        public string DefaultValue { get; set; }

        public string ValidationRule { get; set; }

        public string ValidationText { get; set; }

        public bool AllowZeroLength { get; set; }

        public Properties Properties { get; } = new Properties();

        public object Value
        {
            // Value has no getter in this stub, unlike DAO's Field. Setting it without Edit or
            // AddNew fails on a null buffer, where DAO raises error 3020.
            set { recordset.SetValue(this, value); }
        }

        internal System.Type ClrType
        {
            get
            {
                switch ((DataTypeEnum)Type)
                {
                    case DataTypeEnum.dbBoolean: return typeof(bool);
                    case DataTypeEnum.dbByte: return typeof(byte);
                    case DataTypeEnum.dbInteger: return typeof(short);
                    case DataTypeEnum.dbLong: return typeof(int);
                    case DataTypeEnum.dbSingle: return typeof(float);
                    case DataTypeEnum.dbDouble: return typeof(double);
                    case DataTypeEnum.dbDate: return typeof(DateTime);
                    default: return typeof(string);
                }
            }
        }

        /// <summary>
        /// The default value when it is a constant, null when it is none or a function such as Now().
        /// </summary>
        internal object ConstantDefault()
        {
            // In this stub a function default gives DBNull, both in AddNew and in the OleDb stub's
            // columns. The engine evaluates it instead, so in Access Now() fills in the current
            // time.
            if (string.IsNullOrEmpty(DefaultValue) || DefaultValue.EndsWith("()"))
            {
                return null;
            }
            return Convert.ChangeType(DefaultValue.Trim('"'), ClrType, CultureInfo.InvariantCulture);
        }

        internal Field Bind(Recordset recordset)
        {
            Field bound = (Field)MemberwiseClone();
            bound.recordset = recordset;
            return bound;
        }

        /// <summary>
        /// Orders two stored or given values as the engine does: nulls first and equal to each
        /// other, text without regard to case, dates as dates, everything else as numbers.
        /// </summary>
        internal static int Compare(object a, object b)
        {
            bool aNull = a == null || a is DBNull;
            bool bNull = b == null || b is DBNull;
            if (aNull || bNull)
            {
                return aNull == bNull ? 0 : (aNull ? -1 : 1);
            }
            if (a is string || b is string)
            {
                return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            if (a is DateTime || b is DateTime)
            {
                return Convert.ToDateTime(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDateTime(b, CultureInfo.InvariantCulture));
            }
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A table-type recordset: Seek finds a row through the current index, and Edit or AddNew
    /// fill a copy buffer that Update writes to the table.
    /// </summary>
    public class Recordset
    {
        private Database database;

        private TableDef table;

        private Dictionary<string, object> current;

        private Dictionary<string, object> buffer;

        /// <summary>
        /// The row that Edit took into the buffer; null after AddNew.
        /// </summary>
        private Dictionary<string, object> edited;

        internal Recordset(Database database, TableDef table)
        {
            this.database = database;
            this.table = table;
            foreach (Field field in table.Fields)
            {
                Fields.Append(field.Bind(this));
            }
        }

        public string Index { get; set; }

        public bool NoMatch { get; private set; }

        public Fields Fields { get; } = new Fields(null);

        public void Seek(string Comparison, params object[] Keys)
        {
            // Only "=" is served here; DAO also seeks with <, <=, >= and >, landing on the nearest
            // row in index order.
            if (Comparison != "=")
            {
                throw new NotSupportedException("Seek " + Comparison);
            }
            Fields keyFields = table.Indexes[Index].Fields;
            current = table.rows.Find(row => Matches(row, keyFields, Keys));
            NoMatch = current == null;
        }

        public void Edit()
        {
            // With no current row, as after a failed Seek or a Delete, this copy throws
            // ArgumentNullException, where DAO raises error 3021.
            buffer = new Dictionary<string, object>(current, StringComparer.OrdinalIgnoreCase);
            edited = current;
        }

        public void AddNew()
        {
            buffer = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Field field in table.Fields)
            {
                if ((field.Attributes & (int)FieldAttributeEnum.dbAutoIncrField) != 0)
                {
                    buffer[field.Name] = table.nextAutoNumber++;
                }
                else
                {
                    buffer[field.Name] = field.ConstantDefault() ?? DBNull.Value;
                }
            }
            edited = null;
        }

        /// <summary>
        /// Writes the buffer to the table, unless it would repeat the values of a primary or
        /// unique index in another row.
        /// </summary>
        public void Update()
        {
            foreach (Index index in table.Indexes)
            {
                if (index.Primary == false && index.Unique == false)
                {
                    continue;
                }
                object[] key = new object[index.Fields.items.Count];
                for (int x = 0; x < key.Length; x++)
                {
                    key[x] = Get(buffer, index.Fields[x].Name);
                }
                // Nulls compare equal here, so two rows with Null in the same unique key collide,
                // while Access lets a unique index hold several Nulls. Required and IgnoreNulls
                // are not checked.
                if (table.rows.Exists(row => row != edited && Matches(row, index.Fields, key)))
                {
                    database.engine.Fail(3022, "The changes were not successful because they would create duplicate values in the index '" + index.Name + "'.");
                }
            }
            if (edited == null)
            {
                table.rows.Add(buffer);
            }
            else
            {
                table.rows[table.rows.IndexOf(edited)] = buffer;
            }
            // The written row becomes current here. In DAO, after AddNew and Update, the current
            // record stays the one that was current before AddNew.
            current = buffer;
            buffer = null;
        }

        public void Delete()
        {
            table.rows.Remove(current);
            current = null;
        }

        public void Close()
        {
            current = null;
            buffer = null;
        }

        internal void SetValue(Field field, object value)
        {
            object stored = DBNull.Value;
            if (value != null && value is DBNull == false)
            {
                try
                {
                    stored = Convert.ChangeType(value, field.ClrType, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    database.engine.Fail(3421, "Data type conversion error: " + field.Name);
                }
            }
            if (field.Type == (short)DataTypeEnum.dbText && stored is string text && text.Length > (field.size > 0 ? field.size : 255))
            {
                database.engine.Fail(3163, "The field '" + field.Name + "' is too small to accept the amount of data you attempted to add.");
            }
            buffer[field.Name] = stored;
        }

        internal static object Get(Dictionary<string, object> row, string name)
        {
            object value;
            if (row != null && row.TryGetValue(name, out value))
            {
                return value;
            }
            return DBNull.Value;
        }

        private static bool Matches(Dictionary<string, object> row, Fields keyFields, object[] keys)
        {
            for (int x = 0; x < keys.Length; x++)
            {
                if (Field.Compare(Get(row, keyFields[x].Name), keys[x]) != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
