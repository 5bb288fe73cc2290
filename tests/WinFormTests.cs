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
	private List<swSecsMessage> primaries = new List<swSecsMessage>(), replies = new List<swSecsMessage>();
	private int opened, lost;

	public WinFormTests()
	{
		control = form.Controls.OfType<AxswSecsX>().Single();
		control.Port = port;
		Timer("CommDelayTimer").Interval = 200;
	}

	public void Dispose()
	{
		form.Close();
		hosts.ForEach(h => h.CloseSession());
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

	private static bool Pump(Func<bool> done, int milliseconds = 5000)
	{
		for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); !done() && DateTime.Now < end; Thread.Sleep(5))
			Application.DoEvents();
		return done();
	}

	private Timer Timer(string name)
	{
		return (Timer)typeof(WinForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	private T Find<T>(string text = null) where T : Control
	{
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
		Assert.True(Pump(() => opened == hosts.Count));
		return host;
	}

	private bool answerS1F1 = true;

	private swSecsMessage Send(AxswSecsX host, int stream, int function, bool replyExpected = true)
	{
		int before = replies.Count;
		host.Initiate(host.CreateTransaction(stream, function, replyExpected));
		return Pump(() => replies.Count > before, replyExpected ? 5000 : 300) ? replies.Last() : null;
	}

	private void ClickHeartBeat()
	{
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
		Assert.True(Pump(() => Status == "GEM Not communicating"));
		Host(port);
	}

	[Fact]
	public void QuitClosesTheWindowAndTheSession()
	{
		form.Show();
		Host(port);
		Find<Button>("Quit").PerformClick();
		Assert.True(form.IsDisposed || !form.Visible);
		Assert.True(Pump(() => lost == 1));
	}
}
