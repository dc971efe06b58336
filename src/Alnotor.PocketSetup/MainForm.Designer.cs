/*
 * MainForm, designer part: constructor, fields, controls (InitializeComponent), Load and timer handlers,
 * and the shared XML serializer of the product's object model.
 */
using System;
using System.Collections.Generic;
using System.Devices;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Alnotor.DataCollection.DataAccess;
using Alnotor.Infrastructure;

namespace Alnotor.PocketSetup
{
	public partial class MainForm
	{
		#region Fields
		private readonly string _strNoConfiguration = "<без конфигурации>";
		private readonly string _strSelectConfiguration = "<выбрать конфигурацию...>";
		private readonly string _strLocalServerConfiguration = "Конфигурация локального сервера";
		private Mode _mode;
		private string _strPath;
		private AppInstance selectedInstance;
		private bool commonShowServerPath = false;
		private string defaultPort = "";
		private bool wakeuphandling = true;
		private string recommendedDocPath = "";
		private string folderBasedExchangeVal = "";
		private string storageMemoryAllocationVal = "";
		private string memoryWarnings = "";
		private string screenMode = "";
		private string connectionType = "";
		private string checkAfterSave = "";
		private string askAboutAutorun = "";
		private List<Special.Configuration.ConfigurationFile.ConfigurationSettingsSection> differentSections =
			new List<Special.Configuration.ConfigurationFile.ConfigurationSettingsSection>();
		private List<Special.Configuration.ConfigurationFile.ConfigurationSettingsSection> differentDeviceSections =
			new List<Special.Configuration.ConfigurationFile.ConfigurationSettingsSection>();
		private Special.Configuration.ConfigurationFile config;
		private int bytesInSec;
		private bool installResources;
		private bool commonInstallResources = false;
		private Alnotor.Warehouse.Environment currentEnvironment;
		private Alnotor.Warehouse.Authorization currentAutorization;
		private DataStorage service;
		private static Alnotor.DataCollection.Xml.XmlSerializer serializer;
		#endregion

		public MainForm(Mode mode, string path)
		{
			_mode = mode;
			_strPath = path ?? "";
			InitializeComponent();
			if (_mode == Mode.LocalServer || _mode == Mode.WebServiceUrl)
			{
				webServiceUrlTextBox.Text = _strPath;
			}
		}

		/// <summary>Serializer of the product's object model (Environment, Authorization, ...).</summary>
		private static Alnotor.DataCollection.Xml.XmlSerializer Serializer
		{
			get
			{
				if (serializer == null)
				{
					serializer = new Alnotor.DataCollection.Xml.XmlSerializer();
					foreach (Type type in typeof(Alnotor.Warehouse.WarehouseModelReference).Assembly.GetTypes())
					{
						serializer.TypeProvider.Add(type);
					}
					SerializationContext.TryOutNamespaces.Add("Alnotor.Warehouse");
					SerializationContext.TryOutNamespaces.Add("Alnotor.DataCollection");
					SerializationContext.TryOutNamespaces.Add("Alnotor.Infrastructure");
				}
				return serializer;
			}
		}

		#region Load / timer
		private void MainForm_Load(object sender, EventArgs e)
		{
			try
			{
				string presetsPath = Path.Combine(Application.StartupPath, "Presets");
				if (Directory.Exists(presetsPath))
				{
					string[] files = Directory.GetFiles(presetsPath, "*.xml");
					Array.Sort(files, StringComparer.OrdinalIgnoreCase);
					foreach (string file in files)
					{
						presetsBox.Items.Add(Path.GetFileNameWithoutExtension(file));
					}
				}
				if (_mode == Mode.AppId && new AppsManager().FindById(_strPath) == null)
				{
					Log.Write("Не найден экземпляр приложения " + _strPath);
					MessageBox.Show(this, "Не найдена база (экземпляр приложения) " + _strPath + ".", Text,
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					_mode = Mode.Legacy;
					_strPath = "";
				}
				FillConfigs();
				FillAdressBox(null);
				LoadAppSettings("", false);
				UpdateDeviceCode(false);
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка при запуске установщика", ex);
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			connectionTimer.Start();
		}

		private void connectionTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				using (RemoteDeviceManager manager = new RemoteDeviceManager())
				{
					notFoundDeviceLabel.Visible = manager.Devices.FirstConnectedDevice == null;
				}
				CheckSetupAvaibility();
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
		}

		private void advOpsButton_Click(object sender, EventArgs e)
		{
			advPropsPanel.Visible = !advPropsPanel.Visible;
		}
		#endregion

		#region Designer
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.topPanel = new System.Windows.Forms.Panel();
			this.configLabel = new System.Windows.Forms.Label();
			this.chooseConfigComboBox = new System.Windows.Forms.ComboBox();
			this.loadConfigCircle = new System.Windows.Forms.Label();
			this.configSelectPanel = new System.Windows.Forms.Panel();
			this.configAuthorCaption = new System.Windows.Forms.Label();
			this.configAuthorLabel = new System.Windows.Forms.Label();
			this.configDateCaption = new System.Windows.Forms.Label();
			this.configDateLabel = new System.Windows.Forms.Label();
			this.configDescrCaption = new System.Windows.Forms.Label();
			this.configDescrLabel = new System.Windows.Forms.Label();
			this.presetLabel = new System.Windows.Forms.Label();
			this.presetsBox = new System.Windows.Forms.ComboBox();
			this.loadPresetButton = new System.Windows.Forms.Button();
			this.tsdPictureBox = new System.Windows.Forms.PictureBox();
			this.serverConfigBox = new System.Windows.Forms.GroupBox();
			this.webServiceUrlLabel = new System.Windows.Forms.Label();
			this.webServiceUrlTextBox = new System.Windows.Forms.TextBox();
			this.gzipBox = new System.Windows.Forms.CheckBox();
			this.msIpLabel = new System.Windows.Forms.Label();
			this.msServerIpBox = new System.Windows.Forms.ComboBox();
			this.advServerPropsPanel = new System.Windows.Forms.Panel();
			this.userLabel = new System.Windows.Forms.Label();
			this.userTextBox = new System.Windows.Forms.TextBox();
			this.pswdLabel = new System.Windows.Forms.Label();
			this.pswdTextBox = new System.Windows.Forms.TextBox();
			this.domainLabel = new System.Windows.Forms.Label();
			this.domainTextBox = new System.Windows.Forms.TextBox();
			this.proxyLabel = new System.Windows.Forms.Label();
			this.proxyTextBox = new System.Windows.Forms.TextBox();
			this.simplePropsPanel = new System.Windows.Forms.Panel();
			this.versionLabel = new System.Windows.Forms.Label();
			this.versionBox = new System.Windows.Forms.ComboBox();
			this.networkNameLabel = new System.Windows.Forms.Label();
			this.networkNameBox = new System.Windows.Forms.TextBox();
			this.documentsFolderBox = new System.Windows.Forms.GroupBox();
			this.defaultPathButton = new System.Windows.Forms.RadioButton();
			this.modPathButton = new System.Windows.Forms.RadioButton();
			this.whdocsBox = new System.Windows.Forms.ComboBox();
			this.noOnlineSyncBox = new System.Windows.Forms.CheckBox();
			this.syncOnlineBox = new System.Windows.Forms.NumericUpDown();
			this.syncTimeBox = new System.Windows.Forms.CheckBox();
			this.soundsBox = new System.Windows.Forms.CheckBox();
			this.vibrateBox = new System.Windows.Forms.CheckBox();
			this.vibrateDeviceBox = new System.Windows.Forms.NumericUpDown();
			this.advPropsPanel = new System.Windows.Forms.Panel();
			this.checkConnectionLabel = new System.Windows.Forms.Label();
			this.checkConnectionBox = new System.Windows.Forms.TextBox();
			this.delayConnectionLabel = new System.Windows.Forms.Label();
			this.delayConnectionBox = new System.Windows.Forms.NumericUpDown();
			this.blockBox = new System.Windows.Forms.CheckBox();
			this.blockWindowLabel = new System.Windows.Forms.Label();
			this.blockWindowBox = new System.Windows.Forms.TextBox();
			this.changeUserLabel = new System.Windows.Forms.Label();
			this.changeUserBox = new System.Windows.Forms.TextBox();
			this.escLabel = new System.Windows.Forms.Label();
			this.escComboBox = new System.Windows.Forms.ComboBox();
			this.enterLabel = new System.Windows.Forms.Label();
			this.enterComboBox = new System.Windows.Forms.ComboBox();
			this.processLogBox = new System.Windows.Forms.CheckBox();
			this.kioskBox = new System.Windows.Forms.CheckBox();
			this.nomenuBox = new System.Windows.Forms.CheckBox();
			this.autorunBox = new System.Windows.Forms.CheckBox();
			this.notFoundDeviceLabel = new System.Windows.Forms.Label();
			this.setupButton = new System.Windows.Forms.Button();
			this.exitButton = new System.Windows.Forms.Button();
			this.advOpsButton = new System.Windows.Forms.Button();
			this.connectionTimer = new System.Windows.Forms.Timer(this.components);
			this.topPanel.SuspendLayout();
			this.configSelectPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.tsdPictureBox)).BeginInit();
			this.serverConfigBox.SuspendLayout();
			this.advServerPropsPanel.SuspendLayout();
			this.simplePropsPanel.SuspendLayout();
			this.documentsFolderBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.syncOnlineBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.vibrateDeviceBox)).BeginInit();
			this.advPropsPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.delayConnectionBox)).BeginInit();
			this.SuspendLayout();
			//
			// topPanel: configuration, its description, terminal model
			//
			this.topPanel.Controls.Add(this.configLabel);
			this.topPanel.Controls.Add(this.chooseConfigComboBox);
			this.topPanel.Controls.Add(this.loadConfigCircle);
			this.topPanel.Controls.Add(this.configSelectPanel);
			this.topPanel.Controls.Add(this.presetLabel);
			this.topPanel.Controls.Add(this.presetsBox);
			this.topPanel.Controls.Add(this.loadPresetButton);
			this.topPanel.Controls.Add(this.tsdPictureBox);
			this.topPanel.Location = new System.Drawing.Point(0, 0);
			this.topPanel.Name = "topPanel";
			this.topPanel.Size = new System.Drawing.Size(760, 180);
			this.configLabel.Location = new System.Drawing.Point(12, 15);
			this.configLabel.Name = "configLabel";
			this.configLabel.Size = new System.Drawing.Size(120, 20);
			this.configLabel.Text = "Конфигурация:";
			this.chooseConfigComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.chooseConfigComboBox.Location = new System.Drawing.Point(135, 12);
			this.chooseConfigComboBox.Name = "chooseConfigComboBox";
			this.chooseConfigComboBox.Size = new System.Drawing.Size(440, 21);
			this.chooseConfigComboBox.SelectedIndexChanged += new System.EventHandler(this.chooseConfigComboBox_SelectedIndexChanged);
			this.loadConfigCircle.BackColor = System.Drawing.SystemColors.Info;
			this.loadConfigCircle.Location = new System.Drawing.Point(135, 40);
			this.loadConfigCircle.Name = "loadConfigCircle";
			this.loadConfigCircle.Size = new System.Drawing.Size(440, 20);
			this.loadConfigCircle.Text = "Загрузка конфигурации...";
			this.loadConfigCircle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.loadConfigCircle.Visible = false;
			this.configSelectPanel.Controls.Add(this.configAuthorCaption);
			this.configSelectPanel.Controls.Add(this.configAuthorLabel);
			this.configSelectPanel.Controls.Add(this.configDateCaption);
			this.configSelectPanel.Controls.Add(this.configDateLabel);
			this.configSelectPanel.Controls.Add(this.configDescrCaption);
			this.configSelectPanel.Controls.Add(this.configDescrLabel);
			this.configSelectPanel.Location = new System.Drawing.Point(12, 40);
			this.configSelectPanel.Name = "configSelectPanel";
			this.configSelectPanel.Size = new System.Drawing.Size(563, 90);
			this.configAuthorCaption.Location = new System.Drawing.Point(0, 5);
			this.configAuthorCaption.Size = new System.Drawing.Size(120, 20);
			this.configAuthorCaption.Text = "Автор:";
			this.configAuthorLabel.Location = new System.Drawing.Point(123, 5);
			this.configAuthorLabel.Name = "configAuthorLabel";
			this.configAuthorLabel.Size = new System.Drawing.Size(435, 20);
			this.configDateCaption.Location = new System.Drawing.Point(0, 27);
			this.configDateCaption.Size = new System.Drawing.Size(120, 20);
			this.configDateCaption.Text = "Дата изменения:";
			this.configDateLabel.Location = new System.Drawing.Point(123, 27);
			this.configDateLabel.Name = "configDateLabel";
			this.configDateLabel.Size = new System.Drawing.Size(435, 20);
			this.configDescrCaption.Location = new System.Drawing.Point(0, 49);
			this.configDescrCaption.Size = new System.Drawing.Size(120, 20);
			this.configDescrCaption.Text = "Описание:";
			this.configDescrLabel.Location = new System.Drawing.Point(123, 49);
			this.configDescrLabel.Name = "configDescrLabel";
			this.configDescrLabel.Size = new System.Drawing.Size(435, 38);
			this.presetLabel.Location = new System.Drawing.Point(12, 145);
			this.presetLabel.Name = "presetLabel";
			this.presetLabel.Size = new System.Drawing.Size(120, 20);
			this.presetLabel.Text = "Модель терминала:";
			this.presetsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.presetsBox.Location = new System.Drawing.Point(135, 142);
			this.presetsBox.Name = "presetsBox";
			this.presetsBox.Size = new System.Drawing.Size(320, 21);
			this.presetsBox.SelectedIndexChanged += new System.EventHandler(this.presetsBox_SelectedIndexChanged);
			this.loadPresetButton.Location = new System.Drawing.Point(465, 140);
			this.loadPresetButton.Name = "loadPresetButton";
			this.loadPresetButton.Size = new System.Drawing.Size(110, 25);
			this.loadPresetButton.Text = "Загрузить";
			this.loadPresetButton.Click += new System.EventHandler(this.loadPresetButton_Click);
			this.tsdPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.tsdPictureBox.Location = new System.Drawing.Point(620, 12);
			this.tsdPictureBox.Name = "tsdPictureBox";
			this.tsdPictureBox.Size = new System.Drawing.Size(120, 160);
			this.tsdPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			//
			// serverConfigBox: web service address (server configurations)
			//
			this.serverConfigBox.Controls.Add(this.webServiceUrlLabel);
			this.serverConfigBox.Controls.Add(this.webServiceUrlTextBox);
			this.serverConfigBox.Controls.Add(this.gzipBox);
			this.serverConfigBox.Controls.Add(this.msIpLabel);
			this.serverConfigBox.Controls.Add(this.msServerIpBox);
			this.serverConfigBox.Location = new System.Drawing.Point(12, 185);
			this.serverConfigBox.Name = "serverConfigBox";
			this.serverConfigBox.Size = new System.Drawing.Size(360, 110);
			this.serverConfigBox.Text = "Сервер";
			this.serverConfigBox.Visible = false;
			this.webServiceUrlLabel.Location = new System.Drawing.Point(8, 22);
			this.webServiceUrlLabel.Size = new System.Drawing.Size(80, 20);
			this.webServiceUrlLabel.Text = "Адрес:";
			this.webServiceUrlTextBox.Location = new System.Drawing.Point(90, 20);
			this.webServiceUrlTextBox.Name = "webServiceUrlTextBox";
			this.webServiceUrlTextBox.Size = new System.Drawing.Size(260, 20);
			this.gzipBox.Location = new System.Drawing.Point(90, 45);
			this.gzipBox.Name = "gzipBox";
			this.gzipBox.Size = new System.Drawing.Size(260, 20);
			this.gzipBox.Text = "Сжатие трафика (gzip)";
			this.msIpLabel.Location = new System.Drawing.Point(8, 75);
			this.msIpLabel.Name = "msIpLabel";
			this.msIpLabel.Size = new System.Drawing.Size(80, 20);
			this.msIpLabel.Text = "IP сервера:";
			this.msIpLabel.Visible = false;
			this.msServerIpBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.msServerIpBox.Location = new System.Drawing.Point(90, 72);
			this.msServerIpBox.Name = "msServerIpBox";
			this.msServerIpBox.Size = new System.Drawing.Size(260, 21);
			//
			// advServerPropsPanel: credentials and proxy
			//
			this.advServerPropsPanel.Controls.Add(this.userLabel);
			this.advServerPropsPanel.Controls.Add(this.userTextBox);
			this.advServerPropsPanel.Controls.Add(this.pswdLabel);
			this.advServerPropsPanel.Controls.Add(this.pswdTextBox);
			this.advServerPropsPanel.Controls.Add(this.domainLabel);
			this.advServerPropsPanel.Controls.Add(this.domainTextBox);
			this.advServerPropsPanel.Controls.Add(this.proxyLabel);
			this.advServerPropsPanel.Controls.Add(this.proxyTextBox);
			this.advServerPropsPanel.Location = new System.Drawing.Point(385, 185);
			this.advServerPropsPanel.Name = "advServerPropsPanel";
			this.advServerPropsPanel.Size = new System.Drawing.Size(360, 110);
			this.advServerPropsPanel.Visible = false;
			this.userLabel.Location = new System.Drawing.Point(0, 8);
			this.userLabel.Size = new System.Drawing.Size(100, 20);
			this.userLabel.Text = "Пользователь:";
			this.userTextBox.Location = new System.Drawing.Point(105, 5);
			this.userTextBox.Name = "userTextBox";
			this.userTextBox.Size = new System.Drawing.Size(250, 20);
			this.pswdLabel.Location = new System.Drawing.Point(0, 33);
			this.pswdLabel.Size = new System.Drawing.Size(100, 20);
			this.pswdLabel.Text = "Пароль:";
			this.pswdTextBox.Location = new System.Drawing.Point(105, 30);
			this.pswdTextBox.Name = "pswdTextBox";
			this.pswdTextBox.Size = new System.Drawing.Size(250, 20);
			this.pswdTextBox.UseSystemPasswordChar = true;
			this.domainLabel.Location = new System.Drawing.Point(0, 58);
			this.domainLabel.Size = new System.Drawing.Size(100, 20);
			this.domainLabel.Text = "Домен:";
			this.domainTextBox.Location = new System.Drawing.Point(105, 55);
			this.domainTextBox.Name = "domainTextBox";
			this.domainTextBox.Size = new System.Drawing.Size(250, 20);
			this.proxyLabel.Location = new System.Drawing.Point(0, 83);
			this.proxyLabel.Size = new System.Drawing.Size(100, 20);
			this.proxyLabel.Text = "Прокси:";
			this.proxyTextBox.Location = new System.Drawing.Point(105, 80);
			this.proxyTextBox.Name = "proxyTextBox";
			this.proxyTextBox.Size = new System.Drawing.Size(250, 20);
			//
			// simplePropsPanel: main client settings
			//
			this.simplePropsPanel.Controls.Add(this.versionLabel);
			this.simplePropsPanel.Controls.Add(this.versionBox);
			this.simplePropsPanel.Controls.Add(this.networkNameLabel);
			this.simplePropsPanel.Controls.Add(this.networkNameBox);
			this.simplePropsPanel.Controls.Add(this.documentsFolderBox);
			this.simplePropsPanel.Controls.Add(this.noOnlineSyncBox);
			this.simplePropsPanel.Controls.Add(this.syncOnlineBox);
			this.simplePropsPanel.Controls.Add(this.syncTimeBox);
			this.simplePropsPanel.Controls.Add(this.soundsBox);
			this.simplePropsPanel.Controls.Add(this.vibrateBox);
			this.simplePropsPanel.Controls.Add(this.vibrateDeviceBox);
			this.simplePropsPanel.Enabled = false;
			this.simplePropsPanel.Location = new System.Drawing.Point(12, 300);
			this.simplePropsPanel.Name = "simplePropsPanel";
			this.simplePropsPanel.Size = new System.Drawing.Size(360, 290);
			this.versionLabel.Location = new System.Drawing.Point(0, 8);
			this.versionLabel.Size = new System.Drawing.Size(100, 20);
			this.versionLabel.Text = "ОС терминала:";
			this.versionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.versionBox.Items.AddRange(new object[] { "Windows Mobile 5/6", "Windows Mobile 6.5", "WinCE" });
			this.versionBox.Location = new System.Drawing.Point(105, 5);
			this.versionBox.Name = "versionBox";
			this.versionBox.Size = new System.Drawing.Size(250, 21);
			this.versionBox.SelectedIndexChanged += new System.EventHandler(this.versionBox_SelectedIndexChanged);
			this.networkNameLabel.Location = new System.Drawing.Point(0, 35);
			this.networkNameLabel.Size = new System.Drawing.Size(100, 20);
			this.networkNameLabel.Text = "Сетевое имя:";
			this.networkNameBox.Location = new System.Drawing.Point(105, 32);
			this.networkNameBox.Name = "networkNameBox";
			this.networkNameBox.Size = new System.Drawing.Size(250, 20);
			this.documentsFolderBox.Controls.Add(this.defaultPathButton);
			this.documentsFolderBox.Controls.Add(this.modPathButton);
			this.documentsFolderBox.Controls.Add(this.whdocsBox);
			this.documentsFolderBox.Location = new System.Drawing.Point(0, 60);
			this.documentsFolderBox.Name = "documentsFolderBox";
			this.documentsFolderBox.Size = new System.Drawing.Size(355, 95);
			this.documentsFolderBox.Text = "Папка документов на терминале";
			this.defaultPathButton.Checked = true;
			this.defaultPathButton.Location = new System.Drawing.Point(8, 18);
			this.defaultPathButton.Name = "defaultPathButton";
			this.defaultPathButton.Size = new System.Drawing.Size(330, 20);
			this.defaultPathButton.TabStop = true;
			this.defaultPathButton.Text = "По умолчанию (папка программы)";
			this.defaultPathButton.CheckedChanged += new System.EventHandler(this.defaultPathButton_CheckedChanged);
			this.modPathButton.Location = new System.Drawing.Point(8, 40);
			this.modPathButton.Name = "modPathButton";
			this.modPathButton.Size = new System.Drawing.Size(330, 20);
			this.modPathButton.Text = "Указанная папка:";
			this.whdocsBox.Enabled = false;
			this.whdocsBox.Location = new System.Drawing.Point(26, 63);
			this.whdocsBox.Name = "whdocsBox";
			this.whdocsBox.Size = new System.Drawing.Size(318, 21);
			this.noOnlineSyncBox.Location = new System.Drawing.Point(0, 165);
			this.noOnlineSyncBox.Name = "noOnlineSyncBox";
			this.noOnlineSyncBox.Size = new System.Drawing.Size(240, 20);
			this.noOnlineSyncBox.Text = "Без онлайн-обмена; интервал, сек:";
			this.noOnlineSyncBox.CheckedChanged += new System.EventHandler(this.noOnlineSyncBox_CheckedChanged);
			this.syncOnlineBox.Location = new System.Drawing.Point(255, 165);
			this.syncOnlineBox.Maximum = new decimal(new int[] { 86400, 0, 0, 0 });
			this.syncOnlineBox.Name = "syncOnlineBox";
			this.syncOnlineBox.Size = new System.Drawing.Size(100, 20);
			this.syncOnlineBox.Value = new decimal(new int[] { 60, 0, 0, 0 });
			this.syncTimeBox.Location = new System.Drawing.Point(0, 192);
			this.syncTimeBox.Name = "syncTimeBox";
			this.syncTimeBox.Size = new System.Drawing.Size(350, 20);
			this.syncTimeBox.Text = "Синхронизировать время с сервером";
			this.soundsBox.Location = new System.Drawing.Point(0, 217);
			this.soundsBox.Name = "soundsBox";
			this.soundsBox.Size = new System.Drawing.Size(350, 20);
			this.soundsBox.Text = "Звуковые сигналы";
			this.vibrateBox.Location = new System.Drawing.Point(0, 242);
			this.vibrateBox.Name = "vibrateBox";
			this.vibrateBox.Size = new System.Drawing.Size(240, 20);
			this.vibrateBox.Text = "Вибрация, число сигналов:";
			this.vibrateBox.CheckedChanged += new System.EventHandler(this.vibrateBox_CheckedChanged);
			this.vibrateDeviceBox.Enabled = false;
			this.vibrateDeviceBox.Location = new System.Drawing.Point(255, 242);
			this.vibrateDeviceBox.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
			this.vibrateDeviceBox.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.vibrateDeviceBox.Name = "vibrateDeviceBox";
			this.vibrateDeviceBox.Size = new System.Drawing.Size(100, 20);
			this.vibrateDeviceBox.Value = new decimal(new int[] { 1, 0, 0, 0 });
			//
			// advPropsPanel: advanced client settings
			//
			this.advPropsPanel.Controls.Add(this.checkConnectionLabel);
			this.advPropsPanel.Controls.Add(this.checkConnectionBox);
			this.advPropsPanel.Controls.Add(this.delayConnectionLabel);
			this.advPropsPanel.Controls.Add(this.delayConnectionBox);
			this.advPropsPanel.Controls.Add(this.blockBox);
			this.advPropsPanel.Controls.Add(this.blockWindowLabel);
			this.advPropsPanel.Controls.Add(this.blockWindowBox);
			this.advPropsPanel.Controls.Add(this.changeUserLabel);
			this.advPropsPanel.Controls.Add(this.changeUserBox);
			this.advPropsPanel.Controls.Add(this.escLabel);
			this.advPropsPanel.Controls.Add(this.escComboBox);
			this.advPropsPanel.Controls.Add(this.enterLabel);
			this.advPropsPanel.Controls.Add(this.enterComboBox);
			this.advPropsPanel.Controls.Add(this.processLogBox);
			this.advPropsPanel.Controls.Add(this.kioskBox);
			this.advPropsPanel.Controls.Add(this.nomenuBox);
			this.advPropsPanel.Controls.Add(this.autorunBox);
			this.advPropsPanel.Enabled = false;
			this.advPropsPanel.Location = new System.Drawing.Point(385, 300);
			this.advPropsPanel.Name = "advPropsPanel";
			this.advPropsPanel.Size = new System.Drawing.Size(360, 290);
			this.checkConnectionLabel.Location = new System.Drawing.Point(0, 8);
			this.checkConnectionLabel.Size = new System.Drawing.Size(230, 20);
			this.checkConnectionLabel.Text = "Проверка связи, сек:";
			this.checkConnectionBox.Location = new System.Drawing.Point(235, 5);
			this.checkConnectionBox.Name = "checkConnectionBox";
			this.checkConnectionBox.Size = new System.Drawing.Size(120, 20);
			this.checkConnectionBox.Text = "30";
			this.delayConnectionLabel.Location = new System.Drawing.Point(0, 33);
			this.delayConnectionLabel.Size = new System.Drawing.Size(230, 20);
			this.delayConnectionLabel.Text = "Задержка первой проверки, сек:";
			this.delayConnectionBox.Location = new System.Drawing.Point(235, 30);
			this.delayConnectionBox.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
			this.delayConnectionBox.Name = "delayConnectionBox";
			this.delayConnectionBox.Size = new System.Drawing.Size(120, 20);
			this.blockBox.Location = new System.Drawing.Point(0, 58);
			this.blockBox.Name = "blockBox";
			this.blockBox.Size = new System.Drawing.Size(355, 20);
			this.blockBox.Text = "Блокировать окна Windows";
			this.blockWindowLabel.Location = new System.Drawing.Point(0, 85);
			this.blockWindowLabel.Size = new System.Drawing.Size(230, 20);
			this.blockWindowLabel.Text = "Клавиша разблокировки:";
			this.blockWindowBox.Location = new System.Drawing.Point(235, 82);
			this.blockWindowBox.Name = "blockWindowBox";
			this.blockWindowBox.Size = new System.Drawing.Size(120, 20);
			this.changeUserLabel.Location = new System.Drawing.Point(0, 110);
			this.changeUserLabel.Size = new System.Drawing.Size(230, 20);
			this.changeUserLabel.Text = "Клавиша смены пользователя:";
			this.changeUserBox.Location = new System.Drawing.Point(235, 107);
			this.changeUserBox.Name = "changeUserBox";
			this.changeUserBox.Size = new System.Drawing.Size(120, 20);
			this.escLabel.Location = new System.Drawing.Point(0, 135);
			this.escLabel.Size = new System.Drawing.Size(230, 20);
			this.escLabel.Text = "Клавиша Escape:";
			this.escComboBox.Items.AddRange(new object[] { "", "Escape", "F1", "F2", "F3", "F4", "Back" });
			this.escComboBox.Location = new System.Drawing.Point(235, 132);
			this.escComboBox.Name = "escComboBox";
			this.escComboBox.Size = new System.Drawing.Size(120, 21);
			this.enterLabel.Location = new System.Drawing.Point(0, 160);
			this.enterLabel.Size = new System.Drawing.Size(230, 20);
			this.enterLabel.Text = "Клавиша Enter:";
			this.enterComboBox.Items.AddRange(new object[] { "", "Return", "Enter", "F5", "F6", "Space" });
			this.enterComboBox.Location = new System.Drawing.Point(235, 157);
			this.enterComboBox.Name = "enterComboBox";
			this.enterComboBox.Size = new System.Drawing.Size(120, 21);
			this.processLogBox.Location = new System.Drawing.Point(0, 187);
			this.processLogBox.Name = "processLogBox";
			this.processLogBox.Size = new System.Drawing.Size(355, 20);
			this.processLogBox.Text = "Вести журнал работы";
			this.kioskBox.Location = new System.Drawing.Point(0, 212);
			this.kioskBox.Name = "kioskBox";
			this.kioskBox.Size = new System.Drawing.Size(355, 20);
			this.kioskBox.Text = "Режим киоска";
			this.nomenuBox.Location = new System.Drawing.Point(0, 237);
			this.nomenuBox.Name = "nomenuBox";
			this.nomenuBox.Size = new System.Drawing.Size(355, 20);
			this.nomenuBox.Text = "Без главного меню";
			this.autorunBox.Location = new System.Drawing.Point(0, 262);
			this.autorunBox.Name = "autorunBox";
			this.autorunBox.Size = new System.Drawing.Size(355, 20);
			this.autorunBox.Text = "Автозапуск клиента";
			//
			// bottom: device state and buttons
			//
			this.notFoundDeviceLabel.ForeColor = System.Drawing.Color.Red;
			this.notFoundDeviceLabel.Location = new System.Drawing.Point(12, 607);
			this.notFoundDeviceLabel.Name = "notFoundDeviceLabel";
			this.notFoundDeviceLabel.Size = new System.Drawing.Size(360, 20);
			this.notFoundDeviceLabel.Text = "Терминал не подключен";
			this.advOpsButton.Enabled = false;
			this.advOpsButton.Location = new System.Drawing.Point(385, 602);
			this.advOpsButton.Name = "advOpsButton";
			this.advOpsButton.Size = new System.Drawing.Size(110, 28);
			this.advOpsButton.Text = "Дополнительно";
			this.advOpsButton.Click += new System.EventHandler(this.advOpsButton_Click);
			this.setupButton.Enabled = false;
			this.setupButton.Location = new System.Drawing.Point(510, 602);
			this.setupButton.Name = "setupButton";
			this.setupButton.Size = new System.Drawing.Size(110, 28);
			this.setupButton.Text = "Установить";
			this.setupButton.Click += new System.EventHandler(this.setupButton_Click);
			this.exitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.exitButton.Location = new System.Drawing.Point(635, 602);
			this.exitButton.Name = "exitButton";
			this.exitButton.Size = new System.Drawing.Size(110, 28);
			this.exitButton.Text = "Закрыть";
			this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
			//
			// connectionTimer: polls the terminal connection
			//
			this.connectionTimer.Interval = 1000;
			this.connectionTimer.Tick += new System.EventHandler(this.connectionTimer_Tick);
			//
			// MainForm
			//
			this.CancelButton = this.exitButton;
			this.ClientSize = new System.Drawing.Size(760, 642);
			this.Controls.Add(this.topPanel);
			this.Controls.Add(this.serverConfigBox);
			this.Controls.Add(this.advServerPropsPanel);
			this.Controls.Add(this.simplePropsPanel);
			this.Controls.Add(this.advPropsPanel);
			this.Controls.Add(this.notFoundDeviceLabel);
			this.Controls.Add(this.advOpsButton);
			this.Controls.Add(this.setupButton);
			this.Controls.Add(this.exitButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Установка клиента на терминал";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.topPanel.ResumeLayout(false);
			this.configSelectPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.tsdPictureBox)).EndInit();
			this.serverConfigBox.ResumeLayout(false);
			this.serverConfigBox.PerformLayout();
			this.advServerPropsPanel.ResumeLayout(false);
			this.advServerPropsPanel.PerformLayout();
			this.simplePropsPanel.ResumeLayout(false);
			this.simplePropsPanel.PerformLayout();
			this.documentsFolderBox.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.syncOnlineBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.vibrateDeviceBox)).EndInit();
			this.advPropsPanel.ResumeLayout(false);
			this.advPropsPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.delayConnectionBox)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		#region Controls
		private System.Windows.Forms.Panel topPanel;
		private System.Windows.Forms.Label configLabel;
		private System.Windows.Forms.ComboBox chooseConfigComboBox;
		private System.Windows.Forms.Label loadConfigCircle;
		private System.Windows.Forms.Panel configSelectPanel;
		private System.Windows.Forms.Label configAuthorCaption;
		private System.Windows.Forms.Label configAuthorLabel;
		private System.Windows.Forms.Label configDateCaption;
		private System.Windows.Forms.Label configDateLabel;
		private System.Windows.Forms.Label configDescrCaption;
		private System.Windows.Forms.Label configDescrLabel;
		private System.Windows.Forms.Label presetLabel;
		private System.Windows.Forms.ComboBox presetsBox;
		private System.Windows.Forms.Button loadPresetButton;
		private System.Windows.Forms.PictureBox tsdPictureBox;
		private System.Windows.Forms.GroupBox serverConfigBox;
		private System.Windows.Forms.Label webServiceUrlLabel;
		private System.Windows.Forms.TextBox webServiceUrlTextBox;
		private System.Windows.Forms.CheckBox gzipBox;
		private System.Windows.Forms.Label msIpLabel;
		private System.Windows.Forms.ComboBox msServerIpBox;
		private System.Windows.Forms.Panel advServerPropsPanel;
		private System.Windows.Forms.Label userLabel;
		private System.Windows.Forms.TextBox userTextBox;
		private System.Windows.Forms.Label pswdLabel;
		private System.Windows.Forms.TextBox pswdTextBox;
		private System.Windows.Forms.Label domainLabel;
		private System.Windows.Forms.TextBox domainTextBox;
		private System.Windows.Forms.Label proxyLabel;
		private System.Windows.Forms.TextBox proxyTextBox;
		private System.Windows.Forms.Panel simplePropsPanel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.ComboBox versionBox;
		private System.Windows.Forms.Label networkNameLabel;
		private System.Windows.Forms.TextBox networkNameBox;
		private System.Windows.Forms.GroupBox documentsFolderBox;
		private System.Windows.Forms.RadioButton defaultPathButton;
		private System.Windows.Forms.RadioButton modPathButton;
		private System.Windows.Forms.ComboBox whdocsBox;
		private System.Windows.Forms.CheckBox noOnlineSyncBox;
		private System.Windows.Forms.NumericUpDown syncOnlineBox;
		private System.Windows.Forms.CheckBox syncTimeBox;
		private System.Windows.Forms.CheckBox soundsBox;
		private System.Windows.Forms.CheckBox vibrateBox;
		private System.Windows.Forms.NumericUpDown vibrateDeviceBox;
		private System.Windows.Forms.Panel advPropsPanel;
		private System.Windows.Forms.Label checkConnectionLabel;
		private System.Windows.Forms.TextBox checkConnectionBox;
		private System.Windows.Forms.Label delayConnectionLabel;
		private System.Windows.Forms.NumericUpDown delayConnectionBox;
		private System.Windows.Forms.CheckBox blockBox;
		private System.Windows.Forms.Label blockWindowLabel;
		private System.Windows.Forms.TextBox blockWindowBox;
		private System.Windows.Forms.Label changeUserLabel;
		private System.Windows.Forms.TextBox changeUserBox;
		private System.Windows.Forms.Label escLabel;
		private System.Windows.Forms.ComboBox escComboBox;
		private System.Windows.Forms.Label enterLabel;
		private System.Windows.Forms.ComboBox enterComboBox;
		private System.Windows.Forms.CheckBox processLogBox;
		private System.Windows.Forms.CheckBox kioskBox;
		private System.Windows.Forms.CheckBox nomenuBox;
		private System.Windows.Forms.CheckBox autorunBox;
		private System.Windows.Forms.Label notFoundDeviceLabel;
		private System.Windows.Forms.Button setupButton;
		private System.Windows.Forms.Button exitButton;
		private System.Windows.Forms.Button advOpsButton;
		private System.Windows.Forms.Timer connectionTimer;
		#endregion
	}
}
