// Stand-in of the host server's queries: objects and sheets computed from the store when they are read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tdms
{
  public enum TDMSQueryConditionType
  {
    tdmQueryConditionObjectDef, tdmQueryConditionAttribute,
    tdmQueryConditionDescription, tdmQueryConditionStatusName
  }

  public class TDMSQuery
  {
    private const string PropertyCondition = "tdmQueryCondition";
    private readonly Func<TDMSQuery, IEnumerable<object>> source;
    private readonly (string Name, Func<object, object> Cell)[] columns;
    private readonly List<(TDMSQueryConditionType Type, object Value, string Attribute)> conditions = new List<(TDMSQueryConditionType, object, string)>();
    internal readonly Dictionary<string, object> Parameters = new Dictionary<string, object>();

    private TDMSQuery(Func<TDMSQuery, IEnumerable<object>> source, (string, Func<object, object>)[] columns)
    {
      this.source = source;
      this.columns = columns;
    }

    // A query over records of type T, with a sheet column for each (name, cell) pair
    internal static TDMSQuery Of<T>(Func<TDMSQuery, IEnumerable<T>> source, params (string Name, Func<T, object> Cell)[] columns) =>
      new TDMSQuery(q => source(q).Cast<object>(), columns.Select(c => (c.Name, (Func<object, object>)(r => c.Cell((T)r)))).ToArray());

    public bool IsSysAdminPermissions { get; init; }
    public TDMSQuery InternalObject => this;

    public void SetParameter(string name, object value) => Parameters[name] = value;

    public void AddCondition(TDMSQueryConditionType type, object value, string attrSysName) => conditions.Add((type, value, attrSysName));

    private IEnumerable<object> Records => source(this).Where(r => conditions.All(c => Matches((TDMSObject)r, c)));

    public TDMSObjects Objects => new TDMSObjects(Records.OfType<TDMSObject>().ToList());

    public TDMSSheet Sheet => new TDMSSheet(columns.Select(c => c.Name).ToArray(), Records.Select(r => columns.Select(c => c.Cell(r)).ToArray()).ToList());

    private static bool Matches(TDMSObject o, (TDMSQueryConditionType Type, object Value, string Attribute) condition)
    {
      string actual = condition.Type switch
      {
        TDMSQueryConditionType.tdmQueryConditionObjectDef => o.ObjectDefName,
        TDMSQueryConditionType.tdmQueryConditionAttribute => o.Attributes[condition.Attribute]?.Text,
        _ => typeof(TDMSObject).GetProperty(condition.Type.ToString().Substring(PropertyCondition.Length)).GetValue(o).ToString()
      };
      return actual != null && Like(actual, condition.Value?.ToString() ?? "");
    }

    // Equal, '*' standing for any run of characters
    internal static bool Like(string text, string pattern) =>
      Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.Singleline);
  }

  public class TDMSSheet
  {
    private readonly string[] names;
    private readonly List<object[]> rows;

    internal TDMSSheet(string[] names, List<object[]> rows)
    {
      this.names = names;
      this.rows = rows;
    }

    public int RowsCount => rows.Count;
    public int ColumnsCount => names.Length;
    public string GetColumnName(int column) => names[column];
    public object GetCellValue(int row, int column) => rows[row][column];
  }
}
