/*
 * Sends ASTM query and result messages, or raw text, for a range of order ids over a socket or
 * serial connection, and logs all traffic in a text box. Query and result files are parsed into
 * storages, and their id fields are overwritten for each id before they are queued to the ASTM
 * link handler. The handler's link-level output returns through SendToDevice and
 * WriteDataToConnector to the connector that m_ConnectorType names, and received bytes are fed
 * back into it. A worker loop steps m_outputState once per delay, while the sent and received
 * callbacks, run on the UI thread, move it between query and result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using xEngine.Connector.ClientSerial;
using xEngine.Connector.ClientSocket;
using xEngine.Framework;
using xWidgets;

namespace EmulInstAstm
{
	public class InstAstmEmul :
		Form,
		IClientSerialCallback,
		IAstm1381Callback,
		IClientSocketCallback,
		IProvideLoggerContext
	{
		/// <summary>
		/// Selects the connector that link-layer writes go to; with None, neither write branch in
		/// WriteDataToConnector matches.
		/// </summary>
		private enum eConnectorType
		{
			None,
			Socket,
			Serial
		}

		private Logger m_log;
		eConnectorType m_ConnectorType = eConnectorType.None;
		/// <summary>
		/// Maps a raw handler's display name to the function that builds and writes a raw result;
		/// the keys fill cb_RawHandler, and the combo text picks the entry.
		/// </summary>
		Dictionary<string, Func<object>> m_RawFuncs = new Dictionary<string, Func<object>>();

		/// <summary>
		/// Gets received bytes through HandleNewData and calls back through IAstm1381Callback to
		/// send frames and control characters and to report finished messages.
		/// </summary>
		xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
		List<string> m_QueryfileLines = new List<string>();
		List<string> m_ResultfileLines = new List<string>();

		string m_QueryData = string.Empty;
		/// <summary>
		/// Parsed query file. The specimen id in the starting range of its first query is
		/// overwritten in place for each order id.
		/// </summary>
		xAstmStorage m_QueryStorage;
		PacketBuffer m_pbQuery;

		/// <summary>
		/// Whole text of the result file; in Raw mode it is not parsed, and StatusPlus splices the
		/// order id into it.
		/// </summary>
		string m_ResultData = string.Empty;
		xAstmStorage m_ResultStorage;
		PacketBuffer m_pbResult;

		/// <summary>
		/// Order id now being sent; empty makes the next None step start again at the start id.
		/// </summary>
		private string m_LastOrderId = string.Empty;
		ThreadProcImpl m_output;
		/// <summary>
		/// Send state, written both by the worker loop and by the ASTM callbacks that run through
		/// InvokeIfRequired.
		/// </summary>
		eOutState m_outputState = eOutState.None;
		/// <summary>
		/// Gate for the worker loop: Start sets it and it drops after the end id, so the loop idles
		/// in between runs.
		/// </summary>
		bool m_ThreadRun;

		bool connected;
		const string serial_notConnect = "Serial Data - Not Connected";
		const string serial_Connected = "Serial Data - Connected";
		const string serial_Closed = "Serial Data - Closed";
		private ClientSerial m_clientSerial = null;
		private xParamDictionary m_params = new xParamDictionary();
		/// <summary>
		/// Offered baud rates; Shown selects index 4, "9600", as the default.
		/// </summary>
		public string[] baudRates = new string[]
		{
			"600",
			"1200",
			"2400",
			"4800",
			"9600",
			"19200",
			"38400",
			"57600",
			"115200",
			"230400"
		};
		public string[] flowControl = new string[]
		{
			"none",
			"xon-xoff",
			"rts",
			"rts-xon-xoff"
		};
		public ClientSocket m_ClientSocket;
		bool m_connected;
		/// <summary>
		/// Wait in ms between worker loop steps; Start replaces it with the delay field's value.
		/// </summary>
		int waitTime = 5;

		/// <summary>
		/// Socket settings; the connect handler overwrites host and port from the text boxes before
		/// building ClientSocketParams.
		/// </summary>
		public xParamDictionary m_ClientParms = new xParamDictionary
		{
			{ "host_name", "" },
			{ "port_number", "0" },
			{ "connect_try_count", "3" },
			{ "connect_try_wait", "5" },
			{ "connect_timeout", "5" },
			{ "dns_timeout", "5" }
		};
		#region Form Setup
		private System.ComponentModel.IContainer components = null;
		private Label label1;
		private GroupBox groupBox1;
		private RadioButton rb_ClientSerial;
		private RadioButton rb_ClientSocket;
		private GroupBox gb_SocketParams;
		private Button btn_SocketConnect;
		private TextBox tb_Port;
		private TextBox tb_URL;
		private Label label3;
		private Label label2;
		private GroupBox gb_SerialData;
		private Button btn_Disconnect;
		private Label lbl_ComErrors;
		private Button btn_Connect;
		private ComboBox cb_FlowControl;
		private ComboBox cb_Parity;
		private ComboBox cb_StopBits;
		private ComboBox cb_DataBits;
		private ComboBox cb_Baud;
		private ComboBox cb_Port;
		private Label label6;
		private Label label5;
		private Label label4;
		private Label label7;
		private Label label8;
		private Label label9;
		private GroupBox gb_AstmParams;
		private Button btn_ResultBrowse;
		private Button btn_QueryBrowse;
		private Button btn_Start;
		private TextBox tb_EndId;
		private TextBox tb_StartId;
		private RadioButton rb_QueryThenResult;
		private RadioButton rb_ResultsOnly;
		private RadioButton rb_QueryOnly;
		private Label label13;
		private Label label12;
		private TextBox tb_ResultFile;
		private TextBox tb_QueryFile;
		private Label label11;
		private Label label10;
		private Label lbl_SocketStatus;
		private Button btn_SocketDisconnect;
		private ErrorProvider err;
		private RichTextBox rtb_Output;
		private numericTextBox ntb_Delay;
		private Label label14;
		private Label label16;
		private Label label15;
		private numericTextBox ntb_SidField;
		private ComboBox cb_SidSegment;
		private GroupBox groupBox2;
		private RadioButton rb_HL7;
		private RadioButton rb_ASTM;
		private TextBox tb_CurrentOrderId;
		private Label label17;
		private ComboBox cb_RawHandler;
		private RadioButton rb_Raw;

		public InstAstmEmul()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds every control and wires its events. The serial, socket and ASTM groups share the
		/// area beside the connection box, and Shown and the radio handlers decide which one is
		/// visible.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.rb_ClientSerial = new System.Windows.Forms.RadioButton();
			this.rb_ClientSocket = new System.Windows.Forms.RadioButton();
			this.gb_SocketParams = new System.Windows.Forms.GroupBox();
			this.btn_SocketDisconnect = new System.Windows.Forms.Button();
			this.lbl_SocketStatus = new System.Windows.Forms.Label();
			this.btn_SocketConnect = new System.Windows.Forms.Button();
			this.tb_Port = new System.Windows.Forms.TextBox();
			this.tb_URL = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.gb_SerialData = new System.Windows.Forms.GroupBox();
			this.btn_Disconnect = new System.Windows.Forms.Button();
			this.lbl_ComErrors = new System.Windows.Forms.Label();
			this.btn_Connect = new System.Windows.Forms.Button();
			this.cb_FlowControl = new System.Windows.Forms.ComboBox();
			this.cb_Parity = new System.Windows.Forms.ComboBox();
			this.cb_StopBits = new System.Windows.Forms.ComboBox();
			this.cb_DataBits = new System.Windows.Forms.ComboBox();
			this.cb_Baud = new System.Windows.Forms.ComboBox();
			this.cb_Port = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.gb_AstmParams = new System.Windows.Forms.GroupBox();
			this.label16 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.cb_SidSegment = new System.Windows.Forms.ComboBox();
			this.label14 = new System.Windows.Forms.Label();
			this.btn_ResultBrowse = new System.Windows.Forms.Button();
			this.btn_QueryBrowse = new System.Windows.Forms.Button();
			this.btn_Start = new System.Windows.Forms.Button();
			this.tb_EndId = new System.Windows.Forms.TextBox();
			this.tb_StartId = new System.Windows.Forms.TextBox();
			this.rb_QueryThenResult = new System.Windows.Forms.RadioButton();
			this.rb_ResultsOnly = new System.Windows.Forms.RadioButton();
			this.rb_QueryOnly = new System.Windows.Forms.RadioButton();
			this.label13 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.tb_ResultFile = new System.Windows.Forms.TextBox();
			this.tb_QueryFile = new System.Windows.Forms.TextBox();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.err = new System.Windows.Forms.ErrorProvider(this.components);
			this.rtb_Output = new System.Windows.Forms.RichTextBox();
			this.ntb_SidField = new xWidgets.numericTextBox();
			this.ntb_Delay = new xWidgets.numericTextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.rb_ASTM = new System.Windows.Forms.RadioButton();
			this.rb_HL7 = new System.Windows.Forms.RadioButton();
			this.label17 = new System.Windows.Forms.Label();
			this.tb_CurrentOrderId = new System.Windows.Forms.TextBox();
			this.rb_Raw = new System.Windows.Forms.RadioButton();
			this.cb_RawHandler = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.gb_SocketParams.SuspendLayout();
			this.gb_SerialData.SuspendLayout();
			this.gb_AstmParams.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.err)).BeginInit();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();

			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(104, 63);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(0, 13);
			this.label1.TabIndex = 0;

			this.groupBox1.Controls.Add(this.groupBox2);
			this.groupBox1.Controls.Add(this.rb_ClientSerial);
			this.groupBox1.Controls.Add(this.rb_ClientSocket);
			this.groupBox1.Location = new System.Drawing.Point(12, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(261, 256);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Connection Type";

			this.rb_ClientSerial.AutoSize = true;
			this.rb_ClientSerial.Location = new System.Drawing.Point(151, 25);
			this.rb_ClientSerial.Name = "rb_ClientSerial";
			this.rb_ClientSerial.Size = new System.Drawing.Size(80, 17);
			this.rb_ClientSerial.TabIndex = 1;
			this.rb_ClientSerial.TabStop = true;
			this.rb_ClientSerial.Text = "Client Serial";
			this.rb_ClientSerial.UseVisualStyleBackColor = true;
			this.rb_ClientSerial.CheckedChanged += new System.EventHandler(this.rb_ClientSerial_CheckedChanged);

			this.rb_ClientSocket.AutoSize = true;
			this.rb_ClientSocket.Location = new System.Drawing.Point(30, 25);
			this.rb_ClientSocket.Name = "rb_ClientSocket";
			this.rb_ClientSocket.Size = new System.Drawing.Size(88, 17);
			this.rb_ClientSocket.TabIndex = 0;
			this.rb_ClientSocket.TabStop = true;
			this.rb_ClientSocket.Text = "Client Socket";
			this.rb_ClientSocket.UseVisualStyleBackColor = true;
			this.rb_ClientSocket.CheckedChanged += new System.EventHandler(this.rb_ClientSocket_CheckedChanged);

			this.gb_SocketParams.Controls.Add(this.btn_SocketDisconnect);
			this.gb_SocketParams.Controls.Add(this.lbl_SocketStatus);
			this.gb_SocketParams.Controls.Add(this.btn_SocketConnect);
			this.gb_SocketParams.Controls.Add(this.tb_Port);
			this.gb_SocketParams.Controls.Add(this.tb_URL);
			this.gb_SocketParams.Controls.Add(this.label3);
			this.gb_SocketParams.Controls.Add(this.label2);
			this.gb_SocketParams.Location = new System.Drawing.Point(290, 45);
			this.gb_SocketParams.Name = "gb_SocketParams";
			this.gb_SocketParams.Size = new System.Drawing.Size(352, 224);
			this.gb_SocketParams.TabIndex = 2;
			this.gb_SocketParams.TabStop = false;
			this.gb_SocketParams.Text = "Socket Parameters";

			this.btn_SocketDisconnect.Location = new System.Drawing.Point(6, 172);
			this.btn_SocketDisconnect.Name = "btn_SocketDisconnect";
			this.btn_SocketDisconnect.Size = new System.Drawing.Size(75, 23);
			this.btn_SocketDisconnect.TabIndex = 6;
			this.btn_SocketDisconnect.Text = "Disconnect";
			this.btn_SocketDisconnect.UseVisualStyleBackColor = true;
			this.btn_SocketDisconnect.Click += new System.EventHandler(this.btn_SocketDisconnect_Click);

			this.lbl_SocketStatus.AutoSize = true;
			this.lbl_SocketStatus.Location = new System.Drawing.Point(15, 30);
			this.lbl_SocketStatus.Name = "lbl_SocketStatus";
			this.lbl_SocketStatus.Size = new System.Drawing.Size(74, 13);
			this.lbl_SocketStatus.TabIndex = 5;
			this.lbl_SocketStatus.Text = "Socket Status";

			this.btn_SocketConnect.Location = new System.Drawing.Point(273, 172);
			this.btn_SocketConnect.Name = "btn_SocketConnect";
			this.btn_SocketConnect.Size = new System.Drawing.Size(75, 23);
			this.btn_SocketConnect.TabIndex = 4;
			this.btn_SocketConnect.Text = "Connect";
			this.btn_SocketConnect.UseVisualStyleBackColor = true;
			this.btn_SocketConnect.Click += new System.EventHandler(this.btn_SocketConnect_Click);

			this.tb_Port.Location = new System.Drawing.Point(101, 85);
			this.tb_Port.Name = "tb_Port";
			this.tb_Port.Size = new System.Drawing.Size(100, 20);
			this.tb_Port.TabIndex = 3;

			this.tb_URL.Location = new System.Drawing.Point(101, 54);
			this.tb_URL.Name = "tb_URL";
			this.tb_URL.Size = new System.Drawing.Size(212, 20);
			this.tb_URL.TabIndex = 2;

			this.label3.AutoSize = true;
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new System.Drawing.Point(14, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(30, 13);
			this.label3.TabIndex = 1;
			this.label3.Text = "Port";

			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new System.Drawing.Point(14, 57);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(50, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "IP/URL";

			this.gb_SerialData.Controls.Add(this.btn_Disconnect);
			this.gb_SerialData.Controls.Add(this.lbl_ComErrors);
			this.gb_SerialData.Controls.Add(this.btn_Connect);
			this.gb_SerialData.Controls.Add(this.cb_FlowControl);
			this.gb_SerialData.Controls.Add(this.cb_Parity);
			this.gb_SerialData.Controls.Add(this.cb_StopBits);
			this.gb_SerialData.Controls.Add(this.cb_DataBits);
			this.gb_SerialData.Controls.Add(this.cb_Baud);
			this.gb_SerialData.Controls.Add(this.cb_Port);
			this.gb_SerialData.Controls.Add(this.label6);
			this.gb_SerialData.Controls.Add(this.label5);
			this.gb_SerialData.Controls.Add(this.label4);
			this.gb_SerialData.Controls.Add(this.label7);
			this.gb_SerialData.Controls.Add(this.label8);
			this.gb_SerialData.Controls.Add(this.label9);
			this.gb_SerialData.Location = new System.Drawing.Point(290, 15);
			this.gb_SerialData.Name = "gb_SerialData";
			this.gb_SerialData.Size = new System.Drawing.Size(252, 21);
			this.gb_SerialData.TabIndex = 3;
			this.gb_SerialData.TabStop = false;
			this.gb_SerialData.Text = "SerialParameterd";

			this.btn_Disconnect.Enabled = false;
			this.btn_Disconnect.Location = new System.Drawing.Point(128, 231);
			this.btn_Disconnect.Name = "btn_Disconnect";
			this.btn_Disconnect.Size = new System.Drawing.Size(75, 23);
			this.btn_Disconnect.TabIndex = 7;
			this.btn_Disconnect.Text = "Disconnect";
			this.btn_Disconnect.UseVisualStyleBackColor = true;
			this.btn_Disconnect.Click += new System.EventHandler(this.btn_SerialDisconnect_Click);

			this.lbl_ComErrors.AutoSize = true;
			this.lbl_ComErrors.Location = new System.Drawing.Point(7, 25);
			this.lbl_ComErrors.Name = "lbl_ComErrors";
			this.lbl_ComErrors.Size = new System.Drawing.Size(69, 13);
			this.lbl_ComErrors.TabIndex = 5;
			this.lbl_ComErrors.Text = "ConnectError";

			this.btn_Connect.Location = new System.Drawing.Point(10, 231);
			this.btn_Connect.Name = "btn_Connect";
			this.btn_Connect.Size = new System.Drawing.Size(75, 23);
			this.btn_Connect.TabIndex = 5;
			this.btn_Connect.Text = "Connect";
			this.btn_Connect.UseVisualStyleBackColor = true;
			this.btn_Connect.Click += new System.EventHandler(this.btn_SerialConnect_Click);

			this.cb_FlowControl.FormattingEnabled = true;
			this.cb_FlowControl.Location = new System.Drawing.Point(82, 186);
			this.cb_FlowControl.Name = "cb_FlowControl";
			this.cb_FlowControl.Size = new System.Drawing.Size(121, 21);
			this.cb_FlowControl.TabIndex = 3;

			this.cb_Parity.FormattingEnabled = true;
			this.cb_Parity.Location = new System.Drawing.Point(82, 159);
			this.cb_Parity.Name = "cb_Parity";
			this.cb_Parity.Size = new System.Drawing.Size(121, 21);
			this.cb_Parity.TabIndex = 2;

			this.cb_StopBits.FormattingEnabled = true;
			this.cb_StopBits.Location = new System.Drawing.Point(82, 132);
			this.cb_StopBits.Name = "cb_StopBits";
			this.cb_StopBits.Size = new System.Drawing.Size(121, 21);
			this.cb_StopBits.TabIndex = 2;

			this.cb_DataBits.FormattingEnabled = true;
			this.cb_DataBits.Location = new System.Drawing.Point(82, 105);
			this.cb_DataBits.Name = "cb_DataBits";
			this.cb_DataBits.Size = new System.Drawing.Size(121, 21);
			this.cb_DataBits.TabIndex = 2;

			this.cb_Baud.FormattingEnabled = true;
			this.cb_Baud.Location = new System.Drawing.Point(82, 78);
			this.cb_Baud.Name = "cb_Baud";
			this.cb_Baud.Size = new System.Drawing.Size(121, 21);
			this.cb_Baud.TabIndex = 2;

			this.cb_Port.FormattingEnabled = true;
			this.cb_Port.Location = new System.Drawing.Point(82, 51);
			this.cb_Port.Name = "cb_Port";
			this.cb_Port.Size = new System.Drawing.Size(121, 21);
			this.cb_Port.TabIndex = 1;

			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(6, 189);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(65, 13);
			this.label6.TabIndex = 6;
			this.label6.Text = "Flow Control";

			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(7, 162);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(33, 13);
			this.label5.TabIndex = 5;
			this.label5.Text = "Parity";

			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(7, 135);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(49, 13);
			this.label4.TabIndex = 4;
			this.label4.Text = "Stop Bits";

			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(6, 108);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(50, 13);
			this.label7.TabIndex = 3;
			this.label7.Text = "Data Bits";

			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(6, 81);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(58, 13);
			this.label8.TabIndex = 2;
			this.label8.Text = "Baud Rate";

			this.label9.AutoSize = true;
			this.label9.Location = new System.Drawing.Point(6, 54);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(50, 13);
			this.label9.TabIndex = 1;
			this.label9.Text = "Com Port";

			this.gb_AstmParams.Controls.Add(this.tb_CurrentOrderId);
			this.gb_AstmParams.Controls.Add(this.label17);
			this.gb_AstmParams.Controls.Add(this.label16);
			this.gb_AstmParams.Controls.Add(this.label15);
			this.gb_AstmParams.Controls.Add(this.ntb_SidField);
			this.gb_AstmParams.Controls.Add(this.cb_SidSegment);
			this.gb_AstmParams.Controls.Add(this.ntb_Delay);
			this.gb_AstmParams.Controls.Add(this.label14);
			this.gb_AstmParams.Controls.Add(this.btn_ResultBrowse);
			this.gb_AstmParams.Controls.Add(this.btn_QueryBrowse);
			this.gb_AstmParams.Controls.Add(this.btn_Start);
			this.gb_AstmParams.Controls.Add(this.tb_EndId);
			this.gb_AstmParams.Controls.Add(this.tb_StartId);
			this.gb_AstmParams.Controls.Add(this.rb_QueryThenResult);
			this.gb_AstmParams.Controls.Add(this.rb_ResultsOnly);
			this.gb_AstmParams.Controls.Add(this.rb_QueryOnly);
			this.gb_AstmParams.Controls.Add(this.label13);
			this.gb_AstmParams.Controls.Add(this.label12);
			this.gb_AstmParams.Controls.Add(this.tb_ResultFile);
			this.gb_AstmParams.Controls.Add(this.tb_QueryFile);
			this.gb_AstmParams.Controls.Add(this.label11);
			this.gb_AstmParams.Controls.Add(this.label10);
			this.gb_AstmParams.Location = new System.Drawing.Point(648, 15);
			this.gb_AstmParams.Name = "gb_AstmParams";
			this.gb_AstmParams.Size = new System.Drawing.Size(710, 274);
			this.gb_AstmParams.TabIndex = 4;
			this.gb_AstmParams.TabStop = false;
			this.gb_AstmParams.Text = "Astm Data Parameters";

			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(284, 217);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(67, 13);
			this.label16.TabIndex = 19;
			this.label16.Text = "SID Field No";

			this.label15.AutoSize = true;
			this.label15.Location = new System.Drawing.Point(32, 217);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(70, 13);
			this.label15.TabIndex = 18;
			this.label15.Text = "SID Segment";

			this.cb_SidSegment.FormattingEnabled = true;
			this.cb_SidSegment.Items.AddRange(new object[] {
			"P",
			"O"});
			this.cb_SidSegment.Location = new System.Drawing.Point(116, 213);
			this.cb_SidSegment.Name = "cb_SidSegment";
			this.cb_SidSegment.Size = new System.Drawing.Size(121, 21);
			this.cb_SidSegment.TabIndex = 16;

			this.label14.AutoSize = true;
			this.label14.Location = new System.Drawing.Point(32, 186);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(176, 13);
			this.label14.TabIndex = 14;
			this.label14.Text = "Delay (in ms) between transmissions";

			this.btn_ResultBrowse.Location = new System.Drawing.Point(585, 61);
			this.btn_ResultBrowse.Name = "btn_ResultBrowse";
			this.btn_ResultBrowse.Size = new System.Drawing.Size(75, 23);
			this.btn_ResultBrowse.TabIndex = 13;
			this.btn_ResultBrowse.Text = "Browse";
			this.btn_ResultBrowse.UseVisualStyleBackColor = true;
			this.btn_ResultBrowse.Click += new System.EventHandler(this.btn_ResultBrowse_Click);

			this.btn_QueryBrowse.Location = new System.Drawing.Point(585, 30);
			this.btn_QueryBrowse.Name = "btn_QueryBrowse";
			this.btn_QueryBrowse.Size = new System.Drawing.Size(75, 23);
			this.btn_QueryBrowse.TabIndex = 12;
			this.btn_QueryBrowse.Text = "Browse";
			this.btn_QueryBrowse.UseVisualStyleBackColor = true;
			this.btn_QueryBrowse.Click += new System.EventHandler(this.btn_QueryBrowse_Click);

			this.btn_Start.Location = new System.Drawing.Point(629, 245);
			this.btn_Start.Name = "btn_Start";
			this.btn_Start.Size = new System.Drawing.Size(75, 23);
			this.btn_Start.TabIndex = 11;
			this.btn_Start.Text = "Start";
			this.btn_Start.UseVisualStyleBackColor = true;
			this.btn_Start.Click += new System.EventHandler(this.btn_Start_Click);

			this.tb_EndId.Location = new System.Drawing.Point(113, 141);
			this.tb_EndId.Name = "tb_EndId";
			this.tb_EndId.Size = new System.Drawing.Size(124, 20);
			this.tb_EndId.TabIndex = 10;

			this.tb_StartId.Location = new System.Drawing.Point(113, 112);
			this.tb_StartId.Name = "tb_StartId";
			this.tb_StartId.Size = new System.Drawing.Size(124, 20);
			this.tb_StartId.TabIndex = 9;

			this.rb_QueryThenResult.AutoSize = true;
			this.rb_QueryThenResult.Checked = true;
			this.rb_QueryThenResult.Location = new System.Drawing.Point(302, 148);
			this.rb_QueryThenResult.Name = "rb_QueryThenResult";
			this.rb_QueryThenResult.Size = new System.Drawing.Size(143, 17);
			this.rb_QueryThenResult.TabIndex = 8;
			this.rb_QueryThenResult.TabStop = true;
			this.rb_QueryThenResult.Text = "Send Query then Results";
			this.rb_QueryThenResult.UseVisualStyleBackColor = true;

			this.rb_ResultsOnly.AutoSize = true;
			this.rb_ResultsOnly.Location = new System.Drawing.Point(302, 125);
			this.rb_ResultsOnly.Name = "rb_ResultsOnly";
			this.rb_ResultsOnly.Size = new System.Drawing.Size(112, 17);
			this.rb_ResultsOnly.TabIndex = 7;
			this.rb_ResultsOnly.Text = "Send Results Only";
			this.rb_ResultsOnly.UseVisualStyleBackColor = true;

			this.rb_QueryOnly.AutoSize = true;
			this.rb_QueryOnly.Location = new System.Drawing.Point(302, 102);
			this.rb_QueryOnly.Name = "rb_QueryOnly";
			this.rb_QueryOnly.Size = new System.Drawing.Size(105, 17);
			this.rb_QueryOnly.TabIndex = 6;
			this.rb_QueryOnly.Text = "Send Query Only";
			this.rb_QueryOnly.UseVisualStyleBackColor = true;

			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(21, 142);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(83, 13);
			this.label13.TabIndex = 5;
			this.label13.Text = "Ending Order ID";

			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(21, 115);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(86, 13);
			this.label12.TabIndex = 4;
			this.label12.Text = "Starting Order ID";

			this.tb_ResultFile.Location = new System.Drawing.Point(83, 58);
			this.tb_ResultFile.Name = "tb_ResultFile";
			this.tb_ResultFile.Size = new System.Drawing.Size(496, 20);
			this.tb_ResultFile.TabIndex = 3;

			this.tb_QueryFile.Location = new System.Drawing.Point(83, 32);
			this.tb_QueryFile.Name = "tb_QueryFile";
			this.tb_QueryFile.Size = new System.Drawing.Size(496, 20);
			this.tb_QueryFile.TabIndex = 2;

			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(23, 61);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(56, 13);
			this.label11.TabIndex = 1;
			this.label11.Text = "Result File";

			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(23, 35);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(54, 13);
			this.label10.TabIndex = 0;
			this.label10.Text = "Query File";

			this.err.ContainerControl = this;

			this.rtb_Output.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.rtb_Output.Location = new System.Drawing.Point(24, 295);
			this.rtb_Output.Name = "rtb_Output";
			this.rtb_Output.Size = new System.Drawing.Size(1317, 366);
			this.rtb_Output.TabIndex = 5;
			this.rtb_Output.Text = "";

			this.ntb_SidField.Location = new System.Drawing.Point(357, 214);
			this.ntb_SidField.Maximum = 0;
			this.ntb_SidField.Name = "ntb_SidField";
			this.ntb_SidField.Size = new System.Drawing.Size(100, 20);
			this.ntb_SidField.TabIndex = 17;
			this.ntb_SidField.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;

			this.ntb_Delay.Location = new System.Drawing.Point(214, 183);
			this.ntb_Delay.Maximum = 0;
			this.ntb_Delay.Name = "ntb_Delay";
			this.ntb_Delay.Size = new System.Drawing.Size(100, 20);
			this.ntb_Delay.TabIndex = 15;
			this.ntb_Delay.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;

			this.groupBox2.Controls.Add(this.cb_RawHandler);
			this.groupBox2.Controls.Add(this.rb_Raw);
			this.groupBox2.Controls.Add(this.rb_HL7);
			this.groupBox2.Controls.Add(this.rb_ASTM);
			this.groupBox2.Location = new System.Drawing.Point(31, 81);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(212, 146);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Data Type";

			this.rb_ASTM.AutoSize = true;
			this.rb_ASTM.Checked = true;
			this.rb_ASTM.Location = new System.Drawing.Point(18, 33);
			this.rb_ASTM.Name = "rb_ASTM";
			this.rb_ASTM.Size = new System.Drawing.Size(55, 17);
			this.rb_ASTM.TabIndex = 0;
			this.rb_ASTM.TabStop = true;
			this.rb_ASTM.Text = "ASTM";
			this.rb_ASTM.UseVisualStyleBackColor = true;

			this.rb_HL7.AutoSize = true;
			this.rb_HL7.Location = new System.Drawing.Point(99, 33);
			this.rb_HL7.Name = "rb_HL7";
			this.rb_HL7.Size = new System.Drawing.Size(45, 17);
			this.rb_HL7.TabIndex = 1;
			this.rb_HL7.Text = "HL7";
			this.rb_HL7.UseVisualStyleBackColor = true;

			this.label17.AutoSize = true;
			this.label17.Location = new System.Drawing.Point(32, 245);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(93, 13);
			this.label17.TabIndex = 7;
			this.label17.Text = "Sending Order Id: ";

			this.tb_CurrentOrderId.Location = new System.Drawing.Point(131, 240);
			this.tb_CurrentOrderId.Name = "tb_CurrentOrderId";
			this.tb_CurrentOrderId.Size = new System.Drawing.Size(106, 20);
			this.tb_CurrentOrderId.TabIndex = 20;

			this.rb_Raw.AutoSize = true;
			this.rb_Raw.Location = new System.Drawing.Point(18, 69);
			this.rb_Raw.Name = "rb_Raw";
			this.rb_Raw.Size = new System.Drawing.Size(47, 17);
			this.rb_Raw.TabIndex = 2;
			this.rb_Raw.TabStop = true;
			this.rb_Raw.Text = "Raw";
			this.rb_Raw.UseVisualStyleBackColor = true;

			this.cb_RawHandler.FormattingEnabled = true;
			this.cb_RawHandler.Location = new System.Drawing.Point(71, 68);
			this.cb_RawHandler.Name = "cb_RawHandler";
			this.cb_RawHandler.Size = new System.Drawing.Size(121, 21);
			this.cb_RawHandler.TabIndex = 3;

			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1370, 696);
			this.Controls.Add(this.rtb_Output);
			this.Controls.Add(this.gb_AstmParams);
			this.Controls.Add(this.gb_SerialData);
			this.Controls.Add(this.gb_SocketParams);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.label1);
			this.Name = "InstAstmEmul";
			this.Text = "Form1";
			this.Shown += new System.EventHandler(this.InstAstmEmul_Shown);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.gb_SocketParams.ResumeLayout(false);
			this.gb_SocketParams.PerformLayout();
			this.gb_SerialData.ResumeLayout(false);
			this.gb_SerialData.PerformLayout();
			this.gb_AstmParams.ResumeLayout(false);
			this.gb_AstmParams.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.err)).EndInit();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void InstAstmEmul_Shown(object sender, EventArgs e)
		{
			this.m_log = new Logger(this);
			// The layout code leaves the serial group 21 px high; its working size is set here,
			// and all three groups stay hidden until a connection type or a connection shows them.
			this.gb_SerialData.Visible = false;
			this.gb_SerialData.Location = new System.Drawing.Point(290, 15);
			this.gb_SerialData.Size = new System.Drawing.Size(252, 274);

			this.gb_SocketParams.Visible = false;
			this.gb_SocketParams.Location = new System.Drawing.Point(291, 13);
			this.gb_SocketParams.Size = new System.Drawing.Size(351, 224);
			if (rb_ClientSocket.Checked)
				gb_SocketParams.Visible = true;

			this.gb_AstmParams.Visible = false;
			this.gb_AstmParams.Location = new System.Drawing.Point(648, 15);
			this.gb_AstmParams.Size = new System.Drawing.Size(710, 274);

			// Registers this form as the handler's callback target, so the handler's sends come
			// back through SendToDevice.
			m_AstmImpl.Initialize(this);
			this.m_AstmImpl.AstmLinkState = eAstmLinkState.NeutralAbort;

			string[] ports = SerialPort.GetPortNames();
			this.cb_Port.Items.Clear();
			foreach (string port in ports)
			{
				this.cb_Port.Items.Add(port);
			}

			this.cb_Baud.Items.Clear();
			foreach (string baudRate in baudRates)
			{
				this.cb_Baud.Items.Add(baudRate);
			}
			this.cb_Baud.SelectedIndex = 4;

			this.cb_StopBits.Items.Clear();
			foreach (string stopBits in Enum.GetNames(typeof(StopBits)))
			{
				this.cb_StopBits.Items.Add(stopBits);
			}
			// Enum.GetNames lists StopBits in value order (None, One, Two, OnePointFive), so index
			// 1 picks One; index 0 of Parity below is None.
			this.cb_StopBits.SelectedIndex = 1;

			this.cb_DataBits.Items.Clear();
			cb_DataBits.Items.Add("7");
			cb_DataBits.Items.Add("8");
			// Index 1 is "8" data bits.
			this.cb_DataBits.SelectedIndex = 1;

			this.cb_Parity.Items.Clear();
			foreach (string parity in Enum.GetNames(typeof(Parity)))
			{
				this.cb_Parity.Items.Add(parity);
			}
			this.cb_Parity.SelectedIndex = 0;

			this.cb_FlowControl.Items.Clear();
			foreach (string flow in flowControl)
			{
				this.cb_FlowControl.Items.Add(flow);
			}
			this.cb_FlowControl.SelectedIndex = 0;

			// Each handler registered here becomes a choice in cb_RawHandler; index 0 is selected
			// so that GetModelFunc finds a key.
			m_RawFuncs.Add("Status Plus", StatusPlus);

			cb_RawHandler.Items.Clear();
			foreach (var kvp in m_RawFuncs)
			{
				cb_RawHandler.Items.Add(kvp.Key);
			}
			cb_RawHandler.SelectedIndex = 0;

			// The worker built here runs outPutData, which does nothing until Start raises
			// m_ThreadRun.
			m_output = ThreadProcImpl.CreateThread(outPutData);
		}

		/// <summary>
		/// Choosing socket also hides the ASTM group until OnSocketConnected shows it again.
		/// </summary>
		private void rb_ClientSocket_CheckedChanged(object sender, EventArgs e)
		{
			if (rb_ClientSocket.Checked)
			{
				this.gb_SocketParams.Visible = true;
				this.gb_SerialData.Visible = false;
				this.gb_AstmParams.Visible = false;
			}
		}

		private void rb_ClientSerial_CheckedChanged(object sender, EventArgs e)
		{
			if (rb_ClientSerial.Checked)
			{
				this.gb_SocketParams.Visible = false;
				this.gb_SerialData.Visible = true;
				this.gb_AstmParams.Visible = false;
			}
		}
		#endregion Form Setup
		private void btn_SocketConnect_Click(object sender, EventArgs e)
		{
			bool hasErrors = false;
			ClearGbErrors(this.gb_SocketParams);
			if (String.IsNullOrEmpty(this.tb_URL.Text))
			{
				this.err.SetError(this.tb_URL, "You must specify an IP or URL");
				hasErrors = true;
			}

			if (String.IsNullOrEmpty(this.tb_Port.Text))
			{
				this.err.SetError(this.tb_Port, "You must specify a port");
				hasErrors = true;
			}

			if (hasErrors)
				return;

			// A connection already open is closed first. The type is set before connecting so that
			// link-layer writes go to the socket.
			this.m_ClientSocket?.Disconnect();
			m_ConnectorType = eConnectorType.Socket;
			this.m_ClientSocket = new ClientSocket(this, m_log);
			this.m_ClientParms["host_name"] = this.tb_URL.Text;
			this.m_ClientParms["port_number"] = this.tb_Port.Text;
			ClientSocketParams param = new ClientSocketParams(this.m_ClientParms);
			// A host that doesn't parse as an address is resolved first, and OnDnsQueryComplete
			// then calls Connect with the resolved params.
			if (param.IpAddress != null)
			{
				this.m_ClientSocket.Connect(param);
			}
			else
			{
				this.m_ClientSocket.ResolveHost(param);
			}
		}

		/// <summary>
		/// Unlike the socket path, the connector type is switched to Serial only in
		/// OnSerialConnected.
		/// </summary>
		private void btn_SerialConnect_Click(object sender, EventArgs e)
		{
			if (!isValidParams())
				return;

			//Setup Params
			setupSerialParams();

			//CreateConnector
			m_clientSerial = new ClientSerial(this);

			ClientSerialParams sparams = new ClientSerialParams(this.m_params);

			//Setup Connection type
			m_clientSerial.Connect(sparams);
		}
		
		private void btn_SocketDisconnect_Click(object sender, EventArgs e)
		{
			this.m_ClientSocket?.Disconnect();
		}

		/// <summary>
		/// btn_Disconnect is enabled only in OnSerialConnected, so m_clientSerial has been created
		/// by the time it can be clicked.
		/// </summary>
		private void btn_SerialDisconnect_Click(object sender, EventArgs e)
		{
			m_clientSerial.Disconnect();
		}

		/// <summary>
		/// Clears each combo's error and then marks any combo with no selection; when no COM ports
		/// are found, cb_Port stays empty and blocks connecting.
		/// </summary>
		private bool isValidParams()
		{
			bool rval = true;
			foreach (var control in this.gb_SerialData.Controls)
			{
				if (control.GetType() != typeof(ComboBox))
					continue;
				err.SetError((ComboBox)control, "");
				ComboBox cb = ((ComboBox)control);

				if (cb.SelectedIndex == -1)
				{
					this.err.SetError(cb, "You must make a selection");
					rval = false;
				}
			}
			return rval;
		}

		private void setupSerialParams()
		{
			// A fresh dictionary is built each time, so connecting again doesn't add duplicate
			// keys.
			m_params = new xParamDictionary();
			m_params.Add("port_name", (string)this.cb_Port.SelectedItem);
			m_params.Add("baud_rate", (string)this.cb_Baud.SelectedItem);
			m_params.Add("data_bits", (string)this.cb_DataBits.SelectedItem);
			m_params.Add("parity", (string)this.cb_Parity.SelectedItem);
			m_params.Add("stop_bits", (string)this.cb_StopBits.SelectedItem);
			m_params.Add("flow_control", (string)this.cb_FlowControl.SelectedItem);
		}

		#region Raw Handler Funcs
		//Raw return values constructed in Raw Response Handlers
		private Func<object> GetModelFunc(string key) => m_RawFuncs[key];

		/// <summary>
		/// Builds a raw status line from the result text: characters 0-30 are kept, 31-37 are
		/// replaced by the current order id, and the text from 38 on is appended, so a 7-character
		/// id keeps the length unchanged. The line is logged and written straight to the serial
		/// port when that radio is checked, otherwise to the socket, without passing through the
		/// ASTM handler. Text shorter than 38 characters makes Substring throw.
		/// </summary>
		string StatusPlus()
		{
			//0123456789012345678901234567890123456789
			//M 0000000000PN0000000000001   00000000000
			string mStatus = m_ResultData.Substring(0, 31); //Drop through index = 30 because substr pos is not same as index
			string mQC = m_ResultData.Substring(38); // QC starts at 38, so no increment
			string result = mStatus + m_LastOrderId + mQC;
			this.InvokeIfRequired(code => { updateRTB(result); });
			byte[] data = System.Text.Encoding.ASCII.GetBytes(result);
			if (rb_ClientSerial.Checked)
				m_clientSerial.AsyncWrite(Guid.NewGuid(), data);
			else
				m_ClientSocket?.AsyncWrite(Guid.NewGuid(), data);
			return result;
		}

		#endregion Raw Handler Funcs
		/// <summary>
		/// Clears error marks on every non-label control in the group.
		/// </summary>
		private void ClearGbErrors(GroupBox gb_)
		{
			// A copy, since Mono's ErrorProvider adds a control to the group for each control it marks.
			foreach(Control control in gb_.Controls.Cast<Control>().ToList())
			{
				if (control.GetType() == typeof(Label))
					continue;
				this.err.SetError(control, "");
			}
		}

		#region IClientSerialCallback
		/// <summary>
		/// Disables Start and shows the connector's message in place of the group's status text.
		/// </summary>
		public void OnSerialError(eTransportError error, string message)
		{
			connected = false;
			this.InvokeIfRequired(code =>
			{
				this.btn_Start.Enabled = false;
				this.lbl_ComErrors.Text = message;
				this.lbl_ComErrors.Visible = true;
				this.gb_SerialData.Text = serial_notConnect;
			});
		}

		public void OnSerialConnected(ClientSerialParams serialParams)
		{
			this.connected = true;
			this.InvokeIfRequired(code =>
			{
				this.gb_AstmParams.Visible = true;
				this.btn_Disconnect.Enabled = true;
				this.btn_Connect.Enabled = false;
				this.btn_Start.Enabled = true;
				this.lbl_ComErrors.Visible = false;
				this.gb_SerialData.Text = serial_Connected;
				m_ConnectorType = eConnectorType.Serial;
			});
		}

		public void OnSerialClosed()
		{
			this.connected = false;
			this.InvokeIfRequired(code =>
			{
				this.btn_Start.Enabled = false;
				this.gb_SerialData.Text = serial_Closed;
				this.gb_AstmParams.Visible = false;
				this.btn_Connect.Enabled = true;
				this.btn_Disconnect.Enabled = false;
			});
		}

		/// <summary>
		/// Serial data always goes to the ASTM handler, whatever data type is chosen; the logged
		/// copy and the copy given to HandleNewData are separate buffers.
		/// </summary>
		public void OnDataReceived(byte[] data, int length)
		{
			try
			{
				//Write to RTB
				PacketBuffer pb_R = new PacketBuffer();
				pb_R.Write(data, length);
				this.InvokeIfRequired(code => { writeDataToRTB(pb_R, "R"); });

				//Send to AstmImpl
				PacketBuffer pb = new PacketBuffer();
				pb.Write(data, length);
				m_AstmImpl.HandleNewData(pb);
			}
			catch (Exception ex)
			{
				// Only the stack trace is logged; the exception message is not.
				m_log.Error(ex.StackTrace ?? "");
			}
		}

		public void OnPacketSent(Guid packetUid)
		{

		}
		#endregion IClientSerialCallback
		#region IAstm1381Callback
		/// <summary>
		/// Runs after the handler finishes sending a message. A sent query moves to WaitResponse,
		/// where the loop idles until a reply arrives, and a sent result returns to None. "S"
		/// matches no case in initWriter, so the logged line carries only the timestamp.
		/// </summary>
		void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
		{
			PacketBuffer pb = new PacketBuffer();
			pb = storage_.Serialize(pb);
			this.InvokeIfRequired(code => 
			{ 
				writeDataToRTB(pb, "S"); 
				if (m_outputState == eOutState.ResultSent)
				{
					m_outputState = eOutState.None;
				}
				else if (m_outputState == eOutState.QuerySent)
				{
					m_outputState = eOutState.WaitResponse;
				}
			});
		}
		void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
		{
		}

		/// <summary>
		/// A reply from the peer ends WaitResponse. In query-then-result mode the result for the
		/// same order id is sent next; otherwise the next id starts.
		/// </summary>
		void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
		{
			PacketBuffer pb = new PacketBuffer();
			storage_.Serialize(pb);
			this.InvokeIfRequired(code => 
			{ 
				writeDataToRTB(pb, "R");
				if (rb_QueryThenResult.Checked)
					m_outputState = eOutState.Result;
				else
					m_outputState = eOutState.None;
			});
		}

		ILogger IAstm1381Callback.ProvideLogger()
		{
			return m_log;
		}

		string IAstm1381Callback.ProvideModuleName()
		{
			return "InstAstmEmul";
		}

		/// <summary>
		/// Link control characters from the handler go out as a single byte each.
		/// </summary>
		void IAstm1381Callback.SendToDevice(eAstmControlChar val)
		{
			WriteDataToConnector(Guid.NewGuid(), val);
		}

		void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
		{
			WriteDataToConnector(frameUid_, pb_);
		}
		#endregion IAstm1381Callback
		#region IClientSocketCallback
		void IClientSocketCallback.OnSocketError(eTransportError error, string message)
		{
			this.InvokeIfRequired(code =>
			{
				this.lbl_SocketStatus.Text = error.ToString();
				// Dropping the client makes the next Connect click build a fresh one, and until then
				// link-layer writes are only logged.
				m_ConnectorType = eConnectorType.None;
				m_ClientSocket = null;
				this.btn_SocketDisconnect.Enabled = false;
				m_connected = false;
			});
		}

		/// <summary>
		/// Second half of a host-name connect started by btn_SocketConnect_Click.
		/// </summary>
		void IClientSocketCallback.OnDnsQueryComplete(ClientSocketParams socketParams)
		{
			this.InvokeIfRequired(code =>
			{
				lbl_SocketStatus.Text = "Connecting";
			});
			this.m_ClientSocket.Connect(socketParams);
		}

		/// <summary>
		/// The ASTM group appears only once the socket is up.
		/// </summary>
		void IClientSocketCallback.OnSocketConnected(ClientSocketParams socketParams)
		{
			this.InvokeIfRequired(code =>
			{
				lbl_SocketStatus.Text = "Connected";
				this.gb_AstmParams.Visible = true;
				this.btn_SocketDisconnect.Enabled = true;
				m_connected = true;
			});
		}

		void IClientSocketCallback.OnSocketClosed()
		{
			this.InvokeIfRequired(code =>
			{
				m_ConnectorType = eConnectorType.None;
				this.m_ClientSocket = null;
				lbl_SocketStatus.Text = "Closed";
				m_connected = false;
			});
		}

		void IClientSocketCallback.OnDataReceived(byte[] data, int length)
		{
			PacketBuffer pb = new PacketBuffer(data, 0, length, true);

			this.InvokeIfRequired(code =>
			{
				lbl_SocketStatus.Text = "Data Received";
				writeDataToRTB(pb, "R");
			});

			// Only the ASTM choice feeds the link handler. With HL7 or Raw chosen, the reply is
			// parsed as HL7 from the logged buffer, rewound to position 0 so Deserialize reads it
			// from the start.
			if (rb_ASTM.Checked)
			{
				PacketBuffer pbB = new PacketBuffer(data, true);
				m_AstmImpl.HandleNewData(pbB);
			}
			else
			{
				//Validate MSA Response
				xHL7Storage hl7 = new xHL7Storage();
				pb.ReadPosition = 0;
				hl7.Deserialize(pb, true);

				if (hl7.Header.MSA_Segment.f01_AcknowledgementCode == "AA") return;
			}

		}

		void IClientSocketCallback.OnPacketSent(Guid packetUid)
		{
			this.InvokeIfRequired(code =>
			{
				lbl_SocketStatus.Text = "Data Sent";
			});
		}
		#endregion IClientSocketCallback
		/// <summary>
		/// Logs the byte as TX, then writes it to the connector that m_ConnectorType names; the two
		/// checks are separate ifs, and neither matches None.
		/// </summary>
		private void WriteDataToConnector(Guid guid, eAstmControlChar val_)
		{
			this.InvokeIfRequired(code => { writeDataToRTB(new byte[] { (byte)val_ }, 1, "T"); });

			if (m_ConnectorType == eConnectorType.Socket)
				this.m_ClientSocket.AsyncWrite(guid, new byte[] { (byte)val_ });
			if (m_ConnectorType == eConnectorType.Serial)
				this.m_clientSerial.AsyncWrite(guid, new byte[] { (byte)val_ });
		}

		private void WriteDataToConnector(Guid guid, PacketBuffer pb_)
		{
			this.InvokeIfRequired(code => { writeDataToRTB(pb_, "T"); });

			if (m_ConnectorType == eConnectorType.Socket)
				this.m_ClientSocket.AsyncWrite(guid, pb_);
			if (m_ConnectorType == eConnectorType.Serial)
				this.m_clientSerial.AsyncWrite(guid, pb_);
		}

		#region Widget Events
		/// <summary>
		/// The path box is cleared first, so a cancelled dialog leaves it empty and Start reports a
		/// missing query file. The text is turned into ASCII bytes, so non-ASCII characters become
		/// '?' before parsing.
		/// </summary>
		private void btn_QueryBrowse_Click(object sender, EventArgs e)
		{
			this.tb_QueryFile.Text = String.Empty;
			using (var ofd = new OpenFileDialog())
			{
				if (ofd.ShowDialog() == DialogResult.OK)
				{
					this.tb_QueryFile.Text = ofd.FileName;
					m_QueryfileLines.Clear();
					try
					{
						m_QueryData = File.ReadAllText(ofd.FileName);
						var ba = Encoding.ASCII.GetBytes(m_QueryData);
						m_pbQuery = new PacketBuffer(ba, false);
						
						m_QueryStorage = new xAstmStorage();
						m_QueryStorage.Deserialize(m_pbQuery, true);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						return;
					}
				}
			}
		}

		private void btn_ResultBrowse_Click(object sender, EventArgs e)
		{
			this.tb_ResultFile.Text = String.Empty;
			using (var ofd = new OpenFileDialog())
			{
				if (ofd.ShowDialog() == DialogResult.OK)
				{
					this.tb_ResultFile.Text = ofd.FileName;
					m_ResultfileLines.Clear();
					try
					{
						m_ResultData = File.ReadAllText(ofd.FileName);
						// In Raw mode the text is kept unparsed for StatusPlus, so Raw must be
						// chosen before browsing for a raw result file.
						if (rb_Raw.Checked)
							return;
						var ba = Encoding.ASCII.GetBytes(m_ResultData);
						m_pbResult = new PacketBuffer(ba, false);

						m_ResultStorage = new xAstmStorage();
						m_ResultStorage.Deserialize(m_pbResult, true);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Checks only the file fields the chosen send mode needs, plus the id range and the delay,
		/// then resets the run state.
		/// </summary>
		private void btn_Start_Click(object sender, EventArgs e)
		{
			bool hasErrors = false;
			
			if (String.IsNullOrEmpty(tb_QueryFile.Text) && (rb_QueryOnly.Checked || rb_QueryThenResult.Checked))
			{
				this.err.SetError(tb_QueryFile, "You must select a Query File");
				hasErrors = true;
			}

			if (String.IsNullOrEmpty(tb_ResultFile.Text) && (rb_ResultsOnly.Checked || rb_QueryThenResult.Checked))
			{
				this.err.SetError(tb_ResultFile, "You must select a Result File");
				hasErrors = true;
			}

			if (String.IsNullOrEmpty(tb_StartId.Text))
			{
				this.err.SetError(tb_StartId, "You must select starting id");
				hasErrors = true;
			}

			if (String.IsNullOrEmpty(tb_EndId.Text))
			{
				this.err.SetError(tb_EndId, "You must select ending id");
				hasErrors = true;
			}

			if (String.IsNullOrEmpty(this.ntb_Delay.Text))
			{
				this.err.SetError(ntb_Delay, "Please set a Delay time (in ms)");
				hasErrors = true;
			}

			if (hasErrors)
				return;

			rtb_Output.Clear();

			m_outputState = eOutState.None;
			// Start clears the last id, so the run begins at the start id, sets the delay and
			// raises the flag, because the worker thread already runs. The delay doubles as the
			// polling interval.
			m_LastOrderId = String.Empty;
			waitTime = ntb_Delay.Value.Value;
			m_ThreadRun = true;
		}
		#endregion Widget Events
		#region RTB Output
		/// <summary>
		/// Clears the box once it holds more than the limit, so logging can go on without the text
		/// growing unbounded.
		/// </summary>
		private void updateRTB(string text_)
		{
			if (rtb_Output.TextLength > 10483647)
				rtb_Output.Clear();
			rtb_Output.AppendText(text_);
			rtb_Output.ScrollToCaret();
			rtb_Output.Refresh();
		}

		private void writeDataToRTB(PacketBuffer pb_, string command_)
		{
			writeDataToRTB(pb_.GetRangeCopy(0, pb_.Length), pb_.Length, command_);
		}

		/// <summary>
		/// Writes one log line: timestamp and tag, then each byte made readable by Sanitize, then a
		/// newline.
		/// </summary>
		private void writeDataToRTB(byte[] data_, int length_, string command_)
		{
			StringWriter sw = initWriter(command_);
			for (int i = 0; i < length_; i++)
			{
				sw.Write(Sanitize(data_[i]));
			}
			sw.Write(Environment.NewLine);
			this.updateRTB(sw.ToString());
		}

		/// <summary>
		/// Timestamp with five fractional-second digits, then the tag for the command letter; a
		/// letter with no case gets no tag.
		/// </summary>
		private StringWriter initWriter(string command)
		{
			StringWriter sw = new StringWriter();
			string format = "yyMMdd-HHmmss-fffff";
			sw.Write(DateTime.Now.ToString(format));
			sw.Write(":");
			switch (command)
			{
				case "T":
					sw.Write("[TX]:");
					break;
				case "R":
					sw.Write("[RX]:");
					break;
				case "Q":
					sw.Write("[QX]");
					break;
				case "E":
					sw.Write("[ER]:");
					break;
				case "I":
					sw.Write("[  ]:");
					break;
				case "D":
					sw.Write("[Dx]:");
					break;
			}
			return sw;
		}

		/// <summary>
		/// Formats a byte as hex in angle brackets, for example 0x1B gives "&lt;1B&gt;".
		/// </summary>
		private string CharToHex(byte ch_)
		{
			char ch = (char)ch_;
			int i = Convert.ToInt32(ch);
			return string.Format("<{0:X}>", i);
		}

		/// <summary>
		/// Control bytes below space are shown by name or as a letter: VT and FS by name, CR as a
		/// real line break, and any other as the character 64 places up, so STX (2) shows as
		/// &lt;B&gt;, ENQ (5) as &lt;E&gt; and LF (10) as &lt;J&gt;.
		/// </summary>
		private string Sanitize(byte ch_)
		{
			char ch = (char)ch_;
			if (ch < ' ')
			{
				switch (ch)
				{
					case '\v':
						return "<VT>";
					case '\r':
						return Environment.NewLine;
					case '\u001c':
						return "<FS>";
					default:
						ch = (char)(ch + 64);
						return "<" + ch + ">";
				}
			}
			return ch.ToString();
		}
		#endregion RTB Output

		#region IProvideLoggerContext
		public string CallerName
		{
			get
			{
				return "InstAstmEmul";
			}
		}

		public string LogDirectory
		{
			get
			{
				return "InstAstmEmul";
			}
		}

		LL IProvideLoggerContext.MaxLogLevel
		{
			get
			{
				return LL.SYS;
			}
		}
		#endregion IProvideLoggerContext

		/// <summary>
		/// The first call after Start returns the start id unchanged, and later calls increment it. The stop
		/// test is exact string equality with the end id text and runs before incrementing, so the
		/// end id itself is still sent.
		/// </summary>
		private string GetNextOrderId()
		{
			// With start S001 and end S003, successive calls give S001, S002, S003 and then empty,
			// which stops the loop.
			if (String.IsNullOrEmpty(m_LastOrderId))
			{
				m_LastOrderId = tb_StartId.Text;
			}
			else
			{
				if (m_LastOrderId == tb_EndId.Text)
					return String.Empty;
				m_LastOrderId = IncrementOrderId(m_LastOrderId);

			}
			return m_LastOrderId;
		}

		/// <summary>
		/// Letters are kept and moved in front of the digits, other characters are dropped, and the
		/// digits are parsed as one int and keep their width with leading zeros. "AB0099" gives
		/// "AB0100" and "A12B3" gives "AB124". It throws when there are no digits or they exceed int
		/// range.
		/// </summary>
		private string IncrementOrderId(string str)
		{
			string strDigits = new string(str.Where(char.IsDigit).ToArray());
			string strChars = new string(str.Where(char.IsLetter).ToArray());

			if (!int.TryParse(strDigits, out var i)) throw new Exception();

			// PadLeft never truncates, so a carry widens the number: "AB99" gives "AB100".
			return strChars + (++i).ToString().PadLeft(strDigits.Length, '0');
		}

		#region Thread Procs
		/// <summary>
		/// Steps of the send loop: None picks the next id, Query and Result queue a message,
		/// QuerySent and WaitResponse wait for the ASTM callbacks, and ResultSent returns to None.
		/// </summary>
		private enum eOutState
		{
			None,
			Query,
			Result,
			ResultSent,
			WaitResponse,
			QuerySent,
			QueryReaponse,
			Delay
		}
		/// <summary>
		/// Runs on the worker thread, one step per wait, and returns when the exit event is set.
		/// With Results Only the steps go None, Result, ResultSent, None, so each id takes three
		/// waits; a 500 ms delay gives about 1.5 s per id.
		/// </summary>
		private void outPutData(ManualResetEvent exitEvent_)
		{
			while (true)
			{
				if (exitEvent_.WaitOne(waitTime))
					return;

				if (!m_ThreadRun)
					continue;

				switch (m_outputState)
				{
					// An empty id means the range is finished. The flag drops, so nothing more is
					// sent until the next Start.
					case eOutState.None:
						string id = GetNextOrderId();
						if (string.IsNullOrWhiteSpace(id))
						{
							m_ThreadRun = false;
							this.InvokeIfRequired(code => { tb_CurrentOrderId.Text = "Done"; });
							break;
						}
						// Query-then-result also begins with the query; the result follows once
						// OnAstmMessageReceived sets Result.
						if (rb_QueryOnly.Checked)
						{
							m_outputState = eOutState.Query;
						}
						else if (rb_ResultsOnly.Checked)
						{
							m_outputState = eOutState.Result;
						}
						else
						{
							m_outputState = eOutState.Query;
						}
						break;
					case eOutState.Query:
						// The loaded query storage is changed in place, so every round reuses it
						// with only this id replaced.
						m_QueryStorage.Header.Queries[0].f03_StartingRangeId.c02_SpecimenId = m_LastOrderId;
						m_AstmImpl.QueMessageToDevice(m_QueryStorage);
						m_outputState = eOutState.QuerySent;
						break;
					case eOutState.Result:
						this.InvokeIfRequired(code =>
						{
							if (rb_Raw.Checked)
							{
								var func = GetModelFunc(cb_RawHandler.Text);
								func.Invoke();
							}
							else
							{
								// With segment O, every order of the first patient gets the id as
								// its first specimen id; with any other choice, the id is written
								// to the patient's practice id field.
								if (cb_SidSegment.SelectedItem.OtoString() == "O")
								{
									foreach (var order in m_ResultStorage.Header.Patients[0].Orders)
									{
										order.f03_SpecimenIds[0] = m_LastOrderId;
									}
								}
								else
								{
									m_ResultStorage.Header.Patients[0].f03_PracticeId = m_LastOrderId;
								}
							}
						});
						this.InvokeIfRequired(code => { tb_CurrentOrderId.Text = m_LastOrderId; });
						m_outputState = eOutState.ResultSent;
						// The raw handler has already written its output, so nothing is queued,
						// and the loop still passes through ResultSent.
						if (rb_Raw.Checked) 
						{
							break;
						}

						m_AstmImpl.QueMessageToDevice(m_ResultStorage);
						break;
					// Moves on at the next step whether or not OnAstmMessageSent has run, so the
					// pace of results comes from the delay.
					case eOutState.ResultSent:
						m_outputState = eOutState.None;
						break;
					// Both states wait for the ASTM callbacks to change the state.
					case eOutState.WaitResponse:
						break;
					case eOutState.QuerySent:
						break;
				}
			}
		}
		#endregion Thread Procs
	}
}
