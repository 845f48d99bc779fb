/*
 * Tests HostExn's client runs, its non-UI rule, ReadToken and the window-placement calls. Every
 * test that makes windows or starts a run hands its body to OnHostThread, which queues it on the
 * single STA thread, waits up to 60 seconds and rethrows any error on the test's thread. Field
 * reads the host form's private state by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HostExn;
using ILStandardLIB;
using Microsoft.Win32;
using WinApiInterface;
using Xunit;

public class HostExnTests
{
	// The host's UI thread, one for all tests as in a host: Mono's WinForms posts to the first thread that made a form.
	static readonly BlockingCollection<ThreadStart> hostThread = new BlockingCollection<ThreadStart>();

	static HostExnTests()
	{
		// The thread runs queued bodies one at a time for the life of the process; being a
		// background thread, it does not keep the process alive.
		Thread thread = new Thread(() => { foreach (ThreadStart work in hostThread.GetConsumingEnumerable()) work(); }) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	static void OnHostThread(ThreadStart body)
	{
		Exception error = null;
		ManualResetEvent done = new ManualResetEvent(false);
		// The exception is caught so that it cannot end the loop and with it the thread for later
		// tests; done is set either way.
		hostThread.Add(() => { try { body(); } catch (Exception ex) { error = ex; } done.Set(); });
		Assert.True(done.WaitOne(60000), "the run did not end");
		if (error != null)
			throw new TargetInvocationException(error);
	}

	static object Field(object target, string name)
	{
		// A wrong name makes GetField return null, so GetValue then throws a
		// NullReferenceException.
		return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
	}

	[Fact]
	public void NonUiProjectRunPassesEachLineAndReturnsTheClientsCount()
	{
		string project = Path.GetTempFileName();
		// The expected output holds two lines and a count of "2", so the empty middle line must be
		// skipped.
		File.WriteAllLines(project, new[] { "first", "", "second" });
		List<string> toHost = new List<string>();
		ExnIntfc exn = new ExnIntfc();
		bool result = false;
		OnHostThread(() => result = exn.RunExnEx("Host=AMP;ApplicationName=ampSSExtraxion;ProjectFname=" + project, toHost.Add, null));
		// The file is deleted before the asserts, so a failing assert leaves no file behind.
		File.Delete(project);
		Assert.True(result);
		Assert.Equal(new[] { "first", "second" }, toHost);
		Assert.Equal("2", exn.Flag);
	}

	[Fact]
	public void DockedModelessRunClosesThroughTheClientAndSavesThePlacement()
	{
		// Clearing the key stops the last assert from passing on a value saved by an earlier run;
		// false means an absent key is no error.
		Registry.CurrentUser.DeleteSubKeyTree("Software\\Extraxion\\ExnMainChildFrm", false);
		ExnIntfc exn = new ExnIntfc();
		bool result = false;
		string placement = null;
		Process client = null;
		OnHostThread(() =>
		{
			Form owner = new Form();
			owner.Shown += (s, e) =>
			{
				result = exn.RunExnEx("Host=Cxn;ApplicationName=Test;IsNonModal=1", null, owner);
				HostFrm host = exn.HostForm;
				// Closing the host closes the owner, which ends Application.Run and so the body.
				host.FormClosed += (o, a) => owner.Close();
				System.Windows.Forms.Timer whenDocked = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
				whenDocked.Tick += (o, a) =>
				{
					if ((IntPtr)Field(host, "hWndDocked") == IntPtr.Zero)
						return;
					whenDocked.Stop();
					client = (Process)Field(host, "m_ExnClient");
					// The placement is read before Close, so the registry must then hold exactly
					// the placement the window had when it closed.
					placement = WindowPlacement.GetPlacement(host.Handle);
					host.Close();
				};
			};
			Application.Run(owner);
		});
		Assert.True(result);
		Assert.True(client.WaitForExit(10000));
		Assert.Equal(placement, Registry.GetValue(ilStandardLIB.RegKey("Extraxion\\ExnMainChildFrm"), "WindowPlacement", ""));
	}

	[Fact]
	public void IsNonUiFollowsTheAmpRule()
	{
		Func<string, bool> isNonUI = param => new ExnIntfc { Param = param }.IsNonUI;
		Assert.True(isNonUI("Host=AMP;ApplicationName=ampSSExtraxion;ProjectFname=p"));
		Assert.False(isNonUI("Host=AMP;ApplicationName=ampSSExtraxion"));
		Assert.False(isNonUI("Host=AMP;ApplicationName=other;ProjectFname=p"));
		// "amp" in lower case passes, so the Host check ignores case, and GetReleaseDate=1 needs
		// no ampSSExtraxion.
		Assert.True(isNonUI("Host=amp;ApplicationName=other;GetReleaseDate=1"));
		Assert.False(isNonUI("Host=Cxn;ApplicationName=ampSSExtraxion;ProjectFname=p;GetReleaseDate=1"));
	}

	[Fact]
	public void ReadTokenGivesEmptyForAnAbsentToken()
	{
		Assert.Equal("", ilStandardLIB.ReadToken("ProjectFname", "Host=AMP;ApplicationName=x;alcdev", ";"));
	}

	[Fact]
	public void WindowCallsApplyPlacementsAndRefuseWhatIsNoWindow()
	{
		OnHostThread(() =>
		{
			using (Form form = new Form())
			{
				form.Show();
				Assert.True(WindowPlacement.SetPlacement(form.Handle, "0,1,-1,-1,-1,-1,40,50,340,250"));
				Assert.Equal("0,1,-1,-1,-1,-1,40,50,340,250", WindowPlacement.GetPlacement(form.Handle));
				// Nine values are refused before any Win32 call.
				Assert.False(WindowPlacement.SetPlacement(form.Handle, "0,1,-1,-1,-1,-1,40,50,340"));
				int result = 0;
				Assert.Equal(IntPtr.Zero, WinApiIntfc.SetPrnt(new IntPtr(0x3fffffff), form.Handle, ref result));
			}
		});
	}
}
