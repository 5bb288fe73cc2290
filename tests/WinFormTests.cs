/*
 * End-to-end tests that show the WinForm and connect stub controls to its control as hosts,
 * recording every primary and reply those hosts receive. The stub controls act only on their timer
 * ticks, so nothing moves unless messages are pumped, and every wait goes through Pump with a
 * deadline. Private timers of the form are reached by reflection to shorten them. Each test then
 * checks the status bar text, the log rows or the count of received messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Thread = System.Threading.Thread;
using System.Windows.Forms;
using AxswSecsGemX;
using swSecsGemX;
using swSecsXCSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the real WinForm on a free port and plays the SECS host with a second control in active mode.
public class WinFormTests : IDisposable
{
	private WinForm form = new WinForm();
	private AxswSecsX control;
	private int port = FreePort();
	private List<AxswSecsX> hosts = new List<AxswSecsX>();
	/// <summary>
	/// Shared by all hosts of a test: primaries holds what the equipment sent, and replies holds
	/// the secondaries it answered with.
	/// </summary>
	private List<swSecsMessage> primaries = new List<swSecsMessage>(), replies = new List<swSecsMessage>();
	/// <summary>
	/// opened counts OnSessionOpened over all hosts; lost counts OnReopeningSession, which a host
	/// raises only when a selected link drops.
	/// </summary>
	private int opened, lost;

	public WinFormTests()
	{
		control = form.Controls.OfType<AxswSecsX>().Single();
		control.Port = port;
		// Sets the form's private CommDelayTimer to 200 ms through reflection, before the form is
		// shown.
		Timer("CommDelayTimer").Interval = 200;
	}

	public void Dispose()
	{
		form.Close();
		hosts.ForEach(h => h.CloseSession());
		// Pumps for 100 ms so the events the stubs have queued for their next tick still run
		// before anything is disposed.
		Pump(() => false, 100);
		form.Dispose();
		hosts.ForEach(h => h.Dispose());
	}

	private static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Calls DoEvents every 5 ms until done holds or the time runs out, then returns done once
	/// more; with () =&gt; false it simply waits the full time.
	/// </summary>
	private static bool Pump(Func<bool> done, int milliseconds = 5000)
	{
		for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); !done() && DateTime.Now < end; Thread.Sleep(5))
			Application.DoEvents();
		return done();
	}

	private Timer Timer(string name)
	{
		// Throws if WinForm has no private instance field of that name.
		return (Timer)typeof(WinForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	private T Find<T>(string text = null) where T : Control
	{
		// Single throws unless exactly one control of type T matches; a null text matches any.
		return form.Controls.OfType<T>().Single(c => text == null || c.Text == text);
	}

	private string Status => Find<StatusBar>().Text;

	private int Count(int stream, int function)
	{
		return primaries.Count(m => m.SecsStream == stream && m.SecsFunction == function);
	}

	// A host that answers each S1F13 with the next COMMACK of the list (-1 sends S1F0) and each S1F1 while answerS1F1.
	private AxswSecsX Host(int port, params int[] commacks)
	{
		AxswSecsX host = new AxswSecsX { Active = true, Port = port };
		host.OnSessionOpened += (s, e) => opened++;
		host.OnReopeningSession += (s, e) => lost++;
		host.OnSecondaryReceived += (s, e) => replies.Add(e.transaction.Secondary);
		host.OnPrimaryReceived += (s, e) =>
		{
			primaries.Add(e.transaction.Primary);
			// primaries already holds this message, so n is the zero-based index of this S1F13
			// among all hosts; with commacks 1, -1, 0 the third S1F13 gives n = 2 and COMMACK 0.
			int n = Count(1, 13) - 1;
			if (e.transaction.Primary.SecsFunction == 13 && n < commacks.Length)
			{
				swSecsItem list = e.transaction.Secondary.RootItem.AddNewItem();
				if (commacks[n] < 0)
					e.transaction.Secondary.SecsFunction = 0;
				swSecsItem commack = list.AddNewItem();
				commack.ItemType = TxSecsItemType.SECS_BINARY;
				commack.ItemSize = 1;
				commack.set_ElementAsLong(0, commacks[n]);
				host.Reply(e.transaction);
			}
			else if (e.transaction.Primary.SecsFunction == 1 && answerS1F1)
				host.Reply(e.transaction);
		};
		host.OpenSession();
		hosts.Add(host);
		// Waits until this host's session is selected, since each earlier host has already raised
		// its own OnSessionOpened.
		Assert.True(Pump(() => opened == hosts.Count));
		return host;
	}

	/// <summary>
	/// While false, an S1F1 from the equipment goes unanswered and can only end in a T3 timeout.
	/// </summary>
	private bool answerS1F1 = true;

	private swSecsMessage Send(AxswSecsX host, int stream, int function, bool replyExpected = true)
	{
		int before = replies.Count;
		host.Initiate(host.CreateTransaction(stream, function, replyExpected));
		// Returns the newest reply a host received, or null if none came; a send with no reply
		// expected only waits 300 ms.
		return Pump(() => replies.Count > before, replyExpected ? 5000 : 300) ? replies.Last() : null;
	}

	private void ClickHeartBeat()
	{
		// Calls the protected OnClick through reflection, which toggles the check box as a user
		// click would.
		typeof(CheckBox).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find<CheckBox>(), new object[] { EventArgs.Empty });
	}

	[Fact]
	public void StartShowsTheWindowAndAcceptsAHost()
	{
		form.Show();
		Assert.NotNull(Find<Button>("Port Setup"));
		Assert.NotNull(Find<Button>("Quit"));
		Assert.NotNull(Find<CheckBox>("HeartBeat"));
		Assert.Equal("GEM not communicating", Status);
		Host(port);
	}

	[Fact]
	public void EachLogLineBecomesARow()
	{
		List<string[]> logged = new List<string[]>();
		control.OnLog += (s, e) => logged.Add(new[] { e.logTime, e.logText, e.logInfo });
		form.Show();
		Host(port);
		Pump(() => false, 100);
		IEnumerable<string[]> rows = Find<ListView>().Items.Cast<ListViewItem>().Select(r => r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text).ToArray());
		Assert.Equal(logged, rows);
		Assert.Contains(logged, l => l[1] == "Session opened");
	}

	[Fact]
	public void LinkLossLeavesNotCommunicatingAndTheSessionOpenForTheNextHost()
	{
		form.Show();
		Host(port, 0);
		Assert.True(Pump(() => Status == "GEM communicating"));
		hosts[0].CloseSession();
		// The host closing its socket makes the form's control lose the link; the expected text
		// here has a capital N, unlike the start-up text.
		Assert.True(Pump(() => Status == "GEM Not communicating"));
		// A second host can still connect on the same port, so the form keeps listening after the
		// loss.
		Host(port);
	}

	[Fact]
	public void QuitClosesTheWindowAndTheSession()
	{
		form.Show();
		Host(port);
		Find<Button>("Quit").PerformClick();
		Assert.True(form.IsDisposed || !form.Visible);
		// The host sees its selected link drop once the form goes away.
		Assert.True(Pump(() => lost == 1));
	}

	[Fact]
	public void EquipmentHandshakeRetriesUntilCommackIsZero()
	{
		form.Show();
		Host(port, 1, -1, 0);
		Assert.True(Pump(() => Status == "GEM communicating"));
		// COMMACK 1, then an S1F0, then COMMACK 0: three S1F13 messages in all before the status
		// changes.
		Assert.Equal(3, Count(1, 13));
	}

	[Fact]
	public void EquipmentHandshakeOnTheWire()
	{
		form.Show();
		using (TcpClient peer = new TcpClient("127.0.0.1", port))
		{
			NetworkStream stream = peer.GetStream();
			// A raw HSMS Select.req: length 10, session 0xFFFF, SType 1, system bytes 7.
			stream.Write(new byte[] { 0, 0, 0, 10, 0xFF, 0xFF, 0, 0, 0, 1, 0, 0, 0, 7 }, 0, 14);
			// 14 bytes of Select.rsp, followed by the 31-byte S1F13 frame (4 length bytes plus
			// 27).
			byte[] frames = new byte[14 + 31];
			Assert.True(Pump(() => peer.Available >= frames.Length));
			stream.Read(frames, 0, frames.Length);
			// The Select.rsp echoes system bytes 7 and carries status 0.
			Assert.Equal(new byte[] { 0, 0, 0, 10, 0xFF, 0xFF, 0, 0, 0, 2, 0, 0, 0, 7 }, frames.Take(14));
			byte[] s1f13 = { 0, 0, 0, 27, 0, 0, 0x81, 13, 0, 0, 1, 2, 0x41, 4, (byte)'M', (byte)'D', (byte)'L', (byte)'N', 0x41, 7, (byte)'S', (byte)'O', (byte)'F', (byte)'T', (byte)'R', (byte)'E', (byte)'V' };
			// The expected S1F13 leaves out the frame's system bytes (indices 24 to 27), which the
			// equipment chooses; 0x81 is the W bit plus stream 1, and each 0x41 is ASCII with one
			// length byte.
			Assert.Equal(s1f13, frames.Skip(14).Take(10).Concat(frames.Skip(28)));
			// The body is a two-item list holding binary COMMACK 0 (0x21, 1, 0) and an empty list,
			// so 10 header bytes plus 7 give a length of 17.
			byte[] s1f14 = { 0, 0, 0, 17, 0, 0, 1, 14, 0, 0, 0, 0, 0, 0, 1, 2, 0x21, 1, 0, 1, 0 };
			// Copies the equipment's system bytes into the reply so that it matches the
			// equipment's open transaction.
			Array.Copy(frames, 24, s1f14, 10, 4);
			stream.Write(s1f14, 0, s1f14.Length);
			Assert.True(Pump(() => Status == "GEM communicating"));
		}
	}

	[Fact]
	public void HostHandshakeGetsCommackZero()
	{
		form.Show();
		AxswSecsX host = Host(port);
		// The first item of the S1F14 body is the COMMACK and the second is a list holding MDLN
		// and SOFTREV.
		swSecsItem reply = Send(host, 1, 13).RootItem.get_Item(0);
		Assert.Equal(14, replies[0].SecsFunction);
		Assert.Equal(TxSecsItemType.SECS_BINARY, reply.get_Item(0).ItemType);
		Assert.Equal(0, reply.get_Item(0).get_ElementAsLong(0));
		Assert.Equal(new[] { "MDLN", "SOFTREV" }, new[] { reply.get_Item(1).get_Item(0).DataAsText, reply.get_Item(1).get_Item(1).DataAsText });
		Assert.True(Pump(() => Status == "GEM communicating"));
	}

	[Fact]
	public void AreYouThereAndAborts()
	{
		form.Show();
		AxswSecsX host = Host(port);
		// Before any S1F13 exchange, S1F1 is answered with S1F0.
		Assert.Equal(0, Send(host, 1, 1).SecsFunction);
		Assert.Equal("S2F0", Send(host, 2, 41).ToString());
		Send(host, 1, 13);
		swSecsMessage s1f2 = Send(host, 1, 1);
		Assert.Equal(2, s1f2.SecsFunction);
		Assert.Equal("SOFTREV", s1f2.RootItem.get_Item(0).get_Item(1).DataAsText);
		swSecsMessage s2f0 = Send(host, 2, 41);
		Assert.Equal("S2F0", s2f0.ToString());
		Assert.Null(s2f0.RootItem.get_Item(0));
		// Without the W bit, no reply arrives within 300 ms.
		Assert.Null(Send(host, 2, 41, false));
		// Only the two S2F41 messages sent with W produced a logged S2F0.
		Assert.Equal(2, Find<ListView>().Items.Cast<ListViewItem>().Count(r => r.SubItems[1].Text == "Sent S2F0"));
	}

	[Fact]
	public void HeartBeatFailsAfterT3AndStopsWhenUnchecked()
	{
		// An unanswered S1F1 now fails after 0.3 s, and heartbeats come every 500 ms.
		control.T3 = 0.3;
		Timer("HeartBeatTimer").Interval = 500;
		form.Show();
		ClickHeartBeat();
		Host(port, 0, 0);
		Assert.True(Pump(() => Count(1, 1) >= 2));
		answerS1F1 = false;
		Assert.True(Pump(() => Status == "GEM not communicating"));
		// After the failure the equipment sends a second S1F13, which the host answers with the
		// second COMMACK 0.
		Assert.True(Pump(() => Count(1, 13) == 2 && Status == "GEM communicating"));
		answerS1F1 = true;
		ClickHeartBeat();
		int heartbeats = Count(1, 1);
		// Waits longer than one heartbeat interval to show that no further S1F1 follows once the
		// box is unchecked.
		Pump(() => false, 600);
		Assert.Equal(heartbeats, Count(1, 1));
	}

	[Fact]
	public void PortSetupMovesTheSessionToTheNewPort()
	{
		form.Show();
		Host(port);
		int newPort = FreePort();
		// PerformClick blocks inside the modal dialog, whose message loop still runs this timer,
		// so the timer finds the dialog, sets the new port and closes it.
		Timer closer = new Timer { Interval = 50, Enabled = true };
		closer.Tick += (s, e) =>
		{
			Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "SECS Port Setup" && f.Owner == form);
			if (dialog == null)
				return;
			closer.Dispose();
			((AxswSecsXSettings)dialog.Controls.OfType<PropertyGrid>().Single().SelectedObject).Port = newPort;
			dialog.Close();
		};
		Find<Button>("Port Setup").PerformClick();
		Assert.True(Pump(() => lost == 1 && Status == "GEM Not communicating"));
		Host(newPort);
		// Counts S1F13 messages from both hosts together.
		Assert.True(Pump(() => Count(1, 13) == 1));
	}
}
