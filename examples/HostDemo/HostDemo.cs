// Example host: loads HostExn as a host application does and prints what comes back.
using System;
using System.Windows.Forms;
using HostExn;
using ILStandardLIB;

namespace HostDemo
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			string param = args.Length > 0 ? args[0] : "";
			ExnIntfc exn = new ExnIntfc();
			if (ilStandardLIB.ReadToken("IsNonModal", param, ";") == "")
			{
				// As a COM caller with no window of its own does.
				bool result = exn.RunExn(param);
				Console.WriteLine("RunExn: {0}, Flag: {1}", result, exn.Flag);
				return;
			}

			Form mainWindow = new Form { Text = "HostDemo" };
			mainWindow.Shown += (s, e) =>
			{
				bool result = exn.RunExnEx(param, msg => Console.WriteLine("To host: " + msg), mainWindow);
				Console.WriteLine("RunExnEx: {0}", result);
				if (exn.HostForm == null)
					Console.WriteLine("Flag: " + exn.Flag);
				else
					exn.HostForm.FormClosed += (o, a) => Console.WriteLine("Flag: " + exn.Flag);
			};
			Application.Run(mainWindow);
		}
	}
}
