/*
 * Lazily created singleton that walks a tab-separated product index file in the host's database
 * folder and returns one barcode per call. The reader stays open between calls, so each call
 * resumes where the last one stopped. At end of file the reader is closed and reopened from the
 * start, and _reopened counts these wraps within one GetNextBarcode call.
 */
using System;
using System.IO;

namespace Alnotor.Diagnostics
{
  public class ProductIndexData
  {
    private static ProductIndexData _instance;

    public static ProductIndexData Instance
    {
      get
      {
        if (_instance == null)
          _instance = new ProductIndexData();
        return _instance;
      }
    }

    
    private ProductIndexData()
    {
      
    }

    private StreamReader _sr = null;
    private int _reopened;
    /// <summary>
    /// Computed once; ExternalInterface.CoreUtils must be assigned before the first call.
    /// </summary>
    private static string _indexFileName;
    public static string GetIndexFileName()
    {
      if (_indexFileName == null)
      {
        _indexFileName = Path.Combine(ExternalInterface.CoreUtils.GetDataBaseFolder(), "productsIndex.txt");
      }

      return _indexFileName;
    }

    /// <summary>
    /// A line must have exactly two tab fields, and the first field must contain a '|'. Example:
    /// "12|4600001\tx" yields 4600001, the last '|' part, if it is all digits. Returns "" after two
    /// wraps without a match.
    /// </summary>
    public string GetNextBarcode()
    {
      _reopened = 0;
      while (_reopened < 2) // reopened twice: the whole file was read without a barcode
      {
        string line = GetNextNonEmptyLine();
        var splitted = line.Split('\t');
        if (splitted.Length != 2)
          continue;

        var splittedBarcodes = splitted[0].Split('|');
        if (splittedBarcodes.Length <= 1)
          continue;

        string barcode = splittedBarcodes[splittedBarcodes.Length - 1];

        if (! IsValidBarcode(barcode))
          continue;
     
        return barcode;
      }
      return "";
    }

    private bool IsValidBarcode(string barcode)
    {
      if (String.IsNullOrEmpty(barcode))
        return false;
      foreach(var ch in barcode)
      {
        if (!Char.IsDigit(ch))
          return false;
      }

      return true;
    }

    public bool Exists
    {
      get { return File.Exists(GetIndexFileName()); }
    }


    private StreamReader GetStreamReader()
    {
      if (_sr == null)
      {
        _sr = new StreamReader(GetIndexFileName());
      }

      return _sr;
    }

    /// <summary>
    /// At end of file the reader is reopened and its first line returned, or null if the file is
    /// empty.
    /// </summary>
    private string GetNextLine()
    {
      string line = GetStreamReader().ReadLine();

      if (line == null)
      {
        _sr.Close();
        _sr = null;
        _reopened++;
        line = GetStreamReader().ReadLine();
      }

      return line;
    }

    /// <summary>
    /// Skips blank lines, but stops once two wraps have happened; it returns "" instead of null so
    /// the caller's Split always has a string.
    /// </summary>
    private string GetNextNonEmptyLine()
    {
      string res = ""; 
      do
      {
        res = GetNextLine();
      } while (string.IsNullOrEmpty(res) && _reopened < 2);
      
      return res ?? "";
    }
  }
}
