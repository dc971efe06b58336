/*
 * Singleton source of barcodes for scan commands. It prefers the product index whenever that file
 * exists. Otherwise it cycles through the lines of BarcodeList.txt beside the executing assembly,
 * which are loaded once on first access to Instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Alnotor.Diagnostics.Script
{
  class BarcodesToScan
  {
    private static BarcodesToScan _instance;

    private int _counter;

    private List<string> _barcodeList = new List<string>();
    private static string _barcodeListFileName;

    public static BarcodesToScan Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = new BarcodesToScan();
          _instance.Load();
        }

        return _instance;
      }
    }

    private static string GetBarcodeListFileName()
    {
      if (_barcodeListFileName == null)
      {
        string assemblyPath = Assembly.GetExecutingAssembly().Location;
        if (!string.IsNullOrEmpty(assemblyPath))
        {
          assemblyPath = Path.GetDirectoryName(assemblyPath);
        }

        _barcodeListFileName = Path.Combine(assemblyPath, "BarcodeList.txt");
      }

      return _barcodeListFileName;
    }

    private BarcodesToScan()
    {
    }


    /// <summary>
    /// Clears the list first, so a reload replaces it; a missing file leaves the list empty. Lines
    /// are kept verbatim, empty ones included.
    /// </summary>
    public void Load()
    {
      _barcodeList.Clear();      
      if (!File.Exists(GetBarcodeListFileName()))
        return;

      using (StreamReader sr = new StreamReader(GetBarcodeListFileName()))
      {
        string line = null;
        while ((line = sr.ReadLine()) != null)
        {
          _barcodeList.Add(line);
        }
      }

      _counter = 0;
    }

    /// <summary>
    /// Cycles through the list: with three lines, successive calls return entries 0, 1, 2, 0 and so
    /// on. An empty list gives "".
    /// </summary>
    public string GetNextBarcode()
    {
      if (ProductIndexData.Instance.Exists)
      {
        return ProductIndexData.Instance.GetNextBarcode();
      }

      if (_barcodeList.Count <= 0)
        return "";

      // Wraps back to the first line after the last one has been returned.
      if (_counter >= _barcodeList.Count)
        _counter = 0;
      string barcode = _barcodeList[_counter];
      _counter++;
      return barcode;
    }
  }
}
