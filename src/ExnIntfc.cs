/*
 * Starts ExnClient.exe as a separate process and wraps it in a WinForms host window, optionally
 * re-parenting the client's main window into a panel. RunExn builds a semicolon-delimited
 * parameter string, opens a named-pipe WCF service and then shows HostFrm, whose Load handler
 * launches the client. The client reports back through ExnService.SendMessage, which reaches the
 * form through the static ExnIntfc.hostFrm, and the host replies through the static
 * ExnService.Callback captured in Connect. Both statics hold only the most recent form and client
 * channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using ILStandardLIB;
using ExnIPC;
using WinApiInterface;

namespace HostExn
{
	/// <summary>
	/// Carries TO_CXN_PROCESS messages from the client back to an in-process caller that supplied
	/// one through RunExnEx.
	/// </summary>
	public delegate void MessageToHost(string msg);

	[ComVisible(true), Guid("E0AE59EE-2943-4828-869B-6E67C545C276"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IExnIntfc
	{
		bool RunExn(string param);
		String Flag { get; set; }
	}

	/// <summary>
	/// Not COM-visible; RunExnEx adds the message callback and owner form before delegating to
	/// RunExn.
	/// </summary>
	public interface IExnIntfcEx
	{ 
		bool RunExnEx(string param, MessageToHost messageToHost ,Form ownerForm);
		HostFrm HostForm { get; }
	}
	
	[ComVisible(true), Guid("602524E2-45EF-4711-961D-0567B6686BE5"), ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(IExnIntfc))]
	public class ExnIntfc : IExnIntfc,IExnIntfcEx
	{
		/// <summary>
		/// Stays null when RunExn is called directly, so SendMessageToHost then drops messages.
		/// </summary>
		MessageToHost m_MessageToHost = null;
		public static HostFrm hostFrm;

		public Form OwnerForm;

		public String Flag { get; set; }
		public string ExnClientExe { get; set; }
		public string Param { get; set; }

		public HostFrm HostForm
		{
			get { return hostFrm; }
		}

		/// <summary>
		/// True only for Host=AMP, and only when either ApplicationName is ampSSExtraxion with a
		/// non-empty ProjectFname, or GetReleaseDate is "1". For example,
		/// "Host=AMP;GetReleaseDate=1" gives true and "Host=Cxn" gives false.
		/// </summary>
		public bool IsNonUI
		{
			get
			{
				string host = ILStandardLIB.ilStandardLIB.ReadToken("Host", Param, ";");

				if(string.Compare(host,"Bizprac",true) == 0)
					return false;

				if (string.Compare(host, "Cxn", true) == 0)
					return false;

				if (string.Compare(host, "Ace", true) == 0)
					return false;

				// The negated OR becomes an AND: the name matches case-insensitively and
				// ProjectFname is non-empty.
				if (string.Compare(host, "AMP", true) == 0)
					return !(string.Compare(ILStandardLIB.ilStandardLIB.ReadToken("ApplicationName", Param, ";"), "ampSSExtraxion", true) != 0 || string.IsNullOrEmpty(ILStandardLIB.ilStandardLIB.ReadToken("ProjectFname", Param, ";"))) || ILStandardLIB.ilStandardLIB.ReadToken("GetReleaseDate", Param, ";") == "1";

				if (string.Compare(host, "Prjv", true) == 0)
					return false;

				return false;
			}
		}

		private System.ServiceModel.ServiceHost m_ServiceHost = null;

		public ExnIntfc()
		{
			hostFrm = null;
		}

		public bool RunExnEx(string param, MessageToHost messageToHost, Form ownerForm)
		{
			m_MessageToHost = messageToHost;
			OwnerForm = ownerForm;
			return RunExn(param);
		}

		public bool RunExn(string param)
		{
			Flag = "";
			bool alcDev = (Environment.GetCommandLineArgs().Contains("alcdev"));
			// Spaces would otherwise split Param into several command-line arguments when
			// StartAppStandAlone passes it to ExnClient.exe; "alcdev" is appended only when the
			// host process itself was started with it.
			Param = param.Replace(" ", "$ymi$") + (alcDev ? string.Format(";{0}", "alcdev") : "");
			string dllLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			ExnClientExe = dllLocation + "\\ExnClient.exe";
			if (!File.Exists(ExnClientExe))
			{
				MessageBox.Show(string.Format("Exn not found (ExnIntfc) ({0}) - check RunExn in ExnIntfc",ExnClientExe));
				return false;
			}
			
			// The service must be open before ShowForm, because the form's Load starts the client,
			// which connects over the pipe. ShowForm blocks in ShowDialog on the modal path, so on
			// that path true is returned only after the form closes.
			StartServiceHost();

			ShowForm();
			return true;
		}

		private void StartServiceHost()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding();
			// The 24-hour timeouts keep the pipe session alive for the whole time the client is
			// running.
			binding.ReceiveTimeout = new TimeSpan(24, 0, 0);
			binding.SendTimeout = new TimeSpan(24, 0, 0);

			m_ServiceHost = new System.ServiceModel.ServiceHost(
			  typeof(ExnService),
			  new Uri(ExnIPCUtil.ExnServiceBaseAddress));
			/* Adiciona um EndPoint */
			m_ServiceHost.AddServiceEndpoint(
				typeof(IExnService),
				binding,
				ExnIPCUtil.ExnServiceEndPointAddress);

			/* inicia serviço */
			m_ServiceHost.Open();
		}

		/// <summary>
		/// Does nothing if the host is already closed, so repeated calls do no harm.
		/// </summary>
		private void StopServiceHost()
		{	
			if (m_ServiceHost != null)
			{
				m_ServiceHost.Close();
				m_ServiceHost = null;
			}
		}
		
		/// <summary>
		/// Reached via BeginInvoke from FormClosing; the second Close passes through FormClosing
		/// again, this time with m_DoClose already set, so the close proceeds.
		/// </summary>
		public void CloseHostForm()
		{
			StopServiceHost();

			hostFrm.Close();
			hostFrm = null;
		}

		/// <summary>
		/// Non-UI runs are never docked; otherwise the IsDocked token comes from the first line of
		/// HostExn.txt next to the assembly, or "1" if the file is absent.
		/// </summary>
		private string RunDocked
		{
			get
			{
				if (IsNonUI)
					return "0";

				string configFname = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\HostExn.txt";

				if (File.Exists(configFname))
				{
					var configLines = File.ReadAllLines(configFname);
					return ILStandardLIB.ilStandardLIB.ReadToken("IsDocked", configLines.FirstOrDefault(), ";");
				}
				return "1";
			}
		}

		private void ShowForm()
		{
			string callerParam = Param;
			// Tokens below are read from callerParam, so the IsDocked value appended here cannot
			// affect them.
			Param = callerParam + string.Format(";{0}={1}","IsDocked", RunDocked);  

			int ownerHandle = ILStandardLIB.ilStandardLIB.s2i(ILStandardLIB.ilStandardLIB.ReadToken("HostFormHandle", callerParam, ";"), 0);
			
			// A non-modal form needs both an owner form and IsNonModal=1; every other combination
			// shows a modal dialog that the using block disposes after it returns.
			if ((OwnerForm != null) && (ILStandardLIB.ilStandardLIB.ReadToken("IsNonModal", callerParam, ";") == "1"))
			{
				hostFrm = new HostFrm(this);
				hostFrm.Show(OwnerForm);
			}
			else
			{
				using (hostFrm = new HostFrm(this))
				{
					if (OwnerForm != null)
						hostFrm.ShowDialog(OwnerForm);
					else
						if (ownerHandle > 0)
							hostFrm.ShowDialog(new ILStandardLIB.WindowWrapperEx(new System.IntPtr(ownerHandle)));
						else
							hostFrm.ShowDialog();
				}
			}
		}

		public void SendMessageToHost(string msg)
		{
			if (m_MessageToHost != null)
				m_MessageToHost(msg);
		}
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public class ExnService : IExnService
	{
		public delegate void StringArgReturningVoidDelegate(int msgId, String message);
		/// <summary>
		/// Static, so HostFrm can reach it without a service instance; each Connect overwrites it.
		/// </summary>
		public static IExnCallBackService Callback
		{
			get;
			set;
		}


		public void Connect()
		{
			Callback = OperationContext.Current.GetCallbackChannel<IExnCallBackService>();
		}

		public void SendMessage(int msgId,string message)
		{
			try
			{
				// Runs on a service thread; HandleClientMessage marshals UI work onto the form's
				// thread.
				ExnIntfc.hostFrm.HandleClientMessage(msgId,message);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error (SendMessage) : " + ex.Message);
			}
		}
	}

	public class HostFrm : Form
	{
		/// <summary>
		/// Reads the IsDocked token that ShowForm appended to Param.
		/// </summary>
		private bool m_TryToDock { get { return !m_ExnIntfc.IsNonUI && ILStandardLIB.ilStandardLIB.ReadToken("IsDocked", m_ExnIntfc.Param, ";") == "1"; } }
		private bool m_ClientDocked { get { return (hWndDocked != IntPtr.Zero); } }
		System.Diagnostics.Process m_ExnClient;
		ExnIntfc m_ExnIntfc=null;
		private IntPtr hWndOriginalParent = IntPtr.Zero,hWndDocked=IntPtr.Zero;
		bool m_DoClose = false;
		bool m_FormIsClosing=false;

		private Panel pnlHost;
		private System.ComponentModel.IContainer components = null;

		private Label lblWait;

		public HostFrm(ExnIntfc exnIntfc)
		{
			InitializeComponent();
			// Must be set before SetIcon and GetMessage, which both read m_ExnIntfc.Param.
			m_ExnIntfc = exnIntfc;
			SetIcon();
			pnlHost.SizeChanged += new EventHandler(pnlHost_SizeChanged);
			this.ShowInTaskbar = false;
			this.Text = "";
			SetWait(GetMessage(1));
		}

		/// <summary>
		/// Tries the resource manager first, then an .ico file under Resources\images; if both
		/// fail, the form keeps its default icon.
		/// </summary>
		private void SetIcon()
		{
			string host = ILStandardLIB.ilStandardLIB.ReadToken("Host", m_ExnIntfc.Param, ";");
			string iconName = (string.Compare(host, "AMP", true) == 0) ? "KM" : "Extraxion";
			
			try
			{
				this.Icon = (Icon)ILStandardLIB.ilStandardLIB.RsrcMngr.GetObject(iconName);
			}
			catch
			{
				try
				{
					this.Icon = new Icon(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + string.Format("\\Resources\\images\\{0}.ico", iconName));
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Option 1 is loading, 2 closing and 3 running, the last reading "Please wait..." for
		/// non-UI runs; any other value gives "".
		/// </summary>
		private string GetMessage(int option)
		{
			string host = ILStandardLIB.ilStandardLIB.ReadToken("Host", m_ExnIntfc.Param, ";");
			bool isAMP = (string.Compare(host, "AMP", true) == 0);
			string amsg = "ExtrAXION ";

			switch (option)
			{
				case 1: return isAMP ? "Kolay Metraj açılıyor..." : amsg + "loading...";
				case 2: return isAMP ? "Kolay Metraj kapanıyor..." : amsg + "closing...";
				case 3:
					if (m_ExnIntfc.IsNonUI)
						return isAMP ? "Kolay Metraj bilgileri aktarılıyor..." : "Please wait...";
					return isAMP ? "Kolay Metraj çalışıyor..." : amsg + "running...";
			}
			return "";
		}

		private void SetWait(string msg)
		{
			int x = (this.ClientSize.Width - lblWait.Width) / 2;
			int y = (this.ClientSize.Height - lblWait.Height) / 2;
			lblWait.Location = new System.Drawing.Point(x, y);
			lblWait.Text = msg;
			// Forces an immediate repaint so the label shows before any long blocking work that
			// follows.
			this.Update();
		}

		private void pnlHost_SizeChanged(object sender, EventArgs e)
		{
			// Fits the docked window to the panel, then reports the window state to the client,
			// but only while a window is docked.
			WinApiIntfc.MoveWdw(hWndDocked, pnlHost.Width, pnlHost.Height);

			if (hWndDocked != IntPtr.Zero)
				ExnService.Callback.SendCallbackMessage((int)MessageFromHost.WINDOW_STATE,this.WindowState.ToString());
		}

		/// <summary>
		/// When opening, restores the placement saved in the registry and maximizes if it cannot be
		/// applied; when closing, saves the current placement. A leading '?' is stripped in both
		/// directions.
		/// </summary>
		private void PlacementOperation(bool openingForm)
		{
			string regKey = ilStandardLIB.RegKey("Extraxion\\ExnMainChildFrm");
			string valueName = "WindowPlacement";
			string strPlacement = "";

			if (openingForm)
				strPlacement = (string)Registry.GetValue(regKey, valueName, "");
			else
				strPlacement = WindowPlacement.GetPlacement(this.Handle);

			if (!String.IsNullOrEmpty(strPlacement) && (strPlacement[0] == '?'))
				strPlacement = strPlacement.Remove(0, 1);

			if (openingForm)
			{
				this.WindowState = FormWindowState.Normal;
				if (!WindowPlacement.SetPlacement(this.Handle, strPlacement))
					this.WindowState = FormWindowState.Maximized;
			}
			else 
				Registry.SetValue(regKey, valueName, strPlacement, RegistryValueKind.String);
			
			SetWait(GetMessage(1));
		}

		private void HostFrm_Load(object sender, EventArgs e)
		{
			if (m_TryToDock)
				PlacementOperation(true);
			else
				ResetHostForm(3);

			// Deferred so the client starts only after Load returns and the form is on screen.
			this.BeginInvoke((MethodInvoker)StartAppStandAlone);
		}

		private void StartAppStandAlone()
		{
			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
			startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
			startInfo.FileName = m_ExnIntfc.ExnClientExe;
			startInfo.Arguments = m_ExnIntfc.Param + string.Format(";TryToDock={0}", m_TryToDock ? 1 : 0);
			m_ExnClient = System.Diagnostics.Process.Start(startInfo);
		}

		/// <summary>
		/// While docked, this saves the placement, asks the client to close and cancels the close.
		/// Otherwise the first attempt cancels and defers to CloseHostForm, and the second attempt
		/// goes through.
		/// </summary>
		private void HostFrm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (m_ClientDocked)
			{
				PlacementOperation(false);
				ExnService.Callback.SendCallbackMessage((int)MessageFromHost.CXN_HOST_DOCK_CLOSE, null);
				e.Cancel = true;
			}
			else if (!m_DoClose)
			{
				m_DoClose = true;
				this.BeginInvoke((MethodInvoker)m_ExnIntfc.CloseHostForm);
				e.Cancel = true;
			}
		}

		private void ResetHostForm(int option)
		{
			this.FormBorderStyle = FormBorderStyle.None;
			this.Size = new Size(470, 110);
			this.StartPosition = FormStartPosition.CenterScreen;
			SetWait(GetMessage(option));
		}

		/// <summary>
		/// Busy-waits for the configured number of seconds, pumping messages so the form stays
		/// responsive. A missing or zero value returns at once, and a non-numeric value throws from
		/// Convert.ToInt32.
		/// </summary>
		private void DelayDocking()
		{
			string delay = ILStandardLIB.ilStandardLIB.ReadAppSettingsElement(ILStandardLIB.ilStandardLIB.ReadToken("ApplicationName", m_ExnIntfc.Param, ";"), "DockingDelay");
			if (!string.IsNullOrEmpty(delay))
			{
				int seconds = Convert.ToInt32(delay);
				if (seconds == 0)
					return;

				DateTime start = DateTime.Now;
				while (true)
				{
					Application.DoEvents();
					if ((DateTime.Now - start).TotalSeconds > seconds)
						break;
				}
			}
		}
		
		private void dockIt()
		{
			if (!m_TryToDock)
				return;

			DelayDocking();

			int clientRes = 0;
			// SetPrnt returns the previous parent; IntPtr.Zero means re-parenting failed, and the
			// client is told either way.
			hWndOriginalParent = WinApiIntfc.SetPrnt(hWndDocked, this.pnlHost.Handle, ref clientRes);
			ExnService.Callback.SendCallbackMessage((int)MessageFromHost.CLIENT_DOCKED, hWndOriginalParent == IntPtr.Zero ? "0" : "1");
			
			if (hWndOriginalParent != IntPtr.Zero)
			{
				pnlHost_SizeChanged(null, null);
				SetWait(GetMessage(1));
				SetIcon();
			}
			else
			{
				hWndDocked = IntPtr.Zero;
				// On failure, the form falls back to the undocked splash layout.
				ResetHostForm(3);
			}
		}

		/// <summary>
		/// Flag is written directly from the service thread; exit closes the form via BeginInvoke,
		/// and all other IDs go to UpdateUI.
		/// </summary>
		public void HandleClientMessage(int msgId, String message)
		{
			switch (msgId)
			{
				case (int)CxClientMessage.UPDATE_CONTROLS_ON_CXN:
					m_ExnIntfc.Flag = message;
					break;
				case (int)CxClientMessage.EXIT_CXN_APP:
					m_ExnIntfc.Flag = message;
					this.BeginInvoke((MethodInvoker)Close);
					break;
				default:
					UpdateUI(msgId, message);
					break;
			}
		}

		public void UpdateUI(int msgId, String message)
		{
			if (this.InvokeRequired)
			{
				// Once closing has begun, cross-thread updates are dropped rather than invoked
				// onto a closing form.
				if (m_FormIsClosing)
					return;

				ExnService.StringArgReturningVoidDelegate d = new ExnService.StringArgReturningVoidDelegate(UpdateUI);
				this.Invoke(d, new object[] { msgId, message });
			}
			else
			{
				switch (msgId)
				{
					case (int)CxClientMessage.LOADED: 
						this.Text = message; 
						break;
					case (int)MessageFromHost.APP_FORM_CREATED: 
						// The message carries the client window handle as a decimal number.
						hWndDocked = new IntPtr(Convert.ToInt32(message));
						dockIt(); 
						break;
					case (int)MessageFromHost.RESIZE_HOST: 
						pnlHost_SizeChanged(null, null);
						break;
					case (int)CxClientMessage.CXN_APP_CLOSING:
						SetWait(GetMessage(2));
						// Clearing the handle first makes FormClosing take the undocked path
						// instead of asking the client to close again.
						hWndDocked = IntPtr.Zero;
						m_FormIsClosing = true;
						Close();
						break;
					case (int)MessageFromHost.CLOSE_CXN_APP:
						if (m_ClientDocked)
							Close();
						break;
					case (int)MessageFromHost.TO_CXN_PROCESS:
						m_ExnIntfc.SendMessageToHost(message);
						break;
					default:
						break;
				}				
			}
		}

		private void HostFrm_FormClosed(object sender, FormClosedEventArgs e)
		{
			
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// lblWait has no anchors, so SetWait's manual centring controls its position.
		/// </summary>
		private void InitializeComponent()
		{
			this.pnlHost = new System.Windows.Forms.Panel();
			this.lblWait = new System.Windows.Forms.Label();
			this.pnlHost.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlHost
			// 
			this.pnlHost.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pnlHost.Controls.Add(this.lblWait);
			this.pnlHost.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlHost.Location = new System.Drawing.Point(0, 0);
			this.pnlHost.Name = "pnlHost";
			this.pnlHost.Size = new System.Drawing.Size(459, 78);
			this.pnlHost.TabIndex = 0;
			// 
			// lblWait
			// 
			this.lblWait.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.lblWait.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(161)));
			this.lblWait.Location = new System.Drawing.Point(97, 26);
			this.lblWait.Name = "lblWait";
			this.lblWait.Size = new System.Drawing.Size(250, 20);
			this.lblWait.TabIndex = 3;
			this.lblWait.Text = "Please wait";
			this.lblWait.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// HostFrm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(459, 78);
			this.Controls.Add(this.pnlHost);
			this.Name = "HostFrm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.HostFrm_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HostFrm_FormClosed);
			this.Load += new System.EventHandler(this.HostFrm_Load);
			this.pnlHost.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
