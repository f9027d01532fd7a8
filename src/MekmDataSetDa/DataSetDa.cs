// Stand-in for MEKM's typed DataSet "DataSetDa" (the schema of the order XML the host sends and gets back).
// Hand-written in the generated pattern, with only the tables, columns and members the library uses.
using System;
using System.Data;
using System.Runtime.CompilerServices;

namespace MekmDataSetDa
{
    /// <summary>
    /// The order XML: <c>&lt;DataSetDa&gt;&lt;DaOrders&gt;…&lt;/DaOrders&gt;&lt;DaState&gt;…&lt;/DaState&gt;…&lt;/DataSetDa&gt;</c>,
    /// read with <c>ReadXml</c> (no inline schema needed) and written back with <c>GetXml</c>.
    /// </summary>
    public partial class DataSetDa : DataSet
    {
        /// <summary>
        /// Creates all eleven tables in a fixed order and keeps each in its typed property, so
        /// DaState and Tables["DaState"] are the same object. DataSetName becomes the root element
        /// that GetXml writes.
        /// </summary>
        public DataSetDa()
        {
            DataSetName = "DataSetDa";
            // Each new table is stored in its get-only property and then registered with Tables. A
            // DataTable can belong to only one DataSet, so every instance of this class creates
            // its own tables.
            Tables.Add(DaOrders = new DaOrdersDataTable());
            Tables.Add(DaState = new DaStateDataTable());
            Tables.Add(DaUpdate = new DaUpdateDataTable());
            Tables.Add(DaCells = new DaCellsDataTable());
            Tables.Add(DaConfiguration = new DaConfigurationDataTable());
            Tables.Add(DaDepartureControl = new DaDepartureControlDataTable());
            Tables.Add(DaReadLog = new DaReadLogDataTable());
            Tables.Add(DaLog = new DaLogDataTable());
            Tables.Add(DaCsProfile = new DaCsProfileDataTable());
            Tables.Add(DaCsLog = new DaCsLogDataTable());
            Tables.Add(DaError = new DaErrorDataTable());
        }

        /// <summary>
        /// Get-only properties set once in the constructor, so a reference taken from them stays
        /// valid for the life of the data set.
        /// </summary>
        public DaOrdersDataTable DaOrders { get; }
        public DaStateDataTable DaState { get; }
        public DaUpdateDataTable DaUpdate { get; }
        public DaCellsDataTable DaCells { get; }
        public DaConfigurationDataTable DaConfiguration { get; }
        public DaDepartureControlDataTable DaDepartureControl { get; }
        public DaReadLogDataTable DaReadLog { get; }
        public DaLogDataTable DaLog { get; }
        public DaCsProfileDataTable DaCsProfile { get; }
        public DaCsLogDataTable DaCsLog { get; }
        public DaErrorDataTable DaError { get; }

        /// <summary>
        /// Adds the columns in the given order with their .NET types. This order is the order of
        /// the elements inside each row of the GetXml output, and each type decides how values are
        /// stored and unboxed.
        /// </summary>
        private static void AddColumns(DataTable table, params (string Name, Type Type)[] columns)
        {
            foreach (var column in columns)
            {
                table.Columns.Add(column.Name, column.Type);
            }
        }

        /// <summary>Typed read of a column; DBNull throws StrongTypingException as in generated code.</summary>
        private static T Get<T>(DataRow row, [CallerMemberName] string column = null)
        {
            // [CallerMemberName] supplies the calling property's name as the column name, so every
            // row property must keep the exact name of its column. An unknown name makes the
            // DataRow indexer throw ArgumentException.
            object value = row[column];
            // The string check comes first so string properties read null instead of throwing.
            // byte[] and all value types still reach the throw below.
            if (value is DBNull && typeof(T) == typeof(string))
            {
                return default(T); // string columns read null where they hold none (nullValue "_null")
            }
            // A row whose XML had no element for a non-string column throws here; call the
            // matching Is…Null method first where one exists.
            if (value is DBNull)
            {
                throw new StrongTypingException($"The value for column '{column}' in table '{row.Table.TableName}' is DBNull.");
            }
            // The cast unboxes, so the stored type must equal T exactly. That holds because each
            // property's type matches the type given to AddColumns for its column; for example,
            // Progress is short in both.
            return (T)value;
        }

        /// <summary>
        /// Also takes the column name from the calling property; the DataRow indexer checks the
        /// value against the column type.
        /// </summary>
        private static void Set(DataRow row, object value, [CallerMemberName] string column = null)
        {
            row[column] = value;
        }

        // ---------------------------------------------------------------- DaOrders

        public class DaOrdersDataTable : TypedTableBase<DaOrdersRow>
        {
            /// <summary>
            /// TableName is both the key in Tables and the element name for each row in the XML.
            /// </summary>
            public DaOrdersDataTable()
            {
                TableName = "DaOrders";
                // Seven columns, none with a default value, so a new row holds DBNull in every
                // column until it is assigned.
                AddColumns(this, ("OrderID", typeof(int)), ("OrderType", typeof(int)), ("OrderDone", typeof(int)),
                    ("Progress", typeof(short)), ("ExecutionStartTime", typeof(DateTime)),
                    ("ExecutionFinishTime", typeof(DateTime)), ("CSIII", typeof(bool)));
            }

            /// <summary>
            /// Count and the indexer let callers walk the rows without casting. The cast inside
            /// holds because all rows are built by NewRowFromBuilder.
            /// </summary>
            public int Count => Rows.Count;
            public DaOrdersRow this[int index] => (DaOrdersRow)Rows[index];
            /// <summary>
            /// DataTable calls this for NewRow and for rows it creates while reading XML, so every
            /// row in this table is a DaOrdersRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaOrdersRow(builder);
            /// <summary>
            /// Tells the DataTable base which typed row class it holds.
            /// </summary>
            protected override Type GetRowType() => typeof(DaOrdersRow);
        }

        /// <summary>
        /// Typed view of one DaOrders row; each property goes through Get and Set on the column of
        /// the same name.
        /// </summary>
        public class DaOrdersRow : DataRow
        {
            internal DaOrdersRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The value-type properties here throw StrongTypingException when their column holds
            /// DBNull.
            /// </summary>
            public int OrderID { get => Get<int>(this); set => Set(this, value); }
            public int OrderType { get => Get<int>(this); set => Set(this, value); }
            public int OrderDone { get => Get<int>(this); set => Set(this, value); }
            public short Progress { get => Get<short>(this); set => Set(this, value); }
            public DateTime ExecutionStartTime { get => Get<DateTime>(this); set => Set(this, value); }
            public DateTime ExecutionFinishTime { get => Get<DateTime>(this); set => Set(this, value); }
            public bool CSIII { get => Get<bool>(this); set => Set(this, value); }
            /// <summary>
            /// CSIII is the only column of this table with a null check; test it before reading
            /// CSIII on rows that may lack the value.
            /// </summary>
            public bool IsCSIIINull() => IsNull("CSIII");
        }

        // ---------------------------------------------------------------- DaState

        public class DaStateDataTable : TypedTableBase<DaStateRow>
        {
            public DaStateDataTable()
            {
                TableName = "DaState";
                // Twenty-nine columns. HybridStateBefore and HybridStateAfter are declared last
                // here, although their properties appear after the null helpers in the row class.
                AddColumns(this, ("DeviceVersion", typeof(string)), ("DeviceVersionLong", typeof(string)),
                    ("HybridType", typeof(int)), ("HybridVersion", typeof(int)), ("HybridMemSize", typeof(int)),
                    ("Position", typeof(string)), ("Done", typeof(bool)), ("RuntimeCounter", typeof(long)),
                    ("EffectiveCounter", typeof(long)), ("HybridID", typeof(long)), ("DatabaseID", typeof(int)),
                    ("HybridStateFlags", typeof(int)), ("HybridTime", typeof(DateTime)), ("PcTime", typeof(DateTime)),
                    ("RepairMode", typeof(bool)), ("BatteryState", typeof(byte)), ("UvvState", typeof(byte)),
                    ("BtrAlarmState", typeof(byte)), ("EffAlarmState", typeof(byte)), ("HWStateD0", typeof(byte)),
                    ("HWStateD1", typeof(byte)), ("HWStateD2", typeof(byte)), ("HWStateD6", typeof(byte)),
                    ("HWStateD7", typeof(byte)), ("CSIII_Message", typeof(string)), ("CSIII_Profile", typeof(string)),
                    ("CSIII_TeachRunning", typeof(bool)), ("HybridStateBefore", typeof(int)), ("HybridStateAfter", typeof(int)));
            }

            /// <summary>
            /// Same typed access as the other tables; the indexer cast holds because rows come from
            /// NewRowFromBuilder.
            /// </summary>
            public int Count => Rows.Count;
            public DaStateRow this[int index] => (DaStateRow)Rows[index];
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaStateRow(builder);
            protected override Type GetRowType() => typeof(DaStateRow);
        }

        /// <summary>
        /// Typed view of one DaState row. String properties read null on DBNull, and every other
        /// property throws StrongTypingException.
        /// </summary>
        public class DaStateRow : DataRow
        {
            internal DaStateRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// DeviceVersion, DeviceVersionLong, Position, CSIII_Message and CSIII_Profile are the
            /// string columns, so they never throw on a missing value.
            /// </summary>
            public string DeviceVersion { get => Get<string>(this); set => Set(this, value); }
            public string DeviceVersionLong { get => Get<string>(this); set => Set(this, value); }
            public int HybridType { get => Get<int>(this); set => Set(this, value); }
            public int HybridVersion { get => Get<int>(this); set => Set(this, value); }
            public int HybridMemSize { get => Get<int>(this); set => Set(this, value); }
            public string Position { get => Get<string>(this); set => Set(this, value); }
            public bool Done { get => Get<bool>(this); set => Set(this, value); }
            public long RuntimeCounter { get => Get<long>(this); set => Set(this, value); }
            public long EffectiveCounter { get => Get<long>(this); set => Set(this, value); }
            /// <summary>
            /// HybridID is long and DatabaseID is int; each getter unboxes only its own column
            /// type.
            /// </summary>
            public long HybridID { get => Get<long>(this); set => Set(this, value); }
            public int DatabaseID { get => Get<int>(this); set => Set(this, value); }
            public int HybridStateFlags { get => Get<int>(this); set => Set(this, value); }
            /// <summary>
            /// HybridTime and PcTime have no null checks, so reading them on a row without these
            /// values throws.
            /// </summary>
            public DateTime HybridTime { get => Get<DateTime>(this); set => Set(this, value); }
            public DateTime PcTime { get => Get<DateTime>(this); set => Set(this, value); }
            public bool RepairMode { get => Get<bool>(this); set => Set(this, value); }
            /// <summary>
            /// The byte state columns BatteryState through HWStateD7 each have a SetXNull method
            /// below but no IsXNull check.
            /// </summary>
            public byte BatteryState { get => Get<byte>(this); set => Set(this, value); }
            public byte UvvState { get => Get<byte>(this); set => Set(this, value); }
            public byte BtrAlarmState { get => Get<byte>(this); set => Set(this, value); }
            public byte EffAlarmState { get => Get<byte>(this); set => Set(this, value); }
            public byte HWStateD0 { get => Get<byte>(this); set => Set(this, value); }
            public byte HWStateD1 { get => Get<byte>(this); set => Set(this, value); }
            public byte HWStateD2 { get => Get<byte>(this); set => Set(this, value); }
            public byte HWStateD6 { get => Get<byte>(this); set => Set(this, value); }
            public byte HWStateD7 { get => Get<byte>(this); set => Set(this, value); }
            public string CSIII_Message { get => Get<string>(this); set => Set(this, value); }
            public string CSIII_Profile { get => Get<string>(this); set => Set(this, value); }
            public bool CSIII_TeachRunning { get => Get<bool>(this); set => Set(this, value); }

            /// <summary>
            /// DeviceVersionLong is the only version column with a null check.
            /// </summary>
            public bool IsDeviceVersionLongNull() => IsNull("DeviceVersionLong");
            /// <summary>
            /// Each SetXNull stores DBNull. After that, the getter for that column throws
            /// StrongTypingException until a value is set again, and GetXml leaves the column's
            /// element out of the row.
            /// </summary>
            public void SetRepairModeNull() => this["RepairMode"] = DBNull.Value;
            public void SetBatteryStateNull() => this["BatteryState"] = DBNull.Value;
            public void SetUvvStateNull() => this["UvvState"] = DBNull.Value;
            public void SetBtrAlarmStateNull() => this["BtrAlarmState"] = DBNull.Value;
            public void SetEffAlarmStateNull() => this["EffAlarmState"] = DBNull.Value;
            public void SetHWStateD0Null() => this["HWStateD0"] = DBNull.Value;
            public void SetHWStateD1Null() => this["HWStateD1"] = DBNull.Value;
            public void SetHWStateD2Null() => this["HWStateD2"] = DBNull.Value;
            public void SetHWStateD6Null() => this["HWStateD6"] = DBNull.Value;
            public void SetHWStateD7Null() => this["HWStateD7"] = DBNull.Value;
            /// <summary>
            /// CSIII_Profile is a string, so its getter already reads null on DBNull; this check
            /// tells DBNull apart from a stored value.
            /// </summary>
            public bool IsCSIII_ProfileNull() => IsNull("CSIII_Profile");
            /// <summary>
            /// These two columns come last in the constructor. Only HybridStateBefore has a null
            /// check, so HybridStateAfter throws when it is DBNull.
            /// </summary>
            public int HybridStateBefore { get => Get<int>(this); set => Set(this, value); }
            public int HybridStateAfter { get => Get<int>(this); set => Set(this, value); }
            public bool IsHybridStateBeforeNull() => IsNull("HybridStateBefore");
            /// <summary>
            /// Lets callers check CSIII_TeachRunning before the bool getter would throw.
            /// </summary>
            public bool IsCSIII_TeachRunningNull() => IsNull("CSIII_TeachRunning");
        }

        // ---------------------------------------------------------------- DaUpdate

        public class DaUpdateDataTable : TypedTableBase<DaUpdateRow>
        {
            public DaUpdateDataTable()
            {
                TableName = "DaUpdate";
                // Seven columns, none with a null check, so every property of a DaUpdate row
                // throws when its value is missing.
                AddColumns(this, ("UpdateNr", typeof(int)), ("NeedUpdateNr", typeof(int)), ("MasterCount", typeof(int)),
                    ("Done", typeof(bool)), ("Timing", typeof(int)), ("Languages", typeof(int)),
                    ("DepartureControlCount", typeof(int)));
            }

            /// <summary>
            /// Typed row access, with the cast guaranteed by NewRowFromBuilder.
            /// </summary>
            public int Count => Rows.Count;
            public DaUpdateRow this[int index] => (DaUpdateRow)Rows[index];
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaUpdateRow(builder);
            protected override Type GetRowType() => typeof(DaUpdateRow);
        }

        /// <summary>
        /// Typed view of one DaUpdate row; all its properties are value types.
        /// </summary>
        public class DaUpdateRow : DataRow
        {
            internal DaUpdateRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// UpdateNr and NeedUpdateNr are both int, and each reads only its own column.
            /// </summary>
            public int UpdateNr { get => Get<int>(this); set => Set(this, value); }
            public int NeedUpdateNr { get => Get<int>(this); set => Set(this, value); }
            public int MasterCount { get => Get<int>(this); set => Set(this, value); }
            public bool Done { get => Get<bool>(this); set => Set(this, value); }
            public int Timing { get => Get<int>(this); set => Set(this, value); }
            public int Languages { get => Get<int>(this); set => Set(this, value); }
            public int DepartureControlCount { get => Get<int>(this); set => Set(this, value); }
        }

        // ---------------------------------------------------------------- DaCells

        public class DaCellsDataTable : TypedTableBase<DaCellsRow>
        {
            public DaCellsDataTable()
            {
                TableName = "DaCells";
                // Five columns; CellByte is the only one with a null check.
                AddColumns(this, ("CellNr", typeof(int)), ("CellValue", typeof(long)), ("CellDate", typeof(DateTime)),
                    ("CellByte", typeof(byte)), ("Done", typeof(bool)));
            }

            /// <summary>
            /// Count and the typed indexer for walking cell rows.
            /// </summary>
            public int Count => Rows.Count;
            public DaCellsRow this[int index] => (DaCellsRow)Rows[index];
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaCellsRow(builder);
            protected override Type GetRowType() => typeof(DaCellsRow);
        }

        /// <summary>
        /// Typed view of one DaCells row; every getter throws StrongTypingException on DBNull.
        /// </summary>
        public class DaCellsRow : DataRow
        {
            internal DaCellsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CellNr { get => Get<int>(this); set => Set(this, value); }
            /// <summary>
            /// CellValue unboxes only from long and CellDate only from DateTime, matching the
            /// column types above.
            /// </summary>
            public long CellValue { get => Get<long>(this); set => Set(this, value); }
            public DateTime CellDate { get => Get<DateTime>(this); set => Set(this, value); }
            public byte CellByte { get => Get<byte>(this); set => Set(this, value); }
            public bool Done { get => Get<bool>(this); set => Set(this, value); }
            /// <summary>
            /// Test this before reading CellByte on rows that may lack it.
            /// </summary>
            public bool IsCellByteNull() => IsNull("CellByte");
        }

        // ---------------------------------------------------------------- DaConfiguration

        public class DaConfigurationDataTable : TypedTableBase<DaConfigurationRow>
        {
            public DaConfigurationDataTable()
            {
                TableName = "DaConfiguration";
                // Nineteen columns. The Btr and Eff thresholds are long, the Uvv thresholds are
                // DateTime, and DmTimes and EventsTimerConfig are byte arrays.
                AddColumns(this, ("SmartLockV2Cfg", typeof(byte)), ("UseSleepMode", typeof(bool)),
                    ("ActivePassive", typeof(byte)), ("BtrWarning", typeof(long)), ("BtrAlarm", typeof(long)),
                    ("BtrOverdue", typeof(long)), ("EffWarning", typeof(long)), ("EffAlarm", typeof(long)),
                    ("EffOverdue", typeof(long)), ("UvvWarning", typeof(DateTime)), ("UvvAlarm", typeof(DateTime)),
                    ("UvvOverdue", typeof(DateTime)), ("MEK_KonfigByte1", typeof(byte)), ("LogSize", typeof(int)),
                    ("ConfigByte", typeof(byte)), ("RelaisTime", typeof(int)), ("RelaisAnsTime", typeof(int)),
                    ("DmTimes", typeof(byte[])), ("EventsTimerConfig", typeof(byte[])));
            }

            /// <summary>
            /// Typed row access, with the cast guaranteed by NewRowFromBuilder.
            /// </summary>
            public int Count => Rows.Count;
            public DaConfigurationRow this[int index] => (DaConfigurationRow)Rows[index];
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaConfigurationRow(builder);
            protected override Type GetRowType() => typeof(DaConfigurationRow);
        }

        /// <summary>
        /// Typed view of one DaConfiguration row; most columns have a null check below, but some do
        /// not.
        /// </summary>
        public class DaConfigurationRow : DataRow
        {
            internal DaConfigurationRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// UseSleepMode, ActivePassive, MEK_KonfigByte1 and LogSize have no null checks, so
            /// they throw when missing.
            /// </summary>
            public byte SmartLockV2Cfg { get => Get<byte>(this); set => Set(this, value); }
            public bool UseSleepMode { get => Get<bool>(this); set => Set(this, value); }
            public byte ActivePassive { get => Get<byte>(this); set => Set(this, value); }
            public long BtrWarning { get => Get<long>(this); set => Set(this, value); }
            public long BtrAlarm { get => Get<long>(this); set => Set(this, value); }
            public long BtrOverdue { get => Get<long>(this); set => Set(this, value); }
            public long EffWarning { get => Get<long>(this); set => Set(this, value); }
            public long EffAlarm { get => Get<long>(this); set => Set(this, value); }
            public long EffOverdue { get => Get<long>(this); set => Set(this, value); }
            public DateTime UvvWarning { get => Get<DateTime>(this); set => Set(this, value); }
            public DateTime UvvAlarm { get => Get<DateTime>(this); set => Set(this, value); }
            public DateTime UvvOverdue { get => Get<DateTime>(this); set => Set(this, value); }
            public byte MEK_KonfigByte1 { get => Get<byte>(this); set => Set(this, value); }
            public int LogSize { get => Get<int>(this); set => Set(this, value); }
            public byte ConfigByte { get => Get<byte>(this); set => Set(this, value); }
            public int RelaisTime { get => Get<int>(this); set => Set(this, value); }
            public int RelaisAnsTime { get => Get<int>(this); set => Set(this, value); }
            /// <summary>
            /// byte[] is not string, so Get throws StrongTypingException on DBNull; call
            /// IsDmTimesNull or IsEventsTimerConfigNull first.
            /// </summary>
            public byte[] DmTimes { get => Get<byte[]>(this); set => Set(this, value); }
            public byte[] EventsTimerConfig { get => Get<byte[]>(this); set => Set(this, value); }
            /// <summary>
            /// Null checks for the single-value settings ConfigByte, RelaisTime and RelaisAnsTime.
            /// </summary>
            public bool IsConfigByteNull() => IsNull("ConfigByte");
            public bool IsRelaisTimeNull() => IsNull("RelaisTime");
            public bool IsRelaisAnsTimeNull() => IsNull("RelaisAnsTime");
            public bool IsDmTimesNull() => IsNull("DmTimes");
            public bool IsEventsTimerConfigNull() => IsNull("EventsTimerConfig");

            /// <summary>
            /// Each warning, alarm and overdue threshold has its own check, so each can be absent
            /// independently of the others.
            /// </summary>
            public bool IsSmartLockV2CfgNull() => IsNull("SmartLockV2Cfg");
            public bool IsBtrWarningNull() => IsNull("BtrWarning");
            public bool IsBtrAlarmNull() => IsNull("BtrAlarm");
            public bool IsBtrOverdueNull() => IsNull("BtrOverdue");
            public bool IsEffWarningNull() => IsNull("EffWarning");
            public bool IsEffAlarmNull() => IsNull("EffAlarm");
            public bool IsEffOverdueNull() => IsNull("EffOverdue");
            public bool IsUvvWarningNull() => IsNull("UvvWarning");
            public bool IsUvvAlarmNull() => IsNull("UvvAlarm");
            public bool IsUvvOverdueNull() => IsNull("UvvOverdue");
        }

        // ---------------------------------------------------------------- DaDepartureControl

        public class DaDepartureControlDataTable : TypedTableBase<DaDepartureControlRow>
        {
            public DaDepartureControlDataTable()
            {
                TableName = "DaDepartureControl";
                // Fifteen columns: TextNr, four Text, four Positiv and four Negativ strings, then
                // Vital and ButtonOrder.
                AddColumns(this, ("TextNr", typeof(int)), ("Text1", typeof(string)), ("Text2", typeof(string)),
                    ("Text3", typeof(string)), ("Text4", typeof(string)), ("Positiv1", typeof(string)),
                    ("Positiv2", typeof(string)), ("Positiv3", typeof(string)), ("Positiv4", typeof(string)),
                    ("Negativ1", typeof(string)), ("Negativ2", typeof(string)), ("Negativ3", typeof(string)),
                    ("Negativ4", typeof(string)), ("Vital", typeof(bool)), ("ButtonOrder", typeof(int)));
            }

            /// <summary>
            /// Count and the typed indexer let callers walk the texts in row order.
            /// </summary>
            public int Count => Rows.Count;
            public DaDepartureControlRow this[int index] => (DaDepartureControlRow)Rows[index];
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaDepartureControlRow(builder);
            protected override Type GetRowType() => typeof(DaDepartureControlRow);
        }

        /// <summary>
        /// Typed view of one DaDepartureControl row; there are no null checks.
        /// </summary>
        public class DaDepartureControlRow : DataRow
        {
            internal DaDepartureControlRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// TextNr, Vital and ButtonOrder throw when missing, while all twelve text properties
            /// read null.
            /// </summary>
            public int TextNr { get => Get<int>(this); set => Set(this, value); }
            public string Text1 { get => Get<string>(this); set => Set(this, value); }
            public string Text2 { get => Get<string>(this); set => Set(this, value); }
            public string Text3 { get => Get<string>(this); set => Set(this, value); }
            public string Text4 { get => Get<string>(this); set => Set(this, value); }
            public string Positiv1 { get => Get<string>(this); set => Set(this, value); }
            public string Positiv2 { get => Get<string>(this); set => Set(this, value); }
            public string Positiv3 { get => Get<string>(this); set => Set(this, value); }
            public string Positiv4 { get => Get<string>(this); set => Set(this, value); }
            public string Negativ1 { get => Get<string>(this); set => Set(this, value); }
            public string Negativ2 { get => Get<string>(this); set => Set(this, value); }
            public string Negativ3 { get => Get<string>(this); set => Set(this, value); }
            public string Negativ4 { get => Get<string>(this); set => Set(this, value); }
            public bool Vital { get => Get<bool>(this); set => Set(this, value); }
            public int ButtonOrder { get => Get<int>(this); set => Set(this, value); }
        }

        // ---------------------------------------------------------------- DaReadLog

        public class DaReadLogDataTable : TypedTableBase<DaReadLogRow>
        {
            public DaReadLogDataTable()
            {
                TableName = "DaReadLog";
                // Seven columns describing a log read range and the last entry read.
                AddColumns(this, ("ReadToTime", typeof(DateTime)), ("ReadFromTime", typeof(DateTime)),
                    ("ReadMaxCount", typeof(int)), ("LastLogEntryPosition", typeof(int)),
                    ("LastLogEntryTime", typeof(DateTime)), ("LastLogEntryValue", typeof(long)), ("Done", typeof(bool)));
            }

            public int Count => Rows.Count;
            public DaReadLogRow this[int index] => (DaReadLogRow)Rows[index];
            /// <summary>
            /// Returns a detached row of this table with DBNull in every column until set. No typed
            /// Add is declared for this table.
            /// </summary>
            public DaReadLogRow NewDaReadLogRow() => (DaReadLogRow)NewRow();
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaReadLogRow(builder);
            protected override Type GetRowType() => typeof(DaReadLogRow);
        }

        /// <summary>
        /// Typed view of one DaReadLog row.
        /// </summary>
        public class DaReadLogRow : DataRow
        {
            internal DaReadLogRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Check the matching Is…Null method before reading ReadToTime or ReadFromTime, since
            /// both throw when missing.
            /// </summary>
            public DateTime ReadToTime { get => Get<DateTime>(this); set => Set(this, value); }
            public DateTime ReadFromTime { get => Get<DateTime>(this); set => Set(this, value); }
            public int ReadMaxCount { get => Get<int>(this); set => Set(this, value); }
            public int LastLogEntryPosition { get => Get<int>(this); set => Set(this, value); }
            public DateTime LastLogEntryTime { get => Get<DateTime>(this); set => Set(this, value); }
            public long LastLogEntryValue { get => Get<long>(this); set => Set(this, value); }
            public bool Done { get => Get<bool>(this); set => Set(this, value); }

            /// <summary>
            /// Every column except Done has a null check, so a partly filled row can be tested
            /// value by value before reading.
            /// </summary>
            public bool IsReadToTimeNull() => IsNull("ReadToTime");
            public bool IsReadFromTimeNull() => IsNull("ReadFromTime");
            public bool IsReadMaxCountNull() => IsNull("ReadMaxCount");
            public bool IsLastLogEntryPositionNull() => IsNull("LastLogEntryPosition");
            public bool IsLastLogEntryTimeNull() => IsNull("LastLogEntryTime");
            public bool IsLastLogEntryValueNull() => IsNull("LastLogEntryValue");
        }

        // ---------------------------------------------------------------- DaLog

        public class DaLogDataTable : TypedTableBase<DaLogRow>
        {
            public DaLogDataTable()
            {
                TableName = "DaLog";
                // Thirteen columns, none with a null check, so every property of a DaLog row
                // throws when its value is missing.
                AddColumns(this, ("OrderID", typeof(int)), ("LogNr", typeof(int)), ("MemPos", typeof(int)),
                    ("LogRaw", typeof(byte[])), ("LogValue", typeof(long)), ("LogDate", typeof(DateTime)),
                    ("CSClass", typeof(int)), ("CSClassSensor", typeof(int)), ("CSClassMikro", typeof(int)),
                    ("CSValueSensor", typeof(int)), ("CSDurationSensor", typeof(int)), ("CSValueMikro", typeof(int)),
                    ("CSDurationMikro", typeof(int)));
            }

            /// <summary>
            /// Count and the typed indexer for walking log rows.
            /// </summary>
            public int Count => Rows.Count;
            public DaLogRow this[int index] => (DaLogRow)Rows[index];
            /// <summary>
            /// Create rows with NewDaLogRow, set their values, then add them with AddDaLogRow.
            /// Rows.Add rejects a row that already belongs to another table.
            /// </summary>
            public DaLogRow NewDaLogRow() => (DaLogRow)NewRow();
            public void AddDaLogRow(DaLogRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaLogRow(builder);
            protected override Type GetRowType() => typeof(DaLogRow);
        }

        /// <summary>
        /// Typed view of one DaLog row.
        /// </summary>
        public class DaLogRow : DataRow
        {
            internal DaLogRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int OrderID { get => Get<int>(this); set => Set(this, value); }
            public int LogNr { get => Get<int>(this); set => Set(this, value); }
            public int MemPos { get => Get<int>(this); set => Set(this, value); }
            /// <summary>
            /// LogRaw is a byte array, so it throws on DBNull like the value-type properties.
            /// </summary>
            public byte[] LogRaw { get => Get<byte[]>(this); set => Set(this, value); }
            public long LogValue { get => Get<long>(this); set => Set(this, value); }
            public DateTime LogDate { get => Get<DateTime>(this); set => Set(this, value); }
            public int CSClass { get => Get<int>(this); set => Set(this, value); }
            public int CSClassSensor { get => Get<int>(this); set => Set(this, value); }
            public int CSClassMikro { get => Get<int>(this); set => Set(this, value); }
            public int CSValueSensor { get => Get<int>(this); set => Set(this, value); }
            public int CSDurationSensor { get => Get<int>(this); set => Set(this, value); }
            public int CSValueMikro { get => Get<int>(this); set => Set(this, value); }
            public int CSDurationMikro { get => Get<int>(this); set => Set(this, value); }
        }

        // ---------------------------------------------------------------- DaCsProfile

        public class DaCsProfileDataTable : TypedTableBase<DaCsProfileRow>
        {
            public DaCsProfileDataTable()
            {
                TableName = "DaCsProfile";
                // Four columns: ProfileNr and three strings.
                AddColumns(this, ("ProfileNr", typeof(int)), ("SetText", typeof(string)), ("Para1", typeof(string)),
                    ("Para2", typeof(string)));
            }

            /// <summary>
            /// Only Count is declared, with no typed indexer, so rows are reached through Rows with
            /// a cast to DaCsProfileRow.
            /// </summary>
            public int Count => Rows.Count;
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaCsProfileRow(builder);
            protected override Type GetRowType() => typeof(DaCsProfileRow);
        }

        /// <summary>
        /// Typed view of one DaCsProfile row; only ProfileNr throws when missing.
        /// </summary>
        public class DaCsProfileRow : DataRow
        {
            internal DaCsProfileRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ProfileNr { get => Get<int>(this); set => Set(this, value); }
            public string SetText { get => Get<string>(this); set => Set(this, value); }
            public string Para1 { get => Get<string>(this); set => Set(this, value); }
            public string Para2 { get => Get<string>(this); set => Set(this, value); }
        }

        // ---------------------------------------------------------------- DaCsLog

        public class DaCsLogDataTable : TypedTableBase<DaCsLogRow>
        {
            public DaCsLogDataTable()
            {
                TableName = "DaCsLog";
                // Ten columns; CSDetails is the only string.
                AddColumns(this, ("OrderID", typeof(int)), ("LogNr", typeof(int)), ("CSDate", typeof(DateTime)),
                    ("CSClass", typeof(int)), ("CSClassMikro", typeof(int)), ("CSClassSensor", typeof(int)),
                    ("CSValue", typeof(int)), ("CSValueQV", typeof(int)), ("CSDuration", typeof(int)),
                    ("CSDetails", typeof(string)));
            }

            /// <summary>
            /// Declares neither Count nor an indexer. Rows are written through NewDaCsLogRow and
            /// AddDaCsLogRow, which take the row from this table's own NewRow.
            /// </summary>
            public DaCsLogRow NewDaCsLogRow() => (DaCsLogRow)NewRow();
            public void AddDaCsLogRow(DaCsLogRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaCsLogRow(builder);
            protected override Type GetRowType() => typeof(DaCsLogRow);
        }

        /// <summary>
        /// Typed view of one DaCsLog row.
        /// </summary>
        public class DaCsLogRow : DataRow
        {
            internal DaCsLogRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Every property except CSDetails throws StrongTypingException when its column is
            /// DBNull.
            /// </summary>
            public int OrderID { get => Get<int>(this); set => Set(this, value); }
            public int LogNr { get => Get<int>(this); set => Set(this, value); }
            public DateTime CSDate { get => Get<DateTime>(this); set => Set(this, value); }
            public int CSClass { get => Get<int>(this); set => Set(this, value); }
            public int CSClassMikro { get => Get<int>(this); set => Set(this, value); }
            public int CSClassSensor { get => Get<int>(this); set => Set(this, value); }
            public int CSValue { get => Get<int>(this); set => Set(this, value); }
            public int CSValueQV { get => Get<int>(this); set => Set(this, value); }
            public int CSDuration { get => Get<int>(this); set => Set(this, value); }
            public string CSDetails { get => Get<string>(this); set => Set(this, value); }
        }

        // ---------------------------------------------------------------- DaError

        public class DaErrorDataTable : TypedTableBase<DaErrorRow>
        {
            public DaErrorDataTable()
            {
                TableName = "DaError";
                // Seven columns, with ErrorLevel stored as a byte.
                AddColumns(this, ("OrderID", typeof(int)), ("ErrorNr", typeof(int)), ("ErrorDate", typeof(DateTime)),
                    ("ErrorLevel", typeof(byte)), ("ErrorCode", typeof(int)), ("ErrorText", typeof(string)),
                    ("ErrorDetail", typeof(string)));
            }

            /// <summary>
            /// Like DaCsLog, this table is only written through NewDaErrorRow and AddDaErrorRow,
            /// with no Count or indexer.
            /// </summary>
            public DaErrorRow NewDaErrorRow() => (DaErrorRow)NewRow();
            public void AddDaErrorRow(DaErrorRow row) => Rows.Add(row);
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DaErrorRow(builder);
            protected override Type GetRowType() => typeof(DaErrorRow);
        }

        /// <summary>
        /// Typed view of one DaError row.
        /// </summary>
        public class DaErrorRow : DataRow
        {
            internal DaErrorRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int OrderID { get => Get<int>(this); set => Set(this, value); }
            public int ErrorNr { get => Get<int>(this); set => Set(this, value); }
            public DateTime ErrorDate { get => Get<DateTime>(this); set => Set(this, value); }
            /// <summary>
            /// ErrorLevel unboxes only from byte, the column's type.
            /// </summary>
            public byte ErrorLevel { get => Get<byte>(this); set => Set(this, value); }
            public int ErrorCode { get => Get<int>(this); set => Set(this, value); }
            /// <summary>
            /// ErrorText and ErrorDetail read null when missing; the other properties throw.
            /// </summary>
            public string ErrorText { get => Get<string>(this); set => Set(this, value); }
            public string ErrorDetail { get => Get<string>(this); set => Set(this, value); }
        }
    }
}
