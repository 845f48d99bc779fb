// Stand-in for the duplex net.pipe transport of System.ServiceModel, which Mono lacks (its
// NetNamedPipeBinding has no duplex session channels). It holds only what HostExn and its client
// call: an endpoint is a System.IO.Pipes named pipe, each connection is a session with its own
// service instance, and a one-way call travels as the operation's name and its int and string
// arguments; callbacks travel back on the same pipe.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;

namespace System.ServiceModel
{
	public enum InstanceContextMode { PerSession }

	public enum SessionMode { Required }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceBehaviorAttribute : Attribute
	{
		public InstanceContextMode InstanceContextMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class ServiceContractAttribute : Attribute
	{
		public Type CallbackContract { get; set; }
		public SessionMode SessionMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class OperationContractAttribute : Attribute
	{
		public bool IsOneWay { get; set; }
	}

	public class NetNamedPipeBinding
	{
		public TimeSpan ReceiveTimeout { get; set; }
		public TimeSpan SendTimeout { get; set; }
	}

	public class EndpointAddress
	{
		public EndpointAddress(string uri) { Uri = new Uri(uri); }
		public Uri Uri { get; private set; }
	}

	public class InstanceContext
	{
		public InstanceContext(object implementation) { Implementation = implementation; }
		internal object Implementation { get; private set; }
	}

	public sealed class OperationContext
	{
		[ThreadStatic] static OperationContext current;
		readonly object callback;

		OperationContext(object callback) { this.callback = callback; }

		public static OperationContext Current { get { return current; } }

		public T GetCallbackChannel<T>() { return (T)callback; }

		internal static void Run(object callback, Action call)
		{
			current = new OperationContext(callback);
			try { call(); }
			finally { current = null; }
		}
	}

	public class ServiceHost
	{
		readonly Type serviceType;
		readonly Uri baseAddress;
		readonly List<Stream> pipes = new List<Stream>();
		Type contract;
		string pipeName;
		bool closed;
		SynchronizationContext context;

		public ServiceHost(Type serviceType, params Uri[] baseAddresses)
		{
			this.serviceType = serviceType;
			baseAddress = baseAddresses[0];
		}

		public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
		{
			contract = implementedContract;
			pipeName = Channel.PipeName(new Uri(baseAddress.AbsoluteUri.TrimEnd('/') + "/" + address));
		}

		/// <summary>Listens until Close; calls are posted to the SynchronizationContext current here, if any.</summary>
		public void Open()
		{
			context = SynchronizationContext.Current;
			Listen();
		}

		// One pipe instance waits for the next client; once connected, its thread serves that session.
		void Listen()
		{
			NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
			lock (pipes)
			{
				if (closed)
				{
					pipe.Dispose();
					return;
				}
				pipes.Add(pipe);
			}
			new Thread(() =>
			{
				try { pipe.WaitForConnection(); }
				catch (Exception) { return; }
				Listen();
				object service = Activator.CreateInstance(serviceType);
				object callback = new Channel(Channel.CallbackContract(contract), pipe).GetTransparentProxy();
				Channel.Receive(pipe, contract, service, call =>
				{
					if (context == null)
						OperationContext.Run(callback, call);
					else
						context.Post(state => OperationContext.Run(callback, call), null);
				});
			}) { IsBackground = true }.Start();
		}

		public void Close()
		{
			lock (pipes)
			{
				closed = true;
				foreach (Stream pipe in pipes)
					pipe.Dispose();
			}
		}
	}

	public class DuplexChannelFactory<TChannel>
	{
		readonly InstanceContext callbackInstance;
		readonly EndpointAddress remoteAddress;

		public DuplexChannelFactory(InstanceContext callbackInstance, NetNamedPipeBinding binding, EndpointAddress remoteAddress)
		{
			this.callbackInstance = callbackInstance;
			this.remoteAddress = remoteAddress;
		}

		/// <summary>Connects to the service; a reading thread invokes its callbacks on the InstanceContext's object.</summary>
		public TChannel CreateChannel()
		{
			NamedPipeClientStream pipe = new NamedPipeClientStream(".", Channel.PipeName(remoteAddress.Uri), PipeDirection.InOut);
			pipe.Connect(10000);
			Type callbackContract = Channel.CallbackContract(typeof(TChannel));
			new Thread(() => Channel.Receive(pipe, callbackContract, callbackInstance.Implementation, call => call())) { IsBackground = true }.Start();
			return (TChannel)new Channel(typeof(TChannel), pipe).GetTransparentProxy();
		}
	}

	// The proxy of one end of a session: each call of its contract is written to the pipe.
	class Channel : RealProxy
	{
		const byte NullArg = 0, IntArg = 1, StringArg = 2;
		readonly BinaryWriter writer;

		public Channel(Type contract, Stream pipe) : base(contract)
		{
			writer = new BinaryWriter(pipe);
		}

		public static string PipeName(Uri address)
		{
			return address.Host + address.AbsolutePath.Replace('/', '.');
		}

		public static Type CallbackContract(Type contract)
		{
			return ((ServiceContractAttribute)Attribute.GetCustomAttribute(contract, typeof(ServiceContractAttribute))).CallbackContract;
		}

		public override IMessage Invoke(IMessage msg)
		{
			IMethodCallMessage call = (IMethodCallMessage)msg;
			lock (writer)
			{
				writer.Write(call.MethodName);
				writer.Write(call.ArgCount);
				foreach (object arg in call.Args)
				{
					writer.Write(arg == null ? NullArg : arg is int ? IntArg : StringArg);
					if (arg is int)
						writer.Write((int)arg);
					else if (arg != null)
						writer.Write((string)arg);
				}
				writer.Flush();
			}
			return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
		}

		// Hands each call read from the pipe, made on target, to dispatch, until the pipe is closed.
		public static void Receive(Stream pipe, Type contract, object target, Action<Action> dispatch)
		{
			BinaryReader reader = new BinaryReader(pipe);
			try
			{
				while (true)
				{
					Reflection.MethodInfo method = contract.GetMethod(reader.ReadString());
					object[] args = new object[reader.ReadInt32()];
					for (int i = 0; i < args.Length; i++)
					{
						byte kind = reader.ReadByte();
						args[i] = kind == IntArg ? (object)reader.ReadInt32() : kind == StringArg ? reader.ReadString() : null;
					}
					dispatch(() => method.Invoke(target, args));
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }
			finally { pipe.Dispose(); }
		}
	}
}
