/*
 * Reads a delimited text file as a paged datasource on top of TDatasourceBase.
 * InitializeDatasource must run first: it parses the JSON settings, then detects encoding, bracket
 * pair, field delimiter and header line, storing each in mSettings, which the other methods read.
 * CreateDatasourceFields then builds one field per column of the first line, and AddDatasourceRows
 * pages through the file by line index. Each line is split by GetDelimitedDataFromLine. The file
 * is read again through File.ReadLines by each detection and paging call instead of being cached.
 */
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RUCS2017DatasourceTextFile
{

  /// <summary>
  /// Each underlying value is the delimiter character itself, so casting a member to char gives the
  /// separator. Enum.GetValues returns the members sorted by value, so DetectCommonFieldDelimiter
  /// tests Tab, then Comma, then Semicolon.
  /// </summary>
  public enum TTextFileDatasourceCommonFieldDelimiterEnum
  {
    Comma = ',',
    Semicolon = ';',
    Tab = '\t'
  }

  public class TDatasourceTextFile : TDatasourceBase
  {
    /// <summary>
    /// Parsed in InitializeDatasource and completed there by detection; every file read and split
    /// below depends on FileName, Encoding, Delimiter and BracketPair.
    /// </summary>
    private TTextFileDatasourceSettings mSettings;

    /// <summary>
    /// Skips aIndex raw lines, parses up to aRequestSize more, and advances aIndex by the number
    /// read, so repeated calls walk through the file. False means end of file or, when Failed is
    /// set, an error. Rows are split with BracketPair directly, so HeadersBracketPairDisabled
    /// affects only GetLineColumns callers.
    /// </summary>
    protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
    {
      try
      {
        var lines = File.ReadLines(mSettings.FileName, mSettings.Encoding).Skip(aIndex).Take(aRequestSize).ToList();
        if (lines.Count() > 0)
        {
          foreach (var l in lines)
          {
            aList.Add(GetDelimitedDataFromLine(l, mSettings.BracketPair));
          }
          aIndex += lines.Count();
          return true;
        }
        else
        {
          return false;
        }
      }
      catch
      {
        Failed = true;
        return false;
      }
    }

    /// <summary>
    /// Determine if a column contains phonenumbers
    /// </summary>
    /// <param name="aColumn">Column to check</param>
    /// <param name="aCheckLinesCount">Max numbers of lines to check</param>
    protected bool ColumnContainsPhoneNumbers(int aColumn, int aCheckLinesCount)
    {
      try
      {
        FireLogEvent(TDatasourceLogLevelEnum.Verbose, string.Format("Determine if column {0} contains phonenumbers in {1} records.", aColumn, aCheckLinesCount));
        // Take runs before the empty-line filter, so fewer than aCheckLinesCount lines may remain.
        // The query is lazy, so Count, First and the final count each read the file again.
        var lines = File.ReadLines(mSettings.FileName, mSettings.Encoding).Take(aCheckLinesCount).Where(l => !string.IsNullOrEmpty(l));
        int totalLines = lines.Count();
        int startLine = 0;
        // A header label decides outright. The id, code and date words are tested before the phone
        // words, so a label such as "phone id" gives false.
        if (mSettings.FirstLineContainsHeaders)
        {
          startLine++;

          // If every sampled line is empty, First throws, and the catch turns that into false.
          string fieldLine = lines.First();
          var columns = GetLineColumns(fieldLine);
          if (columns != null)
          {
            if (columns.Length > aColumn)
            {
              FireLogEvent(TDatasourceLogLevelEnum.Verbose, string.Format("Column {0} {1}", aColumn, columns[aColumn]));
              string label = columns[aColumn].ToLower();
              if (label.Contains("id") || label.Contains("code") || label.Contains("date") || label.Contains("datum"))
              {
                FireLogEvent(TDatasourceLogLevelEnum.Verbose, "Column probably contains an id or code.");
                return false;
              }
              if (label.Contains("phone") || label.Contains("fax") || label.Contains("mobile") || label.Contains(" number") || label.Contains("telefoon")  || label.Contains(" nummer"))
              {
                FireLogEvent(TDatasourceLogLevelEnum.Verbose, "Column most likely contains phonenumbers.");
                return true;
              }
            }
          }
        }
        int phoneCount = lines.Skip(startLine)
          .Select(l => GetDelimitedDataFromLine(l, mSettings.BracketPair)) // Decompose
          .Where(d => d != null) // Only valid
          .Where(e => e.Length > aColumn) // Count lines that have the columns
          .Select(e => IsPhoneNumber(e[aColumn]))
          .Count(b => b);
        // totalLines still counts the header line. With 100 lines, one header and 10 phone values
        // the ratio is 10% and the column qualifies; 9 phone values give 9% and it does not.
        var ratio = (int)Math.Round(100.0 * phoneCount / totalLines);

        FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("Column {0}: phonenumbers={1}, lines={2} is {3}%, minimum {4}% .", aColumn, phoneCount, totalLines, ratio, 10));

        return ratio >= 10;
      }
      catch (Exception e )
      {
        FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Exception in ColumnContainsPhoneNumbers() Column=\"{0}\", CheckLines={1}, message=\"{2}\"", aColumn, aCheckLinesCount, e.Message));
        return false;
      }
    }

    /// <summary>
    /// Each field's identifier is its zero-based column index. Nothing is added when the first line
    /// is empty. Delimiter and the header flag must already be set by InitializeDatasource.
    /// </summary>
    protected override void CreateDatasourceFields()
    {
      // build fields
      int index = 0;
      var line = File.ReadLines(mSettings.FileName, mSettings.Encoding).First();
      if (!string.IsNullOrEmpty(line))
      {
        var columns = GetLineColumns(line);
        if (columns == null)
        {
          throw new ArgumentException(string.Format("Unable to detect datasource fields using delimiter: {0} and bracketPair {1}", JsonConvert.SerializeObject(mSettings.Delimiter), JsonConvert.SerializeObject(mSettings.BracketPair)));
        }
        else
        {
          foreach (var l in columns)
          {
            var field = new TDatasourceField();
            field.Identifier = index.ToString();
            if (mSettings.FirstLineContainsHeaders && !string.IsNullOrEmpty(l))
            {
              field.FieldLabel = l;
            }
            else
            {
              // A column without a label gets a zero-padded name, so index 7 becomes Column007.
              field.FieldLabel = "Column" + index.ToString("D3");
            }
            // Samples up to 100 lines of the file for each column to choose the field type.
            if (ColumnContainsPhoneNumbers(index, 100))
            {
              field.FieldType = TDatasourceFieldTypeEnum.PhoneNumber;

            }
            else // just a value
            {
              field.FieldType = TDatasourceFieldTypeEnum.Value;
            }
            AddDatasourceField(field);
            index++;
          }
        }
      }
    }

    /// <summary>
    /// Returns the record count without the header line; GetTotal returns the raw line count
    /// instead.
    /// </summary>
    protected int DatasourceGetTotalRecords()
    {
      int count = File.ReadLines(mSettings.FileName, mSettings.Encoding).Count();
      if (mSettings.FirstLineContainsHeaders)
      {
        count--;
      }
      return count;
    }

    /// <summary>
    /// Returns the first pair in checkPairs that wraps whole lines in at least 20% of the file, so
    /// parentheses win over quotes when both qualify. When there is more than one line, the first
    /// line is skipped but still counts in totalLines: 10 lines with 2 quoted data lines give 20%
    /// and select the quote pair.
    /// </summary>
    protected TBracketPair DetectCommonBracketDelimiter()
    {
      int totalLines = File.ReadLines(mSettings.FileName, mSettings.Encoding).Count();
      int startLine;
      if (totalLines == 0)
      {
        return null;
      }
      else if (totalLines == 1)
      {
        startLine = 0;
      }
      else
      {
        startLine = 1;
      }

      TBracketPair[] checkPairs = new TBracketPair[]
      {
        new TBracketPair { StartDelimiter = '(', EndDelimiter = ')' },
        new TBracketPair { StartDelimiter = '{', EndDelimiter = '}' },
        new TBracketPair { StartDelimiter = '[', EndDelimiter = ']' },
        new TBracketPair { StartDelimiter = '<', EndDelimiter = '>' },
        new TBracketPair { StartDelimiter = '"', EndDelimiter = '"' },
        new TBracketPair { StartDelimiter = '\'', EndDelimiter = '\'' }
      };
      foreach (var bracketPair in checkPairs)
      {
        int linesContainBracketPairs = File.ReadLines(mSettings.FileName, mSettings.Encoding)
          .Skip(startLine)
          .Count(l => l.StartsWith(bracketPair.StartDelimiter.ToString()) && l.EndsWith(bracketPair.EndDelimiter.ToString()));

        var ratio = (int)Math.Round(100.0 * linesContainBracketPairs / totalLines);
        FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("Test Bracket delimiter={0}, linesContainBracketPairs={1}, lines={2} is {3}%, minimum {4}% .",
          JsonConvert.SerializeObject(bracketPair), linesContainBracketPairs, totalLines, ratio, 20));
        if (ratio >= 20)
        {
          FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("Bracket delimiter set: {0}", JsonConvert.SerializeObject(bracketPair)));
          return bracketPair;
        }
      }
      FireLogEvent(TDatasourceLogLevelEnum.Normal, "No bracket delimiter detected.");
      return null;
    }

    /// <summary>
    /// Returns the first delimiter, in enum order, that occurs at least once on at least half the
    /// lines. For example, 5 of 10 lines containing a tab give 50% and select tab even if every
    /// line also has commas. Comma is the fallback.
    /// </summary>
    protected char DetectCommonFieldDelimiter()
    {

      // Decide which fielddelimiter to use
      int totalLines = File.ReadLines(mSettings.FileName, mSettings.Encoding).Count();

      foreach (TTextFileDatasourceCommonFieldDelimiterEnum delimiter in Enum.GetValues(typeof(TTextFileDatasourceCommonFieldDelimiterEnum)))
      {
        // Check file for this fieldDelimiter
        int linesContainedDelimiter = File.ReadLines(mSettings.FileName, mSettings.Encoding).Count(l => l.Count(s => s == (char)delimiter) > 0);
        var ratio = (int)Math.Round(100.0 * linesContainedDelimiter / totalLines);
        FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("Common delimiter={0}, occurs={1}, count={2} is {3}%, minimum {4}% .",
          delimiter.ToString(), linesContainedDelimiter, totalLines, ratio, 50));
        if (ratio >= 50)
        {
          FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("Common delimiter set: {0}", delimiter.ToString()));
          return (char)delimiter;
        }
      }
      FireLogEvent(TDatasourceLogLevelEnum.Normal, string.Format("No field delimiter detected. Use default: {0}", TTextFileDatasourceCommonFieldDelimiterEnum.Comma.ToString()));
      return (char)TTextFileDatasourceCommonFieldDelimiterEnum.Comma;
    }

    /// <summary>
    /// Looks for a byte order mark in the first four bytes, checked in the order below. A file
    /// shorter than four bytes leaves the rest of the buffer zero.
    /// </summary>
    protected Encoding DetectFileEncoding(string aFileName)
    {
      byte[] bom = new byte[4];
      using (var file = new FileStream(aFileName, FileMode.Open, FileAccess.Read))
      {
        file.Read(bom, 0, 4);
      }

      // Analyze the BOM
      if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
      if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
      if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
      if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
      if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return Encoding.UTF32;
      //Default to UTF-8 when the whole file decodes as such, else to ANSI (Windows-1252)
      try
      {
        // The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes, so counting
        // all lines checks the whole file.
        File.ReadLines(aFileName, new UTF8Encoding(false, true)).Count();
        return Encoding.UTF8;
      }
      catch (DecoderFallbackException)
      {
        return CodePagesEncodingProvider.Instance.GetEncoding(1252);
      }
    }

    /// <summary>
    /// Treats the first line as headers when it splits into at least one column and none of the
    /// columns is a phone number.
    /// </summary>
    protected bool DetectIfFirstLineContainsHeader()
    {
      var line = File.ReadLines(mSettings.FileName, mSettings.Encoding).First();
      if (!string.IsNullOrEmpty(line))
      {
        // Header parsing keeps the bracket pair only when the first line itself is wrapped in it;
        // otherwise GetLineColumns splits the headers on the delimiter alone.
        if(!mSettings.HeadersBracketPairDisabled && mSettings.BracketPair!=null)
        {
          mSettings.HeadersBracketPairDisabled = (!line.StartsWith(mSettings.BracketPair.StartDelimiter.ToString()) || !line.EndsWith(mSettings.BracketPair.EndDelimiter.ToString()));
        }
        var columns = GetLineColumns(line);
        if (columns!=null && columns.Count() > 0 && columns.Count(c => IsPhoneNumber(c)) == 0)
        {
          FireLogEvent(TDatasourceLogLevelEnum.Normal, "First line contains no empty fields or phonenumbers, therefore presume it contains headers.");
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Splits on mSettings.Delimiter. A field that begins with the bracket start character runs to
    /// the next end character, so delimiters inside it are kept, and any text between that end
    /// character and the next delimiter is dropped. Values are trimmed: with quotes and a comma,
    /// "a,b",c gives a,b and c. A null result marks a line that could not be parsed, and callers
    /// check or filter for it.
    /// </summary>
    protected string[] GetDelimitedDataFromLine(string aLine, TBracketPair aBracketPair = null )
    {
      try
      {
        var line = aLine.Replace("\r","").Replace("\n", "");
        var columns = new List<string>();
        int start;
        int end;
        int pos = 0;
        bool eof = false;
        while (!eof)
        {
          if (aBracketPair != null && pos < line.Length && line[pos] == aBracketPair.StartDelimiter)
          {
              end = line.IndexOf(aBracketPair.EndDelimiter, pos + 1);
              // An unclosed bracket ends parsing and drops that field and the rest of the line.
              if (end > pos) // Valid Text Field 
              {
                columns.Add(line.Substring(pos + 1, (end - pos) - 1)); 
                start = line.IndexOf(mSettings.Delimiter.ToString(),end);
                if (start > end)
                {
                  pos = start + 1;
                }
                else
                {
                  eof = true;
                }
              }
              else // No valid Text Field 
              {
                eof = true;
              }
          }
          else
          {
            end = line.IndexOf(mSettings.Delimiter.ToString(), pos);
            if (end >= pos)
            {
              columns.Add(line.Substring(pos, end - pos));
              pos = end + 1;
            }
            else
            {
              string lastColumn = line.Substring(pos);
              // An empty remainder is not a field, so a,b, yields two columns, while a,,b yields
              // three with an empty middle one.
              if(lastColumn!="")
              { 
                columns.Add(lastColumn);
              }
              eof = true;
            }
          }
        }
        return columns.Select(d => d.Trim()).ToArray();
      }
      catch( Exception e)
      {
        FireLogEvent(TDatasourceLogLevelEnum.Verbose, string.Format("Exception in GetDelimitedDataFromLine() Line=\"{0}\", FieldDelimiter='{1}', BracketDelimiter StartDelimiter='{2}', EndDelimiter='{3}', message={4}",
          aLine,mSettings.Delimiter,aBracketPair.StartDelimiter, aBracketPair.EndDelimiter, e.Message));
      }
      return null;
    }

    /// <summary>
    /// Used for the header line and for column detection; the bracket pair is skipped here once
    /// HeadersBracketPairDisabled is set.
    /// </summary>
    protected string[] GetLineColumns(string aLine)
    {
      if (mSettings.HeadersBracketPairDisabled)
      {
        return GetDelimitedDataFromLine(aLine, null);
      }
      else
      {
        return GetDelimitedDataFromLine(aLine, mSettings.BracketPair);
      }
    }

    /// <summary>
    /// Row paging starts after the header line when there is one.
    /// </summary>
    protected override int GetStartIndex()
    {
      if (mSettings.FirstLineContainsHeaders)
      {
        return 1;
      }
      else
      {
        return 0;
      }
    }

    protected override int? GetTotal()
    {
      return File.ReadLines(mSettings.FileName, mSettings.Encoding).Count();
    }

    /// <summary>
    /// The order matters. Encoding comes first because every later read uses it, and the delimiter
    /// and bracket pair must be set before header detection splits the first line. JSON can set
    /// BracketPairDetectionDisabled to keep a configured BracketPair; otherwise detection replaces
    /// it.
    /// </summary>
    protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport) 
    {
      base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

      // Parse json settings
      mSettings = JsonConvert.DeserializeObject<TTextFileDatasourceSettings>(aJsonDatasourceSettings);
      if (mSettings == null)
      {
        throw new ArgumentException("Invalid TextFile settings.");
      }

      if (mSettings.FileName==null)
      {
        throw new ArgumentNullException("FileName");
      }

      if (!File.Exists(mSettings.FileName))
      {
        throw new ArgumentException(string.Format("File \"{0}\" does not exist.", mSettings.FileName));
      }

      // Decide on encoding
      mSettings.Encoding = DetectFileEncoding(mSettings.FileName);

      // Decide which Bracketpair to use
      if (!mSettings.BracketPairDetectionDisabled)
      {
        mSettings.BracketPair = DetectCommonBracketDelimiter();
        mSettings.BracketPairDetectionDisabled = true;
      }
      // Decide which fielddelimiter to use
      mSettings.Delimiter = DetectCommonFieldDelimiter();

      // Does it contain Headers
      mSettings.FirstLineContainsHeaders = DetectIfFirstLineContainsHeader();

    }

  }
}
