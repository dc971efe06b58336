/*
 * Holds one configuration offered for installation: its display text, its ConfigSource, the folder
 * it came from and an optional app instance id.
 */
using System;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
  public class ConfigItem
  {
    private string fullDirPath;

    public ConfigItem(string text, ConfigSource configSource, string fullDirPath)
    {
      this.fullDirPath = fullDirPath;
      this.Text = text;
      this.Source = configSource;
    }
    public string Text { get; private set; }
    public ConfigSource Source { get; private set; }
    /// <summary> Название папки, из которой взят этот конфиг </summary>
    public string FullDirPath { get { return fullDirPath; } }
    /// <summary> Идентфикатор приложения для установки </summary>
    public string AppInstanceId { get; set; }

    /// <summary>
    /// Falls back to the folder's last path segment when Text is null or empty, so a path ending in
    /// Store1 shows as Store1.
    /// </summary>
    public override string ToString()
    {
      if (String.IsNullOrEmpty(Text))
        return System.IO.Path.GetFileName(fullDirPath);
      else
        return Text;
    }
  }
}
