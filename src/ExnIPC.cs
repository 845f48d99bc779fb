using System.ServiceModel;

namespace ExnIPC
{
	public static class ExnIPCUtil
	{
		public const string ExnServiceBaseAddress = "net.pipe://localhost/ExnService";
		public const string ExnServiceEndPointAddress = "ExnIPC";
	}

	[ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IExnCallBackService))]
	public interface IExnService
	{
		[OperationContract(IsOneWay = true)]
		void Connect();

		[OperationContract(IsOneWay = true)]
		void SendMessage(int msgId, string message);
	}

	public interface IExnCallBackService
	{
		[OperationContract(IsOneWay = true)]
		void SendCallbackMessage(int msgId, string message);
	}

	/// <summary>Messages of the client's own state; their values differ from MessageFromHost's, as one switch mixes them.</summary>
	public enum CxClientMessage
	{
		LOADED = 1,
		UPDATE_CONTROLS_ON_CXN,
		EXIT_CXN_APP,
		CXN_APP_CLOSING
	}

	/// <summary>APP_FORM_CREATED to TO_CXN_PROCESS come from the client; the rest go to it.</summary>
	public enum MessageFromHost
	{
		APP_FORM_CREATED = 101,
		RESIZE_HOST,
		CLOSE_CXN_APP,
		TO_CXN_PROCESS,
		WINDOW_STATE,
		CXN_HOST_DOCK_CLOSE,
		CLIENT_DOCKED
	}
}
