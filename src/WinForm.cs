/*
 * Runs a Windows window that uses a SECS ActiveX control to set up and keep GEM communication with
 * a host. Loading the form opens the session, and the session-opened event starts CommDelayTimer.
 * Each tick of that timer sends S1F13 and then stops the timer. An accepted reply, or our own
 * S1F14 answering the host's S1F13, sets the shared Communicating flag, updates the status bar and
 * may start the S1F1 heartbeat. Transaction errors restart the handshake timer, and a session
 * close or reopen stops both timers and clears the flag.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace swSecsXCSharp
{
    /// <summary>
    /// Summary description for WinForm.
    /// </summary>
    public class WinForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The control carries every SECS message sent or received by this form and raises the
        /// events handled below.
        /// </summary>
        private AxswSecsGemX.AxswSecsX axswSecsX1;
		private System.Windows.Forms.Timer CommDelayTimer;
		private System.Windows.Forms.Timer HeartBeatTimer;
		private System.Windows.Forms.StatusBar StatusBar;
		private System.Windows.Forms.Button QuitButton;
		private System.Windows.Forms.Button SetUpButton;
		private System.Windows.Forms.CheckBox HeartBeatCheck;
		private System.Windows.Forms.ListView LogList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;

		/// <summary>
		/// Becomes true only when a handshake completes in either direction. It decides whether the
		/// host's S1F1 gets a real reply and whether the heartbeat may run.
		/// </summary>
		private bool Communicating = false;

        public WinForm()
        {
            InitializeComponent();		
        }

        /// Clean up any resources being used.
        protected override void Dispose( bool disposing)
        {
            if( disposing )
            {
                if (components != null) 
                {
					components.Dispose();
                }
            }
            base.Dispose( disposing ); 
        }

        #region Windows Form Designer generated code
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WinForm));
			this.axswSecsX1 = new AxswSecsGemX.AxswSecsX();
			this.CommDelayTimer = new System.Windows.Forms.Timer(this.components);
			this.HeartBeatTimer = new System.Windows.Forms.Timer(this.components);
			this.StatusBar = new System.Windows.Forms.StatusBar();
			this.QuitButton = new System.Windows.Forms.Button();
			this.SetUpButton = new System.Windows.Forms.Button();
			this.HeartBeatCheck = new System.Windows.Forms.CheckBox();
			this.LogList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			((System.ComponentModel.ISupportInitialize)(this.axswSecsX1)).BeginInit();
			this.SuspendLayout();
			// 
			// axswSecsX1
			// 
			this.axswSecsX1.Enabled = true;
			this.axswSecsX1.Location = new System.Drawing.Point(408, 8);
			this.axswSecsX1.Name = "axswSecsX1";
			this.axswSecsX1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axswSecsX1.OcxState")));
			this.axswSecsX1.Size = new System.Drawing.Size(28, 28);
			this.axswSecsX1.TabIndex = 0;
			this.axswSecsX1.OnSessionClosed += new System.EventHandler(this.axswSecsX1_OnSessionClosed);
			this.axswSecsX1.OnLog += new AxswSecsGemX.IswSecsXEvents_OnLogEventHandler(this.axswSecsX1_OnLog);
			this.axswSecsX1.OnSecondaryReceived += new AxswSecsGemX.IswSecsXEvents_OnSecondaryReceivedEventHandler(this.axswSecsX1_OnSecondaryReceived);
			this.axswSecsX1.OnTransactionError += new AxswSecsGemX.IswSecsXEvents_OnTransactionErrorEventHandler(this.axswSecsX1_OnTransactionError);
			this.axswSecsX1.OnSecondarySent += new AxswSecsGemX.IswSecsXEvents_OnSecondarySentEventHandler(this.axswSecsX1_OnSecondarySent);
			this.axswSecsX1.OnPrimaryReceived += new AxswSecsGemX.IswSecsXEvents_OnPrimaryReceivedEventHandler(this.axswSecsX1_OnPrimaryReceived);
			this.axswSecsX1.OnReopeningSession += new System.EventHandler(this.axswSecsX1_OnReopeningSession);
			this.axswSecsX1.OnSessionOpened += new System.EventHandler(this.axswSecsX1_OnSessionOpened);
			// 
			// CommDelayTimer
			// 
			this.CommDelayTimer.Interval = 10000;
			this.CommDelayTimer.Tick += new System.EventHandler(this.CommDelayTimer_Timer);
			// 
			// HeartBeatTimer
			// 
			this.HeartBeatTimer.Interval = 60000;
			this.HeartBeatTimer.Tick += new System.EventHandler(this.HeartBeatTimer_Timer);
			// 
			// StatusBar
			// 
			this.StatusBar.Location = new System.Drawing.Point(0, 311);
			this.StatusBar.Name = "StatusBar";
			this.StatusBar.Size = new System.Drawing.Size(624, 22);
			this.StatusBar.SizingGrip = false;
			this.StatusBar.TabIndex = 1;
			// 
			// QuitButton
			// 
			this.QuitButton.Location = new System.Drawing.Point(448, 8);
			this.QuitButton.Name = "QuitButton";
			this.QuitButton.TabIndex = 2;
			this.QuitButton.Text = "Quit";
			this.QuitButton.Click += new System.EventHandler(this.QuitButton_Click);
			// 
			// SetUpButton
			// 
			this.SetUpButton.Location = new System.Drawing.Point(8, 8);
			this.SetUpButton.Name = "SetUpButton";
			this.SetUpButton.TabIndex = 3;
			this.SetUpButton.Text = "Port Setup";
			this.SetUpButton.Click += new System.EventHandler(this.SetUpButton_Click);
			// 
			// HeartBeatCheck
			// 
			this.HeartBeatCheck.Location = new System.Drawing.Point(99, 9);
			this.HeartBeatCheck.Name = "HeartBeatCheck";
			this.HeartBeatCheck.TabIndex = 4;
			this.HeartBeatCheck.Text = "HeartBeat";
			this.HeartBeatCheck.Click += new System.EventHandler(this.HeartBeatCheck_Click);
			// 
			// LogList
			// 
			this.LogList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					  this.columnHeader1,
																					  this.columnHeader2,
																					  this.columnHeader3});
			this.LogList.HideSelection = false;
			this.LogList.Location = new System.Drawing.Point(8, 56);
			this.LogList.Name = "LogList";
			this.LogList.Size = new System.Drawing.Size(608, 240);
			this.LogList.TabIndex = 5;
			this.LogList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Time";
			this.columnHeader1.Width = 100;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Description";
			this.columnHeader2.Width = 250;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Information";
			this.columnHeader3.Width = 150;
			// 
			// WinForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(624, 333);
			this.Controls.Add(this.LogList);
			this.Controls.Add(this.HeartBeatCheck);
			this.Controls.Add(this.SetUpButton);
			this.Controls.Add(this.QuitButton);
			this.Controls.Add(this.StatusBar);
			this.Controls.Add(this.axswSecsX1);
			this.Name = "WinForm";
			this.Text = "SECSPack ActiveX - C# .NET Sample";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.WinForm_Closing);
			this.Load += new System.EventHandler(this.WinForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.axswSecsX1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// The main entry point for the application.
		[STAThread]
		static void Main() 
		{
			Application.Run(new WinForm());
		}

		private void CommDelayTimer_Timer(object sender, System.EventArgs e)
		{
			// Builds S1F13 with a reply expected and the equipment's MDLN/SOFTREV list.
			// The timer stops after each send, so only one handshake is outstanding at a time;
			// a refused reply or an error restarts it.
			swSecsGemX.swSecsTransaction trans = axswSecsX1.CreateTransaction(1,13,true);
			// The root's first child is the container for the two ASCII items. Its own type is
			// left as the control creates it.
			swSecsGemX.swSecsItem item = trans.Primary.RootItem.AddNewItem();
			swSecsGemX.swSecsItem subitem = item.AddNewItem();
			subitem.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
			subitem.DataAsText = "MDLN";
			subitem = item.AddNewItem();
			subitem.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
			subitem.DataAsText = "SOFTREV";
			axswSecsX1.Initiate(trans);
			CommDelayTimer.Enabled = false;
		}

		private void WinForm_Load(object sender, System.EventArgs e)
		{
			Communicating = false;
			StatusBar.Text = "GEM not communicating";
			// The first S1F13 does not go out here. It is sent one CommDelayTimer interval (10000
			// ms) after OnSessionOpened enables the timer.
			axswSecsX1.OpenSession();
		}

		private void QuitButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void WinForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The session is closed as the window closes, and the close is never cancelled.
			axswSecsX1.CloseSession();
		}

		private void SetUpButton_Click(object sender, System.EventArgs e)
		{
			// The session is closed around Configure and then reopened. If the reopen raises
			// OnSessionOpened, the handshake starts again from the beginning.
			axswSecsX1.CloseSession();
			axswSecsX1.Configure("SECS Port Setup");
			axswSecsX1.OpenSession();
		}

		private void HeartBeatTimer_Timer(object sender, System.EventArgs e)
		{
			// S1F1 with no body and a reply expected, sent every 60000 ms while enabled. Its S1F2
			// reply is ignored by the secondary handler, and only a failure reaches
			// OnTransactionError.
			swSecsGemX.swSecsTransaction trans = axswSecsX1.CreateTransaction(1,1,true);
			axswSecsX1.Initiate(trans);
		}

		private void axswSecsX1_OnSecondaryReceived(object sender, AxswSecsGemX.IswSecsXEvents_OnSecondaryReceivedEvent e)
		{
			// Only answers to our own S1F13 are examined, so heartbeat replies fall through with
			// no effect.
			if ((e.transaction.Primary.SecsStream == 1) && (e.transaction.Primary.SecsFunction == 13))
			{
				if ((e.transaction.Secondary.SecsStream == 1) && (e.transaction.Secondary.SecsFunction == 14))
				{
					// COMMACK
					swSecsGemX.swSecsItem item = e.transaction.Secondary.RootItem.get_Item(0).get_Item(0);
					// Acceptance needs root → first list → first item to be one binary byte equal
					// to 0. For example, a byte of 1 re-enables CommDelayTimer, so another S1F13
					// goes out 10 seconds later.
					if ((item != null) && (item.ItemType == swSecsGemX.TxSecsItemType.SECS_BINARY) && (item.ItemSize == 1) && (item.get_ElementAsLong(0) == 0))
					{	// COMMACK OK ...
						Communicating = true;
						StatusBar.Text = "GEM communicating";
						if (HeartBeatCheck.Checked)
							HeartBeatTimer.Enabled = true;
					}
					else
						CommDelayTimer.Enabled = true;	// COMMACK REJECTED ...				
				}
				else
					CommDelayTimer.Enabled = true;		// NOT COMMACK ...
			}
		}

		private void axswSecsX1_OnPrimaryReceived(object sender, AxswSecsGemX.IswSecsXEvents_OnPrimaryReceivedEvent e)
		{
			swSecsGemX.swSecsItem item;
			swSecsGemX.swSecsItem subitem;

			// The host's S1F13 is answered whether or not we are communicating. The reply is a
			// list holding COMMACK 0 and a nested list of the two ASCII items.
			if ((e.transaction.Primary.SecsStream == 1) && (e.transaction.Primary.SecsFunction == 13))
			{
				subitem = e.transaction.Secondary.RootItem.AddNewItem();
				item = subitem.AddNewItem();
				item.ItemType = swSecsGemX.TxSecsItemType.SECS_BINARY;
				item.ItemSize = 1;
				item.set_ElementAsLong(0, 0);
				// subitem now points at the nested list, so the next two items go inside it rather
				// than beside COMMACK.
				subitem = subitem.AddNewItem();
				item = subitem.AddNewItem();
				item.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
				item.DataAsText = "MDLN";
				item = subitem.AddNewItem();
				item.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
				item.DataAsText = "SOFTREV";
				axswSecsX1.Reply(e.transaction);
			}
			else
			if (Communicating)
			{
				if ((e.transaction.Primary.SecsStream == 1) && (e.transaction.Primary.SecsFunction == 1))
				{
					subitem = e.transaction.Secondary.RootItem.AddNewItem();
					item = subitem.AddNewItem();
					item.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
					item.DataAsText = "MDLN";
					item = subitem.AddNewItem();
					item.ItemType = swSecsGemX.TxSecsItemType.SECS_ASCII;
					item.DataAsText = "SOFTREV";
					axswSecsX1.Reply(e.transaction);
				}
				else
					if (e.transaction.Primary.ReplyExpected)
				{
					// Any other primary that expects a reply is answered with function 0, which
					// SECS-II uses to abort the transaction.
					e.transaction.Secondary.SecsFunction = 0;
					axswSecsX1.Reply(e.transaction);
				}
			}
			else
				if (e.transaction.Primary.ReplyExpected)
			{
				// Before the handshake, even S1F1 gets a function-0 reply here. S1F13 is the only
				// primary answered normally.
				e.transaction.Secondary.SecsFunction = 0;
				axswSecsX1.Reply(e.transaction);
			}
		}

		private void axswSecsX1_OnSecondarySent(object sender, AxswSecsGemX.IswSecsXEvents_OnSecondarySentEvent e)
		{
			// Sending our own S1F14 completes the handshake from this side, so the same state
			// change is made as when the host's S1F14 accepts ours.
			if ((e.transaction.Secondary.SecsStream == 1) && (e.transaction.Secondary.SecsFunction == 14))
			{
				Communicating = true;
				StatusBar.Text = "GEM communicating";
				if (HeartBeatCheck.Checked)
					HeartBeatTimer.Enabled = true;
			}
		}

		private void axswSecsX1_OnTransactionError(object sender, AxswSecsGemX.IswSecsXEvents_OnTransactionErrorEvent e)
		{
			// Any failed transaction, heartbeat included, drops the link state and schedules a new
			// S1F13 10 seconds later.
			HeartBeatTimer.Enabled = false;
			Communicating = false;
			StatusBar.Text = "GEM not communicating";
			CommDelayTimer.Enabled = true;
		}

		private void axswSecsX1_OnSessionOpened(object sender, System.EventArgs e)
		{
			CommDelayTimer.Enabled = true;
		}

		private void axswSecsX1_OnSessionClosed(object sender, System.EventArgs e)
		{
			// Unlike a transaction error, no retry is scheduled. The handshake waits for the next
			// OnSessionOpened.
			HeartBeatTimer.Enabled = false;
			Communicating = false;
			StatusBar.Text = "GEM Not communicating";
			CommDelayTimer.Enabled = false;
		}

		private void axswSecsX1_OnReopeningSession(object sender, System.EventArgs e)
		{
			HeartBeatTimer.Enabled = false;
			Communicating = false;
			StatusBar.Text = "GEM Not communicating";
			CommDelayTimer.Enabled = false;
		}

		private void HeartBeatCheck_Click(object sender, System.EventArgs e)
		{
			// Checking the box starts the heartbeat only once communicating. Otherwise the box is
			// rechecked when a handshake completes.
			if (Communicating && HeartBeatCheck.Checked)
				HeartBeatTimer.Enabled = true;
			else
				HeartBeatTimer.Enabled = false;
		}

		private void axswSecsX1_OnLog(object sender, AxswSecsGemX.IswSecsXEvents_OnLogEvent e)
		{
			// Values fill the Time, Description and Information columns in that order.
			ListViewItem item = LogList.Items.Add(e.logTime);
			item.SubItems.Add(e.logText);
			item.SubItems.Add(e.logInfo);
		}
	}
}
