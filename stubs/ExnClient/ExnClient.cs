// Stand-in for ExnClient.exe, the client program that HostExn's host window starts and docks (another
// product, not part of this one). It does only what the host's code expects of its client: it connects
// to the host's service, reports itself, runs a non-UI job or shows a small window, and answers the
// host's messages.
using System;
using System.IO;
using System.ServiceModel;
using System.Windows.Forms;
using ExnIPC;
using HostExn;
using ILStandardLIB;

namespace ExnClient
{
	class ClientFrm : Form, IExnCallBackService
	{
		readonly IExnService service;
		readonly FlowLayoutPanel pnlControls = new FlowLayoutPanel { Dock = DockStyle.Fill };
		readonly TextBox txtText = new TextBox { Width = 200 };
		readonly Label lblWindowState = new Label();
		bool docked;

		ClientFrm(string param)
		{
			Text = ilStandardLIB.ReadToken("ApplicationName", param, ";") + " - ExnClient";
			pnlControls.Controls.Add(txtText);
			AddButton("Set flag", CxClientMessage.UPDATE_CONTROLS_ON_CXN);
			AddButton("To application", MessageFromHost.TO_CXN_PROCESS);
			AddButton("Close", MessageFromHost.CLOSE_CXN_APP);
			pnlControls.Controls.Add(lblWindowState);
			Controls.Add(pnlControls);
			if (ilStandardLIB.ReadToken("TryToDock", param, ";") == "1")
				Shown += (s, e) => Send(MessageFromHost.APP_FORM_CREATED, Handle.ToString());

			service = new DuplexChannelFactory<IExnService>(new InstanceContext(this), new NetNamedPipeBinding(),
				new EndpointAddress(ExnIPCUtil.ExnServiceBaseAddress + "/" + ExnIPCUtil.ExnServiceEndPointAddress)).CreateChannel();
			service.Connect();
			Send(CxClientMessage.LOADED, Text);
		}

		void AddButton(string text, Enum msgId)
		{
			Button button = new Button { Text = text, AutoSize = true };
			button.Click += (s, e) => Send(msgId, txtText.Text);
			pnlControls.Controls.Add(button);
		}

		void Send(Enum msgId, string message)
		{
			service.SendMessage(Convert.ToInt32(msgId), message);
		}

		// Host calls arrive on the channel's reading thread.
		public void SendCallbackMessage(int msgId, string message)
		{
			BeginInvoke((MethodInvoker)(() => HandleHostMessage((MessageFromHost)msgId, message)));
		}

		void HandleHostMessage(MessageFromHost msgId, string message)
		{
			switch (msgId)
			{
				case MessageFromHost.CLIENT_DOCKED:
					docked = message == "1";
					if (docked)
						Send(MessageFromHost.RESIZE_HOST, null);
					break;
				case MessageFromHost.WINDOW_STATE:
					lblWindowState.Text = message;
					break;
				case MessageFromHost.CXN_HOST_DOCK_CLOSE:
					Close();
					break;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!docked)
				Send(CxClientMessage.EXIT_CXN_APP, txtText.Text);
			base.OnFormClosing(e);
		}

		[STAThread]
		static void Main(string[] args)
		{
			string param = string.Join(" ", args).Replace("$ymi$", " ");
			ClientFrm form = new ClientFrm(param);
			if (!new ExnIntfc { Param = param }.IsNonUI)
			{
				Application.Run(form);
				// A docked window lies inside the host's, which closes on CXN_APP_CLOSING: it is sent once this window is gone.
				if (form.docked)
					form.Send(CxClientMessage.CXN_APP_CLOSING, null);
			}
			else if (ilStandardLIB.ReadToken("GetReleaseDate", param, ";") == "1")
				form.Send(CxClientMessage.EXIT_CXN_APP, File.GetLastWriteTime(Application.ExecutablePath).ToShortDateString());
			else
			{
				int sent = 0;
				foreach (string line in File.ReadAllLines(ilStandardLIB.ReadToken("ProjectFname", param, ";")))
					if (line.Length > 0)
					{
						form.Send(MessageFromHost.TO_CXN_PROCESS, line);
						sent++;
					}
				form.Send(CxClientMessage.EXIT_CXN_APP, sent.ToString());
			}
		}
	}
}
