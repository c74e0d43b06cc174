// Stand-in for Lumina, the reader of the game's data sheets: no game files here, so each sheet is
// held in memory as rows of columns that the host fills; typed rows read their columns from them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Lumina.Excel
{
    public class RowParser(uint rowId, object[] columns)
    {
        public uint RowId { get; } = rowId;

        public T ReadColumn<T>(int column) => (T)Convert.ChangeType(columns[column], typeof(T));
    }

    public class RawExcelSheet : IEnumerable<RowParser>
    {
        private readonly SortedDictionary<uint, RowParser> rows = new();

        public void SetRow(uint rowId, params object[] columns) => rows[rowId] = new RowParser(rowId, columns);

        public RowParser? GetRow(uint rowId) => rows.GetValueOrDefault(rowId);

        public IEnumerator<RowParser> GetEnumerator() => rows.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ExcelRow
    {
        public uint RowId { get; private set; }

        public void PopulateData(RowParser parser)
        {
            RowId = parser.RowId;
            Read(parser);
        }

        protected abstract void Read(RowParser parser);
    }

    /// <summary>Typed view of the raw sheet of the same name.</summary>
    public class ExcelSheet<T>(RawExcelSheet raw) where T : ExcelRow, new()
    {
        public T? GetRow(uint rowId)
        {
            if (raw.GetRow(rowId) is not { } parser)
                return null;
            var row = new T();
            row.PopulateData(parser);
            return row;
        }
    }

    public class ExcelModule
    {
        private readonly Dictionary<string, RawExcelSheet> sheets = new();

        public RawExcelSheet GetSheetRaw(string name)
        {
            if (!sheets.TryGetValue(name, out var sheet))
                sheets[name] = sheet = new RawExcelSheet();
            return sheet;
        }

        public ExcelSheet<T> GetSheet<T>() where T : ExcelRow, new() => new(GetSheetRaw(typeof(T).Name));
    }

    /// <summary>A reference to a row of another sheet by its id.</summary>
    public readonly record struct RowRef<T>(uint RowId);
}

namespace Lumina.Excel.Sheets
{
    public class World
    {
    }
}

namespace Lumina.Excel.GeneratedSheets
{
    /// <summary>Columns: 0 name, 1 icon.</summary>
    public class Item : ExcelRow
    {
        public string Name { get; private set; } = string.Empty;

        public ushort Icon { get; private set; }

        protected override void Read(RowParser parser)
        {
            Name = parser.ReadColumn<string>(0);
            Icon = parser.ReadColumn<ushort>(1);
        }
    }
}
