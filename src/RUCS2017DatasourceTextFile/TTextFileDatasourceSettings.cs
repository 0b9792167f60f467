/*
 * Holds the settings parsed from the text-file datasource's JSON. Initialization overwrites
 * Encoding, Delimiter and FirstLineContainsHeaders, and also BracketPair unless its detection is
 * disabled.
 */
using System.Text;

namespace RUCS2017DatasourceTextFile
{
  public class TBracketPair
  {
    public char StartDelimiter { get; set; }
    public char EndDelimiter { get; set; }
  }

  public class TTextFileDatasourceSettings
  {
    public string FileName { get; set; }
    public char Delimiter { get; set; }
    public bool BracketPairDetectionDisabled { get; set; }
    public TBracketPair BracketPair { get; set;}
    public bool FirstLineContainsHeaders { get; set; }
    public bool HeadersBracketPairDisabled { get; set; }
    public Encoding Encoding { get; set; }
  }
}
