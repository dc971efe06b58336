/*
 * Main window of a tray utility that exchanges data with handheld terminals through a
 * Synchronizer. Main stops early if a window with the same title is already open. Otherwise the
 * constructor sets up logging and folders, loads the configuration into the synchronizer and
 * watches the exchange folders. An exchange starts from the toolbar, from a timer tick when a
 * terminal is available, or from an update.txt change in a watched folder. The synchronizer's
 * events pass through Invoke, so OnProgressChanged and OnWorkCompleted update the log box and
 * buttons on the UI thread. The settings dialog writes back to the synchronizer, and SaveOptions
 * then persists the settings and rebuilds the watchers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Threading;
using System.IO;
using System.Devices;

using Special.Configuration;
using Microsoft.Win32;
using System.Collections.Generic;

using Alnotor.Common;
using Alnotor.Licensing;
using Alnotor.Warehouse;
using System.Security.AccessControl;
using System.Security.Principal;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS
{

/// <summary>
/// Main window of the terminal data exchange utility.
/// </summary>
public class MainForm : System.Windows.Forms.Form
{
	private System.Windows.Forms.ToolBar toolBar;
	private System.Windows.Forms.ToolBarButton syncButton;
	private System.Windows.Forms.MainMenu mainMenu;
	private System.Windows.Forms.MenuItem menuItem1;
	private System.Windows.Forms.MenuItem exitItem;
	private System.Windows.Forms.ToolBarButton uploadButton;
	private System.Windows.Forms.ToolBarButton downloadButton;
	private System.Windows.Forms.ProgressBar progressBar;
	private System.Windows.Forms.MenuItem codeMenuItem;
	private System.Windows.Forms.StatusBar statusBar;
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.Label resultLabel;
	private System.Windows.Forms.PictureBox resultPictureBox;
	private System.Windows.Forms.ImageList imageList;
	private System.Windows.Forms.ImageList imageList1;
	private System.Windows.Forms.NotifyIcon notifyIcon;
	private System.Windows.Forms.ContextMenu trayMenu;
	private System.Windows.Forms.MenuItem menuItem2;
	private System.Windows.Forms.MenuItem menuItem3;
	private System.Windows.Forms.MenuItem menuItem4;
	private System.Windows.Forms.MenuItem exchangeParamsItem;
	private System.Windows.Forms.RichTextBox richTextBox;
	private System.Windows.Forms.MenuItem menuItem5;
	private System.Windows.Forms.MenuItem menuItem6;
	private System.Windows.Forms.MenuItem menuItem7;
	private System.Windows.Forms.MenuItem menuItem8;
	private System.Windows.Forms.MenuItem menuItem9;
	private System.Windows.Forms.MenuItem menuItem10;
	private System.Windows.Forms.Timer timer1;
	private System.Windows.Forms.MenuItem autorunMenuItem;
	private System.ComponentModel.IContainer components;

	private ConfigurationFile cf;

	/// <summary>
	/// Debounce counter for update.txt events: each event increments it, and only the event whose
	/// value is still the latest after the pause goes on.
	/// </summary>
	private int lastChange = 0;
	private ExchangeFormat currentFormat;
	private Image okImage;
	private Image errorImage;
	private Font boldFont;
	private Font tinyFont;
	/// <summary>
	/// Created on first use from the log box font and cached.
	/// </summary>
	private Font BoldFont { get { return this.boldFont ?? (this.boldFont = new Font(richTextBox.Font, FontStyle.Bold)); } }

	private Synchronizer synchronizer;

	/// <summary>
	/// Holds one watcher per existing exchange folder; ListenToFiles() disposes and rebuilds the
	/// whole list.
	/// </summary>
	private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
	private bool firstStart = true;
	
	private const int SW_SHOW = 5;

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	public static extern int FindWindow(string lpClassName, string lpWindowName);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	public static extern bool ShowWindow(int hWnd, int nCmdShow);

	/// <summary>
	/// Main sets this before constructing MainForm; the constructor's Array.IndexOf throws on a
	/// null array.
	/// </summary>
	public static string[] StartupArgumens { get; set; }

    // Здесь мы не знаем свое имя и регистр букв в каталоге
    private static string ExecAppFileName { get { return Path.GetFileName(Application.ExecutablePath);  } }

    /// <summary>
    /// Executable name without its extension; used for the log file names and as the value name in
    /// the Run registry key.
    /// </summary>
    private static string ExecAppName { get { return Path.GetFileNameWithoutExtension(ExecAppFileName); } }

    /// <summary>
    /// Order matters: folders must exist before LoadOptions builds the config path from
    /// SyncFolders.DataFolder, and the synchronizer must exist before LoadOptions writes into it.
    /// </summary>
    public MainForm()
	{
		InitializeComponent();

		// An exact, case-sensitive match; the autorun entry written by autorunMenuItem_Click
		// passes this flag.
		if (Array.IndexOf(StartupArgumens, "/minimized") != -1) {
			this.WindowState = FormWindowState.Minimized;
		}

		// A non-empty value for this key hides the Help menu.
		string noHelp = LR.Get("Synchronizer\\nohelp");
		if (noHelp != null && noHelp != "") {
			menuItem9.Visible = false;
		}

		// Either image is null when its resource is missing; ShowInfoPanel then shows no picture.
		this.errorImage = LoadImageFromResource("ErrorCircle.png");
		this.okImage = LoadImageFromResource("OKShield.png");

		this.HideInfoPanel();

		this.InitLog();
		SyncFolders.InitFolders();

		this.synchronizer = new Synchronizer();
		this.LoadOptions();
		this.synchronizer.UploadArchiveFolder = SyncFolders.UploadArchiveFolder;
		this.synchronizer.DownloadArchiveFolder = SyncFolders.DownloadArchiveFolder;

		this.synchronizer.ProgressChanged += this.synchronizer_ProgressChanged;
		this.synchronizer.WorkCompleted += this.synchronizer_WorkCompleted;

		autorunMenuItem_IfChecked();
	}

    /// <summary>
    /// Creates an Alnotor folder under CommonApplicationData if needed and grants the Everyone
    /// (World) SID full control, inherited by its files and subfolders.
    /// </summary>
    private void GenerateBaseDataPath()
    {
        string publicDocumentsFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Alnotor");

        if (!Directory.Exists(publicDocumentsFolder))
        {
            Directory.CreateDirectory(publicDocumentsFolder);
        }

        // Reads the existing ACL and adds one rule, so rules already on the folder are kept.
        DirectorySecurity directorySecurity = Directory.GetAccessControl(publicDocumentsFolder);
        SecurityIdentifier identifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        directorySecurity.AddAccessRule(new FileSystemAccessRule(identifier,
                                                                 FileSystemRights.FullControl,
                                                                 InheritanceFlags.ObjectInherit |
                                                                 InheritanceFlags.ContainerInherit,
                                                                 PropagationFlags.None,
                                                                 AccessControlType.Allow));
        Directory.SetAccessControl(publicDocumentsFolder, directorySecurity);
    }

    private void InitLog()
    {
        // Both log files are named after the executable: one in SyncFolders.MainLogFolder and a
        // second one next to the executable.
        Log.Initialize(Path.Combine(SyncFolders.MainLogFolder, ExecAppName + ".log"));
        Log.SecondFilePath = Path.Combine(Application.StartupPath, ExecAppName + ".log");
    }

    protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		
		// Timer ticks before the form has loaded do nothing, because timer1_Tick checks this flag.
		this.enableAutoExchange = true;
	}

	private void LoadOptions()
	{
		// The working config lives in the data folder under the executable's file name plus
		// ".config". On first run it is copied from the file next to the executable.
		string configFile = Path.Combine(SyncFolders.DataFolder, Path.GetFileName(Application.ExecutablePath) + ".config");
		
		if (!File.Exists(configFile)) {
			string srcConfigFile = Application.ExecutablePath + ".config";
			try {
				if (File.Exists(srcConfigFile))
					File.Copy(srcConfigFile, configFile);
			} catch {
				// After a failed copy no configuration object exists; the synchronizer keeps its
				// defaults, no watchers are started, and SaveOptions later does nothing.
				MessageBox.Show("Не найден файл конфигурации по пути " + configFile + ". Корректная работа утилиты невозможна.");
				return;
			}
		}
		
		this.cf = new ConfigurationFile(configFile);
		
		synchronizer.DefaultFolder = this.cf.AppSettings["exchangefolder"];

		string sustainArchive = this.cf.AppSettings["sustainarchive"];
		// A missing or empty sustainarchive defaults to true and notdeletedocs to false.
		// Convert.ToBoolean accepts "True"/"False" in any case and throws FormatException on other
		// text.
		if (sustainArchive == null || sustainArchive.Length  == 0) {
			synchronizer.SustainArchive = true;
		} else {
			synchronizer.SustainArchive = Convert.ToBoolean(sustainArchive);
		}

		string notDeleteDocs = this.cf.AppSettings["notdeletedocs"];
		if (string.IsNullOrEmpty(notDeleteDocs)) {
			synchronizer.NotDeleteDocs = false;
		} else {
			synchronizer.NotDeleteDocs = Convert.ToBoolean(notDeleteDocs);
		}

		this.synchronizer.TerminalFolders.Clear();
		foreach(string key in this.cf.AppSettings.Keys) {
			// Per-terminal folders are stored as keys with a "pda:" prefix, which is stripped:
			// "pda:123" maps device 123 to that key's value.
			if (key.StartsWith("pda:")) {
				this.synchronizer.TerminalFolders[key.Substring("pda:".Length)] = this.cf.AppSettings[key];
			}
		}

		ListenToFiles();
	}

	/// <summary>
	/// Disposes the old watchers first, so repeated calls from SaveOptions never pile up duplicate
	/// events.
	/// </summary>
	private void ListenToFiles()
	{
		try {
			this.Cursor = Cursors.WaitCursor;
			
			foreach (FileSystemWatcher watcher in this.watchers) {
				watcher.Dispose();
			}
			this.watchers.Clear();
			
			this.ListenToFiles(this.synchronizer.DefaultFolder);
			
			foreach (DictionaryEntry de in this.synchronizer.TerminalFolders) {
				ListenToFiles(de.Value as string);
			}
		} finally {
			this.Cursor = null;
		}
	}

	private void ListenToFiles(string folder)
	{
		// Missing folders are skipped silently; Directory.Exists also returns false for null. Only
		// a file named update.txt is watched, and only its Changed event is handled.
		if (!Directory.Exists(folder)) return;
        FileSystemWatcher watcher = new FileSystemWatcher(folder, "update.txt");
		
		watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
		watcher.Changed += this.fsw_Changed;
		watcher.EnableRaisingEvents = true;
		this.watchers.Add(watcher);
	}

	private void fsw_Changed(object sender, FileSystemEventArgs e)
	{
		// Ignores events while no device is present or a download is running. The rest goes to a
		// thread-pool call through BeginInvoke, so the watcher's thread is not held by the pause
		// in OnFileChanged.
		if (!Alnotor.Warehouse.Terminal.DevicePresent) return;
		
		if (this.synchronizer.IsDownloading) return;
		
		FileSystemEventHandler d = OnFileChanged;
		d.BeginInvoke(sender, e, null, null);
	}

	/// <summary>
	/// True until the first timer tick that passes the auto-exchange checks; that tick synchronizes
	/// without testing whether a terminal is present.
	/// </summary>
	private bool first = true;

	/// <summary>
	/// Debounces bursts: three quick events get counters 1, 2 and 3, and after 1.5 s only the one
	/// holding 3 still matches lastChange and goes on, so a burst causes one upload. It then makes
	/// up to 10 attempts 500 ms apart to open the file for read/write. After the tenth failure it
	/// gives up without a message.
	/// </summary>
	private void OnFileChanged(object sender, FileSystemEventArgs e)
	{
		if (this.synchronizer.IsDownloading) return;
		
		int counter = Interlocked.Increment(ref this.lastChange);
		
		Thread.Sleep(1500);
		if (counter != Thread.VolatileRead(ref this.lastChange)) return;
		for (int i = 0; i < 10; i++) {
			try {
				using (System.IO.FileStream fs = new System.IO.FileStream(e.FullPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 8, System.IO.FileOptions.RandomAccess))
				{ }
				// Upload touches controls, so it runs on the UI thread. An exception thrown from
				// Invoke also counts as a failed attempt and is retried.
				this.Invoke(new ThreadStart(this.Upload));
			} catch {
				Thread.Sleep(500);
				continue;
			}
			break;
		}
	}
	
	/// <summary>
	/// Returns early when LoadOptions never created the configuration object. Flags are written
	/// with ToString ("True"/"False"), which LoadOptions reads back with Convert.ToBoolean.
	/// </summary>
	private void SaveOptions()
	{
		if (this.cf == null) return;
		this.cf.AppSettings["exchangefolder"] = synchronizer.DefaultFolder;
		this.cf.AppSettings["sustainarchive"] = synchronizer.SustainArchive.ToString();
		this.cf.AppSettings["notdeletedocs"] = synchronizer.NotDeleteDocs.ToString();
		// Removes every "pda:" key and re-adds them from the synchronizer, so deleted terminals
		// disappear. The keys are copied first, so nothing is removed from the live key collection
		// while it is being enumerated.
		foreach (string key in new ArrayList(this.cf.AppSettings.Keys)) {
			if (key.StartsWith("pda:")) this.cf.AppSettings.Remove(key);
		}

		foreach (DictionaryEntry de in this.synchronizer.TerminalFolders) {
			// The casts throw InvalidCastException when a key or value is not a string.
			this.cf.AppSettings["pda:" + ((string)de.Key)] = (string)de.Value;
		}
		
		this.cf.SaveDocument();
		
		// Rebuilds the watchers so they follow the changed folders.
		this.ListenToFiles();
	}

	public ExchangeFormat CurrentFormat
	{
		get { return this.currentFormat; }
		set { this.currentFormat = value; }
	}

	/// <summary>
	/// Looks up the resource under the Alnotor.MobileSMARTS.Synchronizer.Images prefix and returns
	/// null if it is missing or fails to load.
	/// </summary>
	private System.Drawing.Image LoadImageFromResource(string fileName)
	{
		System.Drawing.Image image = null;
		try {
			System.IO.Stream imageStream = this.GetType().Assembly.GetManifestResourceStream(
				"Alnotor.MobileSMARTS.Synchronizer.Images." + fileName);
			if (imageStream != null) {
				image = System.Drawing.Image.FromStream(imageStream);
			}
		}
		catch {
		}
		return image;
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
			{
				components.Dispose();
			}
		}
		// Runs whether or not disposing is true, releasing the device created by the Android
		// property.
		if (android != null)
		{
			android.Dispose();
			android = null;
		}
		base.Dispose( disposing );
	}

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
		this.toolBar = new System.Windows.Forms.ToolBar();
		this.syncButton = new System.Windows.Forms.ToolBarButton();
		this.uploadButton = new System.Windows.Forms.ToolBarButton();
		this.downloadButton = new System.Windows.Forms.ToolBarButton();
		this.imageList1 = new System.Windows.Forms.ImageList(this.components);
		this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
		this.menuItem1 = new System.Windows.Forms.MenuItem();
		this.menuItem4 = new System.Windows.Forms.MenuItem();
		this.codeMenuItem = new System.Windows.Forms.MenuItem();
		this.autorunMenuItem = new System.Windows.Forms.MenuItem();
		this.exchangeParamsItem = new System.Windows.Forms.MenuItem();
		this.exitItem = new System.Windows.Forms.MenuItem();
		this.menuItem5 = new System.Windows.Forms.MenuItem();
		this.menuItem6 = new System.Windows.Forms.MenuItem();
		this.menuItem7 = new System.Windows.Forms.MenuItem();
		this.menuItem8 = new System.Windows.Forms.MenuItem();
		this.menuItem9 = new System.Windows.Forms.MenuItem();
		this.menuItem10 = new System.Windows.Forms.MenuItem();
		this.progressBar = new System.Windows.Forms.ProgressBar();
		this.statusBar = new System.Windows.Forms.StatusBar();
		this.panel1 = new System.Windows.Forms.Panel();
		this.resultLabel = new System.Windows.Forms.Label();
		this.resultPictureBox = new System.Windows.Forms.PictureBox();
		this.imageList = new System.Windows.Forms.ImageList(this.components);
		this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
		this.trayMenu = new System.Windows.Forms.ContextMenu();
		this.menuItem2 = new System.Windows.Forms.MenuItem();
		this.menuItem3 = new System.Windows.Forms.MenuItem();
		this.richTextBox = new System.Windows.Forms.RichTextBox();
		this.timer1 = new System.Windows.Forms.Timer(this.components);
		this.panel1.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).BeginInit();
		this.SuspendLayout();
		// 
		// toolBar
		// 
		this.toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
		this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																					this.syncButton,
																					this.uploadButton,
																					this.downloadButton});
		this.toolBar.ButtonSize = new System.Drawing.Size(40, 40);
		this.toolBar.DropDownArrows = true;
		this.toolBar.ImageList = this.imageList1;
		this.toolBar.Location = new System.Drawing.Point(0, 0);
		this.toolBar.Name = "toolBar";
		this.toolBar.ShowToolTips = true;
		this.toolBar.Size = new System.Drawing.Size(609, 28);
		this.toolBar.TabIndex = 0;
		this.toolBar.TextAlign = System.Windows.Forms.ToolBarTextAlign.Right;
		this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
		// 
		// syncButton
		// 
		this.syncButton.ImageIndex = 0;
		this.syncButton.Name = "syncButton";
		this.syncButton.Text = "Синхронизировать";
		// 
		// uploadButton
		// 
		this.uploadButton.ImageIndex = 1;
		this.uploadButton.Name = "uploadButton";
		this.uploadButton.Text = "На терминал";
		this.uploadButton.Visible = false;
		// 
		// downloadButton
		// 
		this.downloadButton.ImageIndex = 2;
		this.downloadButton.Name = "downloadButton";
		this.downloadButton.Text = "С терминала";
		this.downloadButton.Visible = false;
		// 
		// imageList1
		// 
		this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
		this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
		this.imageList1.Images.SetKeyName(0, "");
		this.imageList1.Images.SetKeyName(1, "");
		this.imageList1.Images.SetKeyName(2, "");
		// 
		// mainMenu
		// 
		this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuItem1,
																				  this.menuItem5,
																				  this.menuItem9});
		// 
		// menuItem1
		// 
		this.menuItem1.Index = 0;
		this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.menuItem4,
																				   this.codeMenuItem,
																				   this.autorunMenuItem,
						this.exchangeParamsItem,
						this.exitItem});
		this.menuItem1.Text = "Файл";
		// 
		// menuItem4
		// 
		this.menuItem4.Index = 0;
		this.menuItem4.Text = "Установка программы терминала...";
		this.menuItem4.Visible = false;
		this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
		// 
		// codeMenuItem
		// 
		this.codeMenuItem.Index = 1;
		this.codeMenuItem.Text = "Получить идентификатор терминала...";
		this.codeMenuItem.Click += new System.EventHandler(this.codeMenuItem_Click);
		// 
		// autorunMenuItem
		// 
		this.autorunMenuItem.Index = 2;
		this.autorunMenuItem.Text = "Автозапуск при старте Windows";
		this.autorunMenuItem.Click += new System.EventHandler(this.autorunMenuItem_Click);
		// 
		// exchangeParamsItem
		// 
		this.exchangeParamsItem.Index = 3;
		this.exchangeParamsItem.Text = "Параметры обмена...";
		this.exchangeParamsItem.Click += new System.EventHandler(this.exchangeParamsItem_Click);
		// 
		// exitItem
		// 
		this.exitItem.Index = 4;
		this.exitItem.Text = "Выход";
		this.exitItem.Click += new System.EventHandler(this.exitItem_Click);
		// 
		// menuItem5
		// 
		this.menuItem5.Index = 1;
		this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.menuItem6,
																				   this.menuItem7,
																				   this.menuItem8});
		this.menuItem5.Text = "Папки";
		// 
		// menuItem6
		// 
		this.menuItem6.Index = 0;
		this.menuItem6.Text = "На терминал";
		this.menuItem6.Visible = false;
		this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
		// 
		// menuItem7
		// 
		this.menuItem7.Index = 1;
		this.menuItem7.Text = "С терминала";
		this.menuItem7.Visible = false;
		this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
		// 
		// menuItem8
		// 
		this.menuItem8.Index = 2;
		this.menuItem8.Text = "Лицензии терминалов";
		this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
		// 
		// menuItem9
		// 
		this.menuItem9.Index = 2;
		this.menuItem9.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.menuItem10});
		this.menuItem9.Text = "Справка";
		// 
		// menuItem10
		// 
		this.menuItem10.Index = 0;
		this.menuItem10.Text = "О программе...";
		this.menuItem10.Click += new System.EventHandler(this.menuItem10_Click);
		// 
		// progressBar
		// 
		this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar.Location = new System.Drawing.Point(4, 32);
		this.progressBar.Name = "progressBar";
		this.progressBar.Size = new System.Drawing.Size(601, 24);
		this.progressBar.TabIndex = 2;
		// 
		// statusBar
		// 
		this.statusBar.Location = new System.Drawing.Point(0, 337);
		this.statusBar.Name = "statusBar";
		this.statusBar.Size = new System.Drawing.Size(609, 16);
		this.statusBar.TabIndex = 3;
		// 
		// panel1
		// 
		this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
		this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
																			  this.resultLabel,
																			  this.resultPictureBox});
		this.panel1.Location = new System.Drawing.Point(4, 60);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(601, 36);
		this.panel1.TabIndex = 4;
		this.panel1.Visible = false;
		// 
		// resultLabel
		// 
		this.resultLabel.Location = new System.Drawing.Point(44, 8);
		this.resultLabel.Name = "resultLabel";
		this.resultLabel.Size = new System.Drawing.Size(408, 23);
		this.resultLabel.TabIndex = 1;
		// 
		// resultPictureBox
		// 
		this.resultPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("resultPictureBox.Image")));
		this.resultPictureBox.Location = new System.Drawing.Point(2, 2);
		this.resultPictureBox.Name = "resultPictureBox";
		this.resultPictureBox.Size = new System.Drawing.Size(32, 32);
		this.resultPictureBox.TabIndex = 0;
		this.resultPictureBox.TabStop = false;
		// 
		// imageList
		// 
		this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
		this.imageList.TransparentColor = System.Drawing.Color.Transparent;
		this.imageList.Images.SetKeyName(0, "");
		this.imageList.Images.SetKeyName(1, "");
		// 
		// notifyIcon
		// 
		this.notifyIcon.ContextMenu = this.trayMenu;
		this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
		this.notifyIcon.Text = "Обмен данными с ТСД";
		this.notifyIcon.Visible = true;
		this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
		// 
		// trayMenu
		// 
		this.trayMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuItem2,
																				  this.menuItem3});
		// 
		// menuItem2
		// 
		this.menuItem2.Index = 0;
		this.menuItem2.Text = "Развернуть";
		this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
		// 
		// menuItem3
		// 
		this.menuItem3.Index = 1;
		this.menuItem3.Text = "Выход";
		this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
		// 
		// richTextBox
		// 
		this.richTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
		this.richTextBox.BackColor = System.Drawing.SystemColors.Window;
		this.richTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.richTextBox.DetectUrls = false;
		this.richTextBox.Location = new System.Drawing.Point(4, 100);
		this.richTextBox.MaxLength = 50000;
		this.richTextBox.Name = "richTextBox";
		this.richTextBox.ReadOnly = true;
		this.richTextBox.Size = new System.Drawing.Size(601, 236);
		this.richTextBox.TabIndex = 5;
		this.richTextBox.Text = "";
		// 
		// timer1
		// 
		this.timer1.Enabled = true;
		this.timer1.Interval = 2000;
		this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
		// 
		// MainForm
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		this.BackColor = System.Drawing.SystemColors.Window;
		this.ClientSize = new System.Drawing.Size(609, 353);
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.richTextBox,
																	  this.panel1,
																	  this.statusBar,
																	  this.progressBar,
																	  this.toolBar});
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.MaximizeBox = false;
		this.Menu = this.mainMenu;
		this.Name = "MainForm";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Mobile SMARTS: Терминальный обмен данными с ТСД";
		this.Resize += new System.EventHandler(this.MainForm_Resize);
		this.panel1.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.resultPictureBox)).EndInit();
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion

	/// <summary>
	/// The main entry point for the application.
	/// </summary>
	[STAThread]
	static void Main(string[] args)
	{
		// Registered first so that later failures still reach the handler.
		AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

		// Single-instance check: if a top-level window with this caption exists, it is shown and
		// this process exits.
		int hWnd = FindWindow(null, LR.Get("Mobile SMARTS: Терминальный обмен данными с ТСД"));
		if (hWnd != 0) {
			ShowWindow(hWnd, SW_SHOW); // Подбрасываем окно наверх.
			return;
		}

		AssemblyCommonPathResolver.Register();

		// Must be set before the MainForm constructor reads it.
		StartupArgumens = args;
		
		Application.EnableVisualStyles();
		Application.DoEvents();
		Application.Run(new MainForm());
	}

	private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		// Nothing is logged if the failure happens before InitLog has run.
		if (Log.IsInitialized) Log.Write("Неизвестная ошибка", e.ExceptionObject as Exception);
		if (e.IsTerminating)
			Log.Write("Утилита RDP остановлена.");
	}

	/// <summary>
	/// The log box takes the hidden panel's place. With the designer sizes it moves to (4, 60) with
	/// height 337 - 56 - 8 = 273.
	/// </summary>
	private void HideInfoPanel() {
		this.panel1.Visible = false;

		this.richTextBox.Location  = this.panel1.Location;
		this.richTextBox.Size = new Size(this.panel1.Width, this.statusBar.Top - this.progressBar.Bottom - 8);
	}

	/// <summary>
	/// The log box moves below the panel: the panel's bottom is 60 + 36 = 96, so the box starts at
	/// y 97 with height 337 - 96 - 6 = 235.
	/// </summary>
	private void ShowInfoPanel(bool success, string message) {
		this.panel1.Visible = true;

		this.richTextBox.Location = new System.Drawing.Point(this.panel1.Left, this.panel1.Bottom + 1);
		this.richTextBox.Size = new Size(this.panel1.Width, this.statusBar.Top - this.panel1.Bottom - 6);
		
		Image image = success ? this.okImage : this.errorImage;
		this.resultPictureBox.Image = image;
		this.resultLabel.Text = message;
	}

	protected override void OnActivated(EventArgs e)
	{
		base.OnActivated(e);
		if (this.firstStart) {
			firstStart = false;
		}
	}
	
	/// <summary>
	/// Returns true when an App Paths key for CEAPPMGR.EXE exists in the native or the Wow6432Node
	/// view; errors opening either key count as absence.
	/// </summary>
	private bool CheckActiveSync()
	{
		// нельзя полагаться на то, что эта ветка заполнена.
		RegistryKey hklm = null;
		try {
			hklm = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
		} catch {}
		if (hklm == null) {
			try {
				hklm = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
			} catch {}
		}
		if (hklm == null) return false;
		
		return true;
	}

	/// <summary>
	/// The IsBusy guard keeps exchanges from overlapping. The buttons stay disabled until
	/// OnWorkCompleted enables them again.
	/// </summary>
	private void Synchronize()
	{
		if (this.synchronizer.IsBusy) return;

		this.progressBar.Value = 0;
		this.syncButton.Enabled = false;
		this.uploadButton.Enabled = false;
		this.downloadButton.Enabled = false;
		this.statusBar.Text = LR.Get("Синхронизация...");
		
		// AddMessage already adds a newline before non-empty text, so the extra "\r\n" leaves a
		// blank line between exchange runs.
		if (this.richTextBox.TextLength > 0)
			AddMessage("\r\n" + DateTime.Now.ToString("dd.MM.yy HH:mm:ss"), false);
		else
			AddMessage(DateTime.Now.ToString("dd.MM.yy HH:mm:ss"), false);
		
		this.HideInfoPanel();
		try {
			this.synchronizer.BeginSynchronize();
			// Set only when BeginSynchronize did not throw, so timer1_Tick will not start another
			// exchange while the same terminal stays connected.
			this.exchangeWasDone = true;
		} catch (Exception e) {
			AddException(e);
		}
	}

	/// <summary>
	/// Same flow as Synchronize, without the timestamp and without touching exchangeWasDone.
	/// </summary>
	private void Upload()
	{
		if (this.synchronizer.IsBusy) return;

		this.progressBar.Value = 0;
		this.syncButton.Enabled = false;
		this.uploadButton.Enabled = false;
		this.downloadButton.Enabled = false;
		this.statusBar.Text = LR.Get("Выгрузка...");
		this.HideInfoPanel();
		try {
			this.synchronizer.BeginUpload();
		} catch (Exception e) {
			AddException(e);
		}
	}

	private void Download()
	{
		if (this.synchronizer.IsBusy) return;

		this.progressBar.Value = 0;
		this.syncButton.Enabled = false;
		this.uploadButton.Enabled = false;
		this.downloadButton.Enabled = false;
		this.statusBar.Text = LR.Get("Загрузка...");
		this.HideInfoPanel();
		try {
			this.synchronizer.BeginDownload();
		} catch (Exception e) {
			AddException(e);
		}
	}

	private void toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
	{
		if (e.Button == this.syncButton) {
			this.Synchronize();
		} else if (e.Button == this.uploadButton) {
			this.Upload();
		} else if (e.Button == this.downloadButton) {
			this.Download();
		}
	}

	/// <summary>
	/// Writes the message in bold red, then the stack trace and each inner exception in a smaller
	/// dark red font. The message is also written to the log file.
	/// </summary>
	private void AddException(Exception e)
	{
		string message = LR.Get("Ошибка: ") + e.Message;
		Log.Write(message);
		
		// A zero-length selection at the end makes the following Selection settings apply to the
		// text appended next.
		richTextBox.Select(richTextBox.TextLength, 0);
		richTextBox.SelectionColor = Color.Red;
		richTextBox.SelectionFont = this.BoldFont;

		richTextBox.AppendText(message);
		message = System.Environment.NewLine + e.StackTrace;
		for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException) {
			message += "inner 1: " + inner.Message + inner.StackTrace;
		}
		// Created once, one point smaller than the log box font.
		Font tiny = this.tinyFont ?? (this.tinyFont = new Font(richTextBox.Font.FontFamily, richTextBox.Font.SizeInPoints - 1, FontStyle.Regular));

		richTextBox.Select(richTextBox.TextLength, 0);
		richTextBox.SelectionColor = Color.DarkRed;
		richTextBox.SelectionFont = tiny;

		richTextBox.AppendText(message);
		richTextBox.ScrollToCaret();
	}

	/// <summary>
	/// Starts a new line unless the box is empty. It resets the colour and font afterwards so later
	/// appends do not inherit red bold.
	/// </summary>
	private void AddMessage(string text, bool error)
	{
		if (richTextBox.TextLength > 0) richTextBox.AppendText(System.Environment.NewLine);
		richTextBox.Select(richTextBox.TextLength, 0);
		if (error) {
			richTextBox.SelectionColor = Color.Red;
			richTextBox.SelectionFont = this.BoldFont;
		} else {
			richTextBox.SelectionColor = Color.Black;
			richTextBox.SelectionFont = richTextBox.Font;
		}
		
		richTextBox.AppendText(text);
		richTextBox.SelectionColor = Color.Black;
		richTextBox.SelectionFont = richTextBox.Font;

		richTextBox.ScrollToCaret();
	}

	private void OnProgressChanged(object sender, ProgressInfo e)
	{
		this.AddMessage(e.Message, e.IsError);
        int progress = e.Progress;
        // Clamps values above the maximum: with the default maximum of 100, a progress of 130
        // shows as 100.
        if (e.Progress > progressBar.Maximum)
            progress = progressBar.Maximum;
        this.progressBar.Value = progress;
	}

	private void OnWorkCompleted(object sender, WorkCompleteInfo e)
	{
		// "GetTerminalId" only reports a failure and leaves the buttons alone. Any other
		// description is treated as the end of an exchange, which enables the buttons again and
		// fills the progress bar.
		switch (e.Description) {
			case "GetTerminalId": // получить код
				if (e.Result is Exception) {
					this.AddException(e.Result as Exception);
					break;
				}
				break;
			default: // синхронизация
				this.syncButton.Enabled = true;
				this.uploadButton.Enabled = true;
				this.downloadButton.Enabled = true;
				this.progressBar.Value = 100;
				
				Exception ex = e.Result as Exception;
				if (ex != null) {
					// Skips the exception text if the log already ends with it, as when a progress
					// message has already reported it.
					if (!this.richTextBox.Text.EndsWith(ex.Message)) this.AddException(ex); // не повторяем ошибку, уже выведенную синхронизатором
					this.ShowInfoPanel(false, LR.Get("При синхронизации возникли ошибки"));
					this.statusBar.Text = LR.Get("Ошибка");
					
					// For this exception a modal TerminalIdForm opens with licensing instructions
					// for getting a license for the device.
					if (ex is MissingDeviceIdException) {
						TerminalIdForm form = new TerminalIdForm(this.synchronizer);
						form.Description = LR.Get("У вас нет лицензии на использование обмена данными для данного терминала.  " +
						                          "Чтобы получить лицензию, отправьте код устройства, показанный ниже, в электронном письме к вашему продавцу " +
						                          "с просьбой подготовить и прислать вам файл лицензии.\r\n" +
						                          "Если терминалов несколько, поочередно вставьте их в кредл, получите код устройства и укажите в письме продавцу соответствующие коды для всех них.");
						form.ShowDialog(this);
					}
				} else {
					this.AddMessage(LR.Get("Синхронизация завершена."), false);
					this.ShowInfoPanel(true, LR.Get("Синхронизация успешно завершена."));
					this.statusBar.Text = LR.Get("Синхронизация успешно завершена.");
				}
				break;
		}
	}

	private void synchronizer_ProgressChanged(object sender, ProgressInfo e)
	{
		// Invoke blocks the synchronizer's thread until the handler has finished on the UI thread.
		this.Invoke(new ProgressEventHandler(this.OnProgressChanged), new object[]{sender, e});
	}

	private void synchronizer_WorkCompleted(object sender, WorkCompleteInfo e)
	{
		this.Invoke(new WorkCompletedEventHandler(this.OnWorkCompleted), new object[]{sender, e});
	}

	private void codeMenuItem_Click(object sender, System.EventArgs e)
	{
		TerminalIdForm form = new TerminalIdForm(this.synchronizer);
		form.ShowDialog(this);
	}

	private void exitItem_Click(object sender, System.EventArgs e)
	{
		this.Close();
	}

	private void menuItem2_Click(object sender, EventArgs e)
	{
		this.Show();
		this.WindowState = FormWindowState.Normal;
	}

	private void menuItem3_Click(object sender, EventArgs e)
	{
		this.Close();
	}

	private void MainForm_Resize(object sender, EventArgs e)
	{
		// Minimizing hides the window; the tray icon's double-click or its "Развернуть" item
		// brings it back.
		if (FormWindowState.Minimized == this.WindowState) {
			this.Hide();
		}
	}

	private void notifyIcon_DoubleClick(object sender, EventArgs e)
	{
		this.Show();
		this.WindowState = FormWindowState.Normal;
	}

	private void RunClientSetup()
	{
		// Runs Setup.exe from the executable's folder; the menu item that calls this is hidden by
		// the designer.
		System.Diagnostics.Process.Start(System.IO.Path.Combine(Application.StartupPath, "Setup.exe"));
	}

	private void menuItem4_Click(object sender, EventArgs e)
	{
		try {
			this.RunClientSetup();
		} catch (Exception ex) {
			this.AddMessage(LR.Get("Synchronizer\\Alnotor.MobileSMARTS.Synchronizer\\MainForm.cs:820") + ex.Message, true);
		}
	}

	private void exchangeParamsItem_Click(object sender, EventArgs e)
	{			
		// The form's TerminalFolders setter copies the entries into its grid. On OK the getter's
		// new Hashtable goes to SetTerminalFolders; Cancel changes nothing.
		ExchangeParamsForm form = new ExchangeParamsForm();
		
		form.DefaultFolder = this.synchronizer.DefaultFolder;
		form.TerminalFolders = this.synchronizer.TerminalFolders;
		form.SustainArchive = this.synchronizer.SustainArchive;
		form.NotDeleteDocs = this.synchronizer.NotDeleteDocs;
		
		if (form.ShowDialog() == DialogResult.OK) {
			this.synchronizer.DefaultFolder = form.DefaultFolder;
			this.synchronizer.SetTerminalFolders(form.TerminalFolders);
			this.synchronizer.SustainArchive = form.SustainArchive;
			this.synchronizer.NotDeleteDocs = form.NotDeleteDocs;
			// Persists the new values and rebuilds the folder watchers.
			this.SaveOptions();
		}
	}

	private void menuItem6_Click(object sender, EventArgs e)
	{
		// Opens Explorer at the folder given by SyncFolders.
		System.Diagnostics.Process.Start("explorer.exe", SyncFolders.UploadConvertFolder);
	}

	private void menuItem7_Click(object sender, EventArgs e)
	{
		System.Diagnostics.Process.Start("explorer.exe", SyncFolders.DownloadConvertFolder);
	}

	private void menuItem8_Click(object sender, EventArgs e)
	{
		System.Diagnostics.Process.Start("explorer.exe", SyncFolders.LicenseAppFolder);
	}

	// проверяемся или по таймеру, если эта программа всегда запущена, 
	// или по факту запуска, если эта программа запускается при необходимости обменяться данными
	private bool enableAutoExchange;

	// обменялись мы с ТСД уже или еще нет
	private bool exchangeWasDone;

	private void menuItem10_Click(object sender, EventArgs e)
	{
		AboutForm form = new AboutForm();
		form.ShowDialog();
	}

	/// <summary>
	/// Runs every 2 s and synchronizes once per terminal connection. First tick: sync, and
	/// exchangeWasDone becomes true. Ticks while the terminal stays connected return at once. A
	/// tick with no terminal clears the flag, so the next connection syncs again.
	/// </summary>
	private void timer1_Tick(object sender, EventArgs e)
	{
		if (this.synchronizer.IsBusy) return;
		if (!enableAutoExchange) return;
		
		try {
			// The timer is stopped during the check, because the device probe can outlast the 2 s
			// interval; finally restarts it, even after the early return.
			timer1.Enabled = false;

			// обычно при старте Windows
			if (first || TerminalAvailable()) {
				first = false;
				if (exchangeWasDone) return;
				
				this.Synchronize();
			} else {
				exchangeWasDone = false;
			}
		} catch (Exception ex) {
			this.AddException(ex);
		} finally {
			timer1.Enabled = true;
		}
	}

	private Alnotor.Warehouse.AndroidDevice android;

	/// <summary>
	/// Created once on first use and reused by every probe; Dispose releases it.
	/// </summary>
	private Alnotor.Warehouse.AndroidDevice Android {
		get {
			if (android == null) {
				android = new AndroidDevice();
			}
			return android;
		}
	}

	/// <summary>
	/// Checks for a Windows Mobile device first. If none is connected, it connects the Android
	/// device only long enough to test it and then disconnects. Any exception counts as no
	/// terminal.
	/// </summary>
	private bool TerminalAvailable()
	{
		RemoteDeviceManager manager = null;
		try {
			manager = RemoteDeviceManager.Dflt;
			bool windowsMobileConnected = (manager.Devices.FirstConnectedDevice != null);
			manager.Dispose();
			manager = null;
			
			if (!windowsMobileConnected) {
				AndroidDevice android = this.Android;
				if (!android.Connected) android.Connect();
				windowsMobileConnected = android.Connected;
				android.Disconnect();
			}
			
			return windowsMobileConnected;
			
		} catch (Exception) {
			return false;
		} finally {
			// Disposes the manager only when an exception stopped the explicit Dispose above.
			if (manager != null) manager.Dispose();
		}
	}

	private void autorunMenuItem_IfChecked()
	{
		try {
			using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
			{
				// If the Run key cannot be opened, the null key throws, the exception is
				// swallowed, and the item stays unchecked.
				this.autorunMenuItem.Checked = Array.IndexOf(regKey.GetValueNames(), ExecAppName) != -1;
			}
		} catch { }
	}

	private void autorunMenuItem_Click(object sender, System.EventArgs e)
	{
		try {
			// Toggles autorun: it adds a value named after the executable, holding the quoted path
			// plus /minimized, or deletes that value if it already exists.
			using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
			{
				string[] valueNames = regKey.GetValueNames();

				if (Array.IndexOf(valueNames, ExecAppName) == -1)
				{
					// Делаем так, чтобы не совпадал регистр с тем, что прищелкнул пользователь
					string assemblyFile = new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath;

					regKey.SetValue(ExecAppName, "\"" + assemblyFile + "\" /minimized", RegistryValueKind.String);
				}
				else
				{
					regKey.DeleteValue(ExecAppName);
				}
			}

			// Flipped only after the registry change succeeded, so a failure leaves the check mark
			// unchanged.
			this.autorunMenuItem.Checked = !this.autorunMenuItem.Checked;
		}
		catch (Exception ex)
		{
			// Errors are shown to the user with the exception type's full name as the caption.
			MessageBox.Show(this, ex.Message, ex.GetType().FullName);
		}
	}
}
}
