// Stand-in for CloudCTI's Datasource2 host library, which is not to be had: only the members that the text file datasource uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudCTI.Datasource2
{
  public enum TDatasourceLogLevelEnum
  {
    Error,
    Normal,
    Verbose
  }

  public enum TDatasourceFieldTypeEnum
  {
    Value,
    PhoneNumber
  }

  public class TDatasourceField
  {
    public string Identifier { get; set; }
    public string FieldLabel { get; set; }
    public TDatasourceFieldTypeEnum FieldType { get; set; }
  }

  public abstract class TDatasourceBase
  {
    public event Action<TDatasourceLogLevelEnum, string> LogEvent;
    public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();
    public bool Failed { get; protected set; }

    public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
    {
      InitializeDatasource(aJsonDatasourceSettings, aFullImport);
      CreateDatasourceFields();
    }

    public List<string[]> GetRecords(int aRequestSize)
    {
      var records = new List<string[]>();
      int index = GetStartIndex();
      int? total = GetTotal();
      while (AddDatasourceRows(ref index, aRequestSize, total, records))
      {
      }
      return records;
    }

    protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);
    protected abstract void CreateDatasourceFields();
    protected abstract int GetStartIndex();
    protected abstract int? GetTotal();

    protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
    {
      Failed = false;
      Fields.Clear();
    }

    protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
    {
      LogEvent?.Invoke(aLevel, aMessage);
    }

    protected void AddDatasourceField(TDatasourceField aField)
    {
      Fields.Add(aField);
    }

    protected bool IsPhoneNumber(string aValue)
    {
      var digits = (aValue.StartsWith("+") ? aValue.Substring(1) : aValue).Where(c => " -./()".IndexOf(c) < 0).ToArray();
      return digits.Length >= 6 && digits.Length <= 15 && digits.All(c => c >= '0' && c <= '9');
    }
  }
}
