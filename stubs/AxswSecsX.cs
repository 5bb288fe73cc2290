// Stand-in for the SECS communication control (see README): an HSMS-SS (SEMI E37) session over TCP.
// Every event is raised on the UI thread from the control's timer, never inside the call that caused it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using swSecsGemX;

namespace AxswSecsGemX
{
	public delegate void IswSecsXEvents_OnLogEventHandler(object sender, IswSecsXEvents_OnLogEvent e);
	public delegate void IswSecsXEvents_OnPrimaryReceivedEventHandler(object sender, IswSecsXEvents_OnPrimaryReceivedEvent e);
	public delegate void IswSecsXEvents_OnSecondaryReceivedEventHandler(object sender, IswSecsXEvents_OnSecondaryReceivedEvent e);
	public delegate void IswSecsXEvents_OnSecondarySentEventHandler(object sender, IswSecsXEvents_OnSecondarySentEvent e);
	public delegate void IswSecsXEvents_OnTransactionErrorEventHandler(object sender, IswSecsXEvents_OnTransactionErrorEvent e);

	public class IswSecsXEvents_OnLogEvent { public string logTime, logText, logInfo; }
	public class IswSecsXEvents_TransactionEvent { public swSecsTransaction transaction; }
	public class IswSecsXEvents_OnPrimaryReceivedEvent : IswSecsXEvents_TransactionEvent { }
	public class IswSecsXEvents_OnSecondaryReceivedEvent : IswSecsXEvents_TransactionEvent { }
	public class IswSecsXEvents_OnSecondarySentEvent : IswSecsXEvents_TransactionEvent { }
	public class IswSecsXEvents_OnTransactionErrorEvent : IswSecsXEvents_TransactionEvent { }

	/// What the Port Setup dialog edits.
	public class AxswSecsXSettings
	{
		public bool Active { get; set; }
		public string Host { get; set; } = "127.0.0.1";
		public int Port { get; set; } = 5000;
		[Description("Reply timeout in seconds")] public double T3 { get; set; } = 45;
	}

	public class AxswSecsX : Control, ISupportInitialize
	{
		private const int RetrySeconds = 10;
		private Timer timer = new Timer { Interval = 20, Enabled = true };
		private Queue<Action> events = new Queue<Action>();
		private Dictionary<uint, swSecsTransaction> outstanding = new Dictionary<uint, swSecsTransaction>();
		private List<byte> received = new List<byte>();
		private TcpListener listener;
		private TcpClient client;
		private IAsyncResult connecting;
		private Socket link;
		private bool open, selected;
		private DateTime retryAt;
		private uint systemBytes;
		private AxswSecsXSettings settings = new AxswSecsXSettings();

		public event EventHandler OnSessionOpened, OnSessionClosed, OnReopeningSession;
		public event IswSecsXEvents_OnLogEventHandler OnLog;
		public event IswSecsXEvents_OnPrimaryReceivedEventHandler OnPrimaryReceived;
		public event IswSecsXEvents_OnSecondaryReceivedEventHandler OnSecondaryReceived;
		public event IswSecsXEvents_OnSecondarySentEventHandler OnSecondarySent;
		public event IswSecsXEvents_OnTransactionErrorEventHandler OnTransactionError;

		/// Session settings, used by the next OpenSession.
		public bool Active { get => settings.Active; set => settings.Active = value; }
		public string Host { get => settings.Host; set => settings.Host = value; }
		public int Port { get => settings.Port; set => settings.Port = value; }
		public double T3 { get => settings.T3; set => settings.T3 = value; }

		/// <summary>
		/// The state is only stored here and applies nothing; an AxHost uses its OcxState to
		/// restore the ActiveX control's persisted properties.
		/// </summary>
		public AxHost.State OcxState { get; set; }

		public AxswSecsX()
		{
			timer.Tick += Poll;
		}

		public void BeginInit() { }
		public void EndInit() { }

		public void OpenSession()
		{
			open = true;
			retryAt = DateTime.MinValue;
			Log("Session opening", (Active ? "active " + Host : "passive") + ":" + Port);
			if (Active)
				return;
			try
			{
				listener = new TcpListener(IPAddress.Any, Port);
				listener.Start();
			}
			catch (SocketException x)
			{
				Log("Cannot listen", x.Message);
				listener = null;
			}
		}

		public void CloseSession()
		{
			open = false;
			if (listener != null)
				listener.Stop();
			listener = null;
			Drop();
			Log("Session closed", "");
			Raise(() => OnSessionClosed?.Invoke(this, EventArgs.Empty));
		}

		/// Edits the session settings in a modal dialog owned by the form.
		public void Configure(string caption)
		{
			using (Form dialog = new Form { Text = caption, ClientSize = new System.Drawing.Size(300, 200) })
			{
				dialog.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = settings });
				dialog.ShowDialog(FindForm());
			}
		}

		public swSecsTransaction CreateTransaction(int stream, int function, bool replyExpected)
		{
			return new swSecsTransaction { Primary = new swSecsMessage { SecsStream = stream, SecsFunction = function, ReplyExpected = replyExpected } };
		}

		public void Initiate(swSecsTransaction t)
		{
			t.SystemBytes = ++systemBytes;
			if (!selected || !Send(Header(0, t.Primary), t.SystemBytes, t.Primary))
			{
				Log("Not sent, no link", t.Primary.ToString());
				Raise(() => OnTransactionError?.Invoke(this, new IswSecsXEvents_OnTransactionErrorEvent { transaction = t }));
			}
			else if (t.Primary.ReplyExpected)
			{
				t.Deadline = DateTime.Now.AddSeconds(T3);
				outstanding[t.SystemBytes] = t;
			}
		}

		public void Reply(swSecsTransaction t)
		{
			if (selected && Send(Header(t.SessionId, t.Secondary), t.SystemBytes, t.Secondary))
				Raise(() => OnSecondarySent?.Invoke(this, new IswSecsXEvents_OnSecondarySentEvent { transaction = t }));
			else
				Log("Not sent, no link", t.Secondary.ToString());
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				timer.Dispose();
			base.Dispose(disposing);
		}

		private void Raise(Action raise)
		{
			events.Enqueue(raise);
		}

		private void Log(string text, string info)
		{
			string time = DateTime.Now.ToString("HH:mm:ss.fff");
			Raise(() => OnLog?.Invoke(this, new IswSecsXEvents_OnLogEvent { logTime = time, logText = text, logInfo = info }));
		}

		private void Poll(object sender, EventArgs e)
		{
			if (listener != null && listener.Pending())
			{
				Socket accepted = listener.AcceptSocket();
				if (link != null)
					accepted.Close();
				else
				{
					link = accepted;
					Log("Connected", link.RemoteEndPoint.ToString());
				}
			}
			if (Active && open && link == null && connecting == null && DateTime.Now >= retryAt)
			{
				client = new TcpClient();
				connecting = client.BeginConnect(Host, Port, null, null);
			}
			if (connecting != null && connecting.IsCompleted)
				Connected();
			if (link != null)
				Receive();
			foreach (swSecsTransaction t in outstanding.Values.Where(t => DateTime.Now > t.Deadline).ToList())
			{
				outstanding.Remove(t.SystemBytes);
				Log("T3 timeout", t.Primary.ToString());
				Raise(() => OnTransactionError?.Invoke(this, new IswSecsXEvents_OnTransactionErrorEvent { transaction = t }));
			}
			while (events.Count > 0)
				events.Dequeue()();
		}

		private void Connected()
		{
			try
			{
				client.EndConnect(connecting);
				link = client.Client;
				Log("Connected", link.RemoteEndPoint.ToString());
				Send(new byte[] { 0xFF, 0xFF, 0, 0, 0, 1 }, ++systemBytes, "Select.req");
			}
			catch (SocketException x)
			{
				Log("Cannot connect", x.Message);
				client.Close();
				retryAt = DateTime.Now.AddSeconds(RetrySeconds);
			}
			connecting = null;
		}

		private void Receive()
		{
			try
			{
				if (link.Poll(0, SelectMode.SelectRead))
				{
					byte[] chunk = new byte[link.Available];
					if (chunk.Length == 0)
						throw new SocketException((int)SocketError.ConnectionReset);
					link.Receive(chunk);
					received.AddRange(chunk);
				}
				while (link != null && received.Count >= 14)
				{
					int length = received[0] << 24 | received[1] << 16 | received[2] << 8 | received[3];
					if (received.Count < 4 + length)
						break;
					byte[] frame = received.GetRange(4, length).ToArray();
					received.RemoveRange(0, 4 + length);
					Frame(frame);
				}
			}
			catch (Exception x) when (x is SocketException || x is ArgumentException || x is IndexOutOfRangeException)
			{
				Lost(x.Message);
			}
		}

		private void Frame(byte[] frame)
		{
			uint system = (uint)(frame[6] << 24 | frame[7] << 16 | frame[8] << 8 | frame[9]);
			switch (frame[5])
			{
				case 0:
					if (selected)
						Data(frame, system);
					break;
				case 1:
					Send(new byte[] { 0xFF, 0xFF, 0, (byte)(selected ? 1 : 0), 0, 2 }, system, "Select.rsp");
					Selected();
					break;
				case 2:
					if (frame[3] == 0)
						Selected();
					else
						Lost("Select refused");
					break;
				case 5:
					Send(new byte[] { 0xFF, 0xFF, 0, 0, 0, 6 }, system, "Linktest.rsp");
					break;
				case 9:
					Lost("Separate");
					break;
			}
		}

		private void Data(byte[] frame, uint system)
		{
			swSecsMessage message = new swSecsMessage { SecsStream = frame[2] & 0x7F, SecsFunction = frame[3], ReplyExpected = frame[2] > 0x7F };
			if (frame.Length > 10)
			{
				int position = 10;
				message.RootItem.items.Add(swSecsItem.Read(frame, ref position));
			}
			Log("Received " + message, "system " + system);
			swSecsTransaction t;
			if (message.SecsFunction % 2 == 1)
			{
				t = new swSecsTransaction { Primary = message, Secondary = CreateTransaction(message.SecsStream, message.SecsFunction + 1, false).Primary, SystemBytes = system, SessionId = frame[0] << 8 | frame[1] };
				Raise(() => OnPrimaryReceived?.Invoke(this, new IswSecsXEvents_OnPrimaryReceivedEvent { transaction = t }));
			}
			else if (outstanding.TryGetValue(system, out t))
			{
				outstanding.Remove(system);
				t.Secondary = message;
				Raise(() => OnSecondaryReceived?.Invoke(this, new IswSecsXEvents_OnSecondaryReceivedEvent { transaction = t }));
			}
			else
				Log("Reply dropped, no open transaction", message.ToString());
		}

		private void Selected()
		{
			if (selected)
				return;
			selected = true;
			Log("Session opened", "selected");
			Raise(() => OnSessionOpened?.Invoke(this, EventArgs.Empty));
		}

		private void Lost(string reason)
		{
			bool reopening = selected;
			Drop();
			Log("Link lost", reason);
			retryAt = DateTime.Now.AddSeconds(RetrySeconds);
			if (reopening)
				Raise(() => OnReopeningSession?.Invoke(this, EventArgs.Empty));
		}

		private void Drop()
		{
			if (link != null)
			{
				link.LingerState = new LingerOption(true, 0);
				link.Close();
			}
			if (client != null)
				client.Close();
			link = null;
			client = null;
			connecting = null;
			selected = false;
			received.Clear();
			outstanding.Clear();
		}

		private static byte[] Header(int sessionId, swSecsMessage m)
		{
			return new byte[] { (byte)(sessionId >> 8), (byte)sessionId, (byte)((m.ReplyExpected ? 0x80 : 0) | m.SecsStream), (byte)m.SecsFunction, 0, 0 };
		}

		private bool Send(byte[] header, uint system, object what)
		{
			List<byte> frame = new List<byte>(header);
			frame.AddRange(BitConverter.GetBytes(system).Reverse());
			swSecsItem body = (what as swSecsMessage)?.RootItem.get_Item(0);
			if (body != null)
				body.Write(frame);
			frame.InsertRange(0, BitConverter.GetBytes(frame.Count).Reverse());
			try
			{
				link.Send(frame.ToArray());
				Log("Sent " + what, "system " + system);
				return true;
			}
			catch (SocketException x)
			{
				Lost(x.Message);
				return false;
			}
		}
	}
}
