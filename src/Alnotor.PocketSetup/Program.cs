/*
 * Entry point of the client installer. Command line:
 *   /id <app instance id>     install for an installed app instance (started so by the infrastructure window)
 *   /folder <path> or <path>  configuration from a database folder
 *   /server <address>         configuration from a local server
 *   /url <web service url>    configuration from a web service
 *   (nothing)                 legacy mode
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Log.Initialize(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Alnotor", "Logs", "PocketSetup.log"));

			Mode mode = Mode.Legacy;
			string path = "";
			for (int i = 0; i < args.Length; i++)
			{
				string value = i + 1 < args.Length ? args[i + 1] : "";
				switch (args[i].ToLowerInvariant())
				{
					case "/id": mode = Mode.AppId; path = value; i++; break;
					case "/folder": mode = Mode.Folder; path = value; i++; break;
					case "/server": mode = Mode.LocalServer; path = value; i++; break;
					case "/url": mode = Mode.WebServiceUrl; path = value; i++; break;
					default:
						if (Directory.Exists(args[i]))
						{
							mode = Mode.Folder;
							path = args[i];
						}
						break;
				}
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm(mode, path));
		}
	}
}
