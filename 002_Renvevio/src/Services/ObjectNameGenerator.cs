/*
 * Builds database object names from fixed format strings. Sheet-type and id pairs are looked up in
 * lazily built static dictionaries and then formatted, while defined columns map straight to fixed
 * names that take no id. The generic entry points dispatch on an entity's runtime type, and sheet
 * entities are routed through the type/id lookup. All dictionaries and the temp-table counter are
 * static, so every instance shares them, and an unknown key throws instead of producing a fallback
 * name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Services {
	public class ObjectNameGenerator : IObjectNameGenerator {
		private const string STableFormat = "UDT_S_{0}";
		private const string MTableFormat = "UDT_M_{0}";
		private const string CTableFormat = "UDT_C_{0}";
		private const string LTableFormat = "UDT_L_{0}";
		/// <summary>
		/// VTableFormat and LvViewFormat share the UDV_ prefix but differ by L_, so a DataView
		/// sheet with id 5 gives "UDV_5" and a link-server view with id 5 gives "UDV_L_5".
		/// </summary>
		private const string VTableFormat = "UDV_{0}";
		private const string LvViewFormat = "UDV_L_{0}";
		/// <summary>
		/// ATableFormat serves both the DataTable sheet type and ApiCallEntity, so a DataTable
		/// sheet and an ApiCallEntity with the same id get the same table name.
		/// </summary>
		private const string ATableFormat = "UDT_W_{0}";

		private const string SColumnFormat = "UDF_S_{0}";
		private const string MColumnFormat = "UDF_M_{0}";
		private const string CColumnFormat = "UDF_C_{0}";
		private const string VColumnFormat = "UDF_V_{0}";
		private const string AColumnFormat = "UDF_W_{0}";

		/// <summary>
		/// Range formats carry no UDT/UDF prefix: Detail with id 42 gives "_MT42" as its table
		/// range and "_MF42" as its column range.
		/// </summary>
		private const string MTableRangeFormat = "_MT{0}";
		private const string CTableRangeFormat = "_CT{0}";
		private const string SColumnRangeFormat = "_SF{0}";
		private const string MColumnRangeFormat = "_MF{0}";
		private const string CColumnRangeFormat = "_CF{0}";

		/// <summary>
		/// These backing fields are static and filled by LazyInitializer; under a race the factory
		/// may run more than once, but only one dictionary is stored and all callers get it.
		/// </summary>
		private static IReadOnlyDictionary<int, string> _tableNames;
		private static IReadOnlyDictionary<int, string> _columnNames;
		private static IReadOnlyDictionary<int, string> _nativeNames;
		private static IReadOnlyDictionary<int, string> _normalNames;
		private static IReadOnlyDictionary<int, string> _tableRanges;
		private static IReadOnlyDictionary<int, string> _columnRanges;

		private static ISet<string> _schedulerNames;

		public ObjectNameGenerator() { }

		private ISet<string> SchedulerNames =>
			LazyInitializer.EnsureInitialized(ref _schedulerNames,
				() => new HashSet<string>(StringComparer.OrdinalIgnoreCase));

		public IReadOnlyDictionary<int, string> TableNameTemplates => LazyInitializer.EnsureInitialized(ref _tableNames,
			() => new Dictionary<int, string> {
				[(int)DataSheetType.Master] = STableFormat,
					[(int)DataSheetType.Detail] = MTableFormat,
					[(int)DataSheetType.Cross] = CTableFormat,
					[(int)DataSheetType.DataView] = VTableFormat,
					[(int)DataSheetType.DataTable] = ATableFormat
			});

		public IReadOnlyDictionary<int, string> ColumnNameTemplates =>
		LazyInitializer.EnsureInitialized(ref _columnNames,
			() => new Dictionary<int, string> {
				[(int)DataSheetType.Master] = SColumnFormat,
					[(int)DataSheetType.Detail] = MColumnFormat,
					[(int)DataSheetType.Cross] = CColumnFormat,
					[(int)DataSheetType.DataView] = VColumnFormat,
					[(int)DataSheetType.DataTable] = AColumnFormat
			});

		/// <summary>
		/// Only Detail and Cross sheets have table ranges; any other type throws in Generate.
		/// </summary>
		public IReadOnlyDictionary<int, string> TableRangeTemplates =>
		LazyInitializer.EnsureInitialized(ref _tableRanges,
			() => new Dictionary<int, string> {
				[(int)DataSheetType.Detail] = MTableRangeFormat,
					[(int)DataSheetType.Cross] = CTableRangeFormat
			});

		/// <summary>
		/// Master has a column range but no table range, and DataView and DataTable have neither,
		/// so asking for those ranges throws KeyNotFoundException in Generate.
		/// </summary>
		public IReadOnlyDictionary<int, string> ColumnRangeTemplates =>
		LazyInitializer.EnsureInitialized(ref _columnRanges,
			() => new Dictionary<int, string> {
				[(int)DataSheetType.Master] = SColumnRangeFormat,
					[(int)DataSheetType.Detail] = MColumnRangeFormat,
					[(int)DataSheetType.Cross] = CColumnRangeFormat
			});

		/// <summary>
		/// Keys are DefinedColumn values; this map and NormalNames cover the same fourteen columns,
		/// giving each an @-prefixed name here and an uppercase ASCII name there.
		/// </summary>
		public IReadOnlyDictionary<int, string> NativeNames => LazyInitializer.EnsureInitialized(ref _nativeNames,
			() => new Dictionary<int, string> {
				[(int)DefinedColumn.Id] = "@RID",
					[(int)DefinedColumn.Index] = "@index",
					[(int)DefinedColumn.RIndex] = "@row",
					[(int)DefinedColumn.CIndex] = "@column",
					[(int)DefinedColumn.FillUid] = "@填报人ID",
					[(int)DefinedColumn.FillOid] = "@填报人部门ID",
					[(int)DefinedColumn.FiilDate] = "@填报日期",
					[(int)DefinedColumn.ModUid] = "@最后修改人ID",
					[(int)DefinedColumn.ModDate] = "@最后修改时间",
					[(int)DefinedColumn.Workflow] = "@流程标识",
					[(int)DefinedColumn.Lock] = "@锁定标识",
					[(int)DefinedColumn.State] = "@表单状态",
					[(int)DefinedColumn.Tag] = "@错误标识",
					[(int)DefinedColumn.StringTag] = "@流程描述"
			});

		public IReadOnlyDictionary<int, string> NormalNames =>
		LazyInitializer.EnsureInitialized(ref _normalNames,
			() => new Dictionary<int, string> {
				[(int)DefinedColumn.Id] = "RID",
					[(int)DefinedColumn.Index] = "OBYID",
					[(int)DefinedColumn.RIndex] = "RINDEX",
					[(int)DefinedColumn.CIndex] = "CINDEX",
					[(int)DefinedColumn.FillUid] = "FILLUSERID",
					[(int)DefinedColumn.FillOid] = "FILLORGID",
					[(int)DefinedColumn.FiilDate] = "FILLDATE",
					[(int)DefinedColumn.ModUid] = "LASTMODUSER",
					[(int)DefinedColumn.ModDate] = "LASTMODDATE",
					[(int)DefinedColumn.Workflow] = "ISINWF",
					[(int)DefinedColumn.Lock] = "LOCKSTATE",
					[(int)DefinedColumn.State] = "REPORTSTATUS",
					[(int)DefinedColumn.Tag] = "TAG",
					[(int)DefinedColumn.StringTag] = "WORKFLOWSTATUS"
			});

		public string GenerateNormalizedTableName<T>(T value) where T : class {
			string tableName;
			// Cases test the runtime type in order; a null value matches no case, reaches default,
			// and value.GetType() there throws NullReferenceException.
			switch (value) {
				case DataSheetEntity entity:
					// Sheet entities go through TableNameTemplates by their Type, so a Cross sheet
					// with id 3 becomes "UDT_C_3"; the other two cases format their id directly.
					tableName = GenerateNormalizedTableName(entity.Type, entity.Id);
					break;
				case LinkServerObjectRegistration entity:
					tableName = string.Format(LTableFormat, entity.Id);
					break;
				case ApiCallEntity entity:
					tableName = string.Format(ATableFormat, entity.Id);
					break;
				default:
					throw new Exception($"unsupported case of type {value.GetType().Name}");
			}
			return tableName;
		}

		/// <summary>
		/// Only LinkServerObjectRegistration has a view name; any other type throws as in the
		/// table-name variant.
		/// </summary>
		public string GenerateNormalizedViewName<T>(T value) where T : class {
			string viewName;
			switch (value) {
				case LinkServerObjectRegistration entity:
					viewName = string.Format(LvViewFormat, entity.Id);
					break;
				default:
					throw new Exception($"unsupported case of type {value.GetType().Name}");
			}
			return viewName;
		}

		public string GenerateNormalizedTableName(int type, int id) => Generate(TableNameTemplates, type, id);

		public string GenerateNormalizedColumnName(int type, int id) => Generate(ColumnNameTemplates, type, id);

		public string GenerateNormalizedTableRange(int type, int id) => Generate(TableRangeTemplates, type, id);

		public string GenerateNormalizedColumnRange(int type, int id) => Generate(ColumnRangeTemplates, type, id);

		/// <summary>
		/// These return the mapped name as it is, with no id formatting; a DefinedColumn missing
		/// from the map throws KeyNotFoundException.
		/// </summary>
		public string GenerateNativedName(DefinedColumn column) => Generate(NativeNames, (int)column);

		public string GenerateNormalizedColumnName(DefinedColumn column) => Generate(NormalNames, (int)column);

		public string GenerateSchedulerName(string providedName) {
			var schedulerName = providedName;
			// The loop ends only when the name is non-blank and not in SchedulerNames, which
			// compares case-insensitively; a blank or taken name is replaced by an uppercase GUID
			// string, and that string is checked again.
			while (string.IsNullOrWhiteSpace(schedulerName) || SchedulerNames.Contains(schedulerName)) {
				schedulerName = Guid.NewGuid().ToString().ToUpper();
			}
			return schedulerName;
		}

		/// <summary>
		/// Looks up the format for the sheet type and fills in the id, e.g. Detail with id 42 gives
		/// "UDT_M_42", and as a column "UDF_M_42".
		/// </summary>
		private string Generate(IReadOnlyDictionary<int, string> mapping, int type, int id) {
			if (!mapping.TryGetValue(type, out var template)) {
				// The message names DataSheetType even though the mapping keys here are plain
				// ints.
				throw new KeyNotFoundException($"unexpected value {type} of Type {typeof(DataSheetType)}");
			}
			return string.Format(template, id);
		}

		private string Generate(IReadOnlyDictionary<int, string> mapping, int id) {
			if (!mapping.TryGetValue(id, out var template)) {
				// The template itself is the result; no string.Format is applied.
				throw new KeyNotFoundException($"key {id} not found in {mapping.GetType().Name}");
			}
			return template;
		}

		/// <summary>
		/// The counter is seeded from the current UTC tick count and shared by all instances.
		/// Interlocked.Increment gives each call a distinct, rising value even across threads, so a
		/// counter at 1000 yields "UDT_1001" next.
		/// </summary>
		private static long _counter = DateTime.UtcNow.Ticks;
		public string GenerateTempTableName() => $"UDT_{Interlocked.Increment(ref _counter)}";
		public string GeneratePrimaryKeyName(string table) => $"PK_{table}";
		/// <summary>
		/// Takes numeric table and column ids rather than a table name, so (3, 5) gives "AK_3_5".
		/// </summary>
		public string GenerateAlterKeyName(int table, int column) => $"AK_{table}_{column}";
		/// <summary>
		/// Appends a fixed suffix to the given table name, so "UDT_M_42" gives "IX_UDT_M_42_RID".
		/// </summary>
		public string GenerateRidIndexName(string table) => $"IX_{table}_RID";
		public string GenerateOidIndexName(string table) => $"IX_{table}_OID";
	}
}
