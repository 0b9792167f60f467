/*
 * Console entry point that passes its first argument to the text file datasource as JSON settings
 * and echoes log events. It then prints the fields found and every record, asking for them in
 * batches of 100, and reports a failed read. Because aArgs[0] is read inside the try, a missing
 * argument also ends up returning 1.
 */
using RUCS2017DatasourceTextFile;
using System;

namespace TextFileImport
{
  public class TProgram
  {
    public static int Main(string[] aArgs)
    {
      var datasource = new TDatasourceTextFile();
      datasource.LogEvent += (aLevel, aMessage) => Console.WriteLine("{0}: {1}", aLevel, aMessage);
      try
      {
        datasource.Initialize(aArgs[0], true);
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        return 1;
      }
      foreach (var field in datasource.Fields)
      {
        Console.WriteLine("Field {0}: {1} ({2})", field.Identifier, field.FieldLabel, field.FieldType);
      }
      foreach (var record in datasource.GetRecords(100))
      {
        Console.WriteLine(string.Join(" | ", record));
      }
      if (datasource.Failed)
      {
        Console.WriteLine("Reading the records failed.");
      }
      return 0;
    }
  }
}
