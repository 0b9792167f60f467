/*
 * xUnit tests that write sample text to a temporary file and point TDatasourceTextFile at it
 * through JSON settings holding FileName. They then check the field labels and types it detects
 * and the records it returns. The cases cover bad settings, semicolon, tab and comma separators,
 * header detection, quoted values, batched reads and file encodings.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RUCS2017DatasourceTextFile.Tests
{
  public class TDatasourceTextFileTests
  {
    private static TDatasourceTextFile Initialize(string aText, Encoding aEncoding = null)
    {
      var fileName = Path.GetTempFileName();
      // UTF-8 without a byte order mark is the default, so only the encoding test exercises other
      // byte layouts.
      File.WriteAllText(fileName, aText, aEncoding ?? new UTF8Encoding(false));
      var datasource = new TDatasourceTextFile();
      // Serializing an anonymous object gives the settings JSON {"FileName": path}, which is the
      // only key these tests supply.
      datasource.Initialize(JsonConvert.SerializeObject(new { FileName = fileName }), true);
      return datasource;
    }

    [Fact]
    public void InitializeRejectsInvalidSettings()
    {
      var datasource = new TDatasourceTextFile();
      // JSON null, an object without FileName and a path under a fresh GUID that was never created
      // are each expected to throw, with the missing name giving ArgumentNullException.
      Assert.Throws<ArgumentException>(() => datasource.Initialize("null", true));
      Assert.Throws<ArgumentNullException>(() => datasource.Initialize("{}", true));
      Assert.Throws<ArgumentException>(() => datasource.Initialize(JsonConvert.SerializeObject(new { FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) }), true));
    }

    [Fact]
    public void SemicolonFileWithHeaderLine()
    {
      // The ten-digit ids in the first column are expected to stay Value while the third column
      // becomes PhoneNumber.
      var datasource = Initialize("Klant id;Naam;Telefoon\n1234567890;Jan;0612345678\n2234567890;Piet;0201234567\n");
      Assert.Equal(new[] { "Klant id", "Naam", "Telefoon" }, datasource.Fields.Select(f => f.FieldLabel));
      Assert.Equal(new[] { TDatasourceFieldTypeEnum.Value, TDatasourceFieldTypeEnum.Value, TDatasourceFieldTypeEnum.PhoneNumber }, datasource.Fields.Select(f => f.FieldType));
      Assert.Equal(new[] { "1234567890|Jan|0612345678", "2234567890|Piet|0201234567" }, datasource.GetRecords(100).Select(r => string.Join("|", r)));
    }

    [Fact]
    public void TabFileWithoutHeaderReadInBatches()
    {
      // Without a header the labels are Column000 upward, numbered from zero with three digits,
      // and 020-1234567 still counts as a phone number.
      var datasource = Initialize("Jan\t0612345678\tAmsterdam\nPiet\t020-1234567\tUtrecht\nKees\t0101234567\tRotterdam\n");
      Assert.Equal(new[] { "Column000", "Column001", "Column002" }, datasource.Fields.Select(f => f.FieldLabel));
      Assert.Equal(new[] { TDatasourceFieldTypeEnum.Value, TDatasourceFieldTypeEnum.PhoneNumber, TDatasourceFieldTypeEnum.Value }, datasource.Fields.Select(f => f.FieldType));
      // With a request size of 2 all three rows must still come back, so GetRecords has to keep
      // calling AddDatasourceRows past the first batch.
      Assert.Equal(new[] { "Jan|0612345678|Amsterdam", "Piet|020-1234567|Utrecht", "Kees|0101234567|Rotterdam" }, datasource.GetRecords(2).Select(r => string.Join("|", r)));
      Assert.False(datasource.Failed);
    }

    [Fact]
    public void QuotedRecordsUnderUnquotedHeaderLine()
    {
      // The last row ends in an empty quoted-free field, and its expected record "Piet|0101234567"
      // has only two values rather than a trailing empty one.
      var datasource = Initialize("Name,Phone,City\n\"Doe, John\",\"0612345678\",\"Amsterdam\"\n\"Jane\",\"020-1234567\",\"Utrecht\"\n\"Piet\",\"0101234567\",\n");
      Assert.Equal(new[] { "Name", "Phone", "City" }, datasource.Fields.Select(f => f.FieldLabel));
      Assert.Equal(TDatasourceFieldTypeEnum.PhoneNumber, datasource.Fields[1].FieldType);
      Assert.Equal(new[] { "Doe, John|0612345678|Amsterdam", "Jane|020-1234567|Utrecht", "Piet|0101234567" }, datasource.GetRecords(100).Select(r => string.Join("|", r)));
    }

    [Fact]
    public void EncodingWithOrWithoutByteOrderMark()
    {
      // UTF-8 with and without a byte order mark and Latin-1 must all read back José and Zürich
      // unchanged.
      foreach (var encoding in new[] { new UTF8Encoding(true), new UTF8Encoding(false), Encoding.Latin1 })
      {
        var datasource = Initialize("Naam;Plaats\nJosé;Zürich\n", encoding);
        Assert.Equal(new[] { "Naam", "Plaats" }, datasource.Fields.Select(f => f.FieldLabel));
        Assert.Equal(new[] { "José", "Zürich" }, datasource.GetRecords(100).Single());
      }
    }
  }
}
