// Stand-in for the framework's named-pipe transport, which Mono lacks (its own net.pipe transport
// throws NotImplemented for every channel shape): request/reply over System.IO.Pipes, which Mono
// maps to Unix sockets in the temporary folder. Each message travels as a 4-byte length, then the
// encoder's bytes. The allowed users are kept on the binding element but not enforced here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace BravaRex.Common
{
    public class PipeTransportBindingElement : TransportBindingElement
    {
        public PipeTransportBindingElement()
        {
        }

        private PipeTransportBindingElement(PipeTransportBindingElement other) : base(other)
        {
            this.AllowedUsers.AddRange(other.AllowedUsers);
        }

        public List<SecurityIdentifier> AllowedUsers { get; } = new List<SecurityIdentifier>();

        public override string Scheme
        {
            get { return "net.pipe"; }
        }

        public override BindingElement Clone()
        {
            return new PipeTransportBindingElement(this);
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IRequestChannel);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IReplyChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            return (IChannelFactory<TChannel>)(object)new PipeChannelFactory(context);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            return (IChannelListener<TChannel>)(object)new PipeChannelListener(context);
        }
    }

    internal static class PipeFraming
    {
        public static MessageEncoder Encoder(BindingContext context)
        {
            var encoding = context.BindingParameters.Find<MessageEncodingBindingElement>() ?? new BinaryMessageEncodingBindingElement();
            return encoding.CreateMessageEncoderFactory().Encoder;
        }

        /// <summary>A pipe name can't hold '/'.</summary>
        public static string PipeName(Uri uri)
        {
            return uri.Host + uri.AbsolutePath.Replace('/', '.');
        }

        /// <summary>
        /// This length-prefixed frame is not the .NET Message Framing protocol that the framework's
        /// net.pipe transport speaks, so a channel of this file can only talk to another channel of
        /// this file.
        /// </summary>
        public static void Write(Stream pipe, MessageEncoder encoder, Message message)
        {
            var body = new MemoryStream();
            body.Write(new byte[4], 0, 4);
            encoder.WriteMessage(message, body);
            byte[] frame = body.ToArray();
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            lock (pipe)
            {
                pipe.Write(frame, 0, frame.Length);
            }
        }

        /// <returns>The next message, or null once the pipe is closed</returns>
        public static Message Read(Stream pipe, MessageEncoder encoder)
        {
            byte[] length = ReadExactly(pipe, 4);
            // The length prefix is used as sent and no MaxReceivedMessageSize quota is checked,
            // whereas the framework's transport refuses a message larger than that quota.
            byte[] body = length == null ? null : ReadExactly(pipe, BitConverter.ToInt32(length, 0));
            return body == null ? null : encoder.ReadMessage(new MemoryStream(body), int.MaxValue);
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            var buffer = new byte[count];
            try
            {
                for (int read = 0, n; read < count; read += n)
                {
                    if ((n = pipe.Read(buffer, read, count - read)) == 0)
                    {
                        return null;
                    }
                }
                return buffer;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return null;
            }
        }

        public static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> task = Task.Factory.StartNew(s => work(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        public static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Accepts connections and reads every request of each; the dispatcher gets one
    /// single-request channel a request.
    /// </summary>
    internal class PipeChannelListener : ChannelListenerBase<IReplyChannel>
    {
        private readonly Uri uri;
        private readonly MessageEncoder encoder;
        private readonly BlockingCollection<IReplyChannel> requests = new BlockingCollection<IReplyChannel>();
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly List<Stream> connections = new List<Stream>();
        private NamedPipeServerStream waitingPipe;

        public PipeChannelListener(BindingContext context) : base(context.Binding)
        {
            this.uri = new Uri(context.ListenUriBaseAddress, context.ListenUriRelativeAddress);
            this.encoder = PipeFraming.Encoder(context);
        }

        public override Uri Uri
        {
            get { return this.uri; }
        }

        protected override void OnOpen(TimeSpan timeout)
        {
            Task.Run(this.AcceptConnections);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            this.OnAbort();
        }

        protected override void OnAbort()
        {
            this.closing.Cancel();
            lock (this.connections)
            {
                this.waitingPipe?.Dispose();
                this.connections.ForEach(c => c.Dispose());
            }
        }

        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            try
            {
                return this.requests.TryTake(out IReplyChannel channel, Milliseconds(timeout), this.closing.Token) ? channel : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => this.OnAcceptChannel(timeout), callback, state);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return PipeFraming.End<IReplyChannel>(result);
        }

        /// <summary>
        /// The framework's listeners let a caller wait for a channel without accepting it. Here any
        /// caller of WaitForChannel gets NotSupportedException instead.
        /// </summary>
        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => { this.OnOpen(timeout); return true; }, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => { this.OnClose(timeout); return true; }, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }

        private static int Milliseconds(TimeSpan timeout)
        {
            return timeout.TotalMilliseconds >= int.MaxValue ? Timeout.Infinite : (int)timeout.TotalMilliseconds;
        }

        private async Task AcceptConnections()
        {
            string name = PipeFraming.PipeName(this.uri);
            while (true)
            {
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                if (!this.Track(pipe, waiting: true))
                {
                    return;
                }

                try
                {
                    // Disposing a waiting server stream does not end the wait: the token may.
                    await pipe.WaitForConnectionAsync(this.closing.Token);
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    continue;
                }

                if (!this.Track(pipe, waiting: false))
                {
                    return;
                }
                _ = Task.Run(() => this.ReadRequests(pipe));
            }
        }

        /// <returns>False, with the pipe disposed, once the listener is closing</returns>
        private bool Track(NamedPipeServerStream pipe, bool waiting)
        {
            lock (this.connections)
            {
                if (this.closing.IsCancellationRequested)
                {
                    pipe.Dispose();
                    return false;
                }

                // The waiting pipe shares its socket with any later listener of the same name
                // until it is disposed.
                this.waitingPipe = waiting ? pipe : null;
                if (!waiting)
                {
                    this.connections.Add(pipe);
                }
                return true;
            }
        }

        private void ReadRequests(NamedPipeServerStream pipe)
        {
            Message request;
            while ((request = PipeFraming.Read(pipe, this.encoder)) != null)
            {
                this.requests.Add(new PipeReplyChannel(this, new PipeRequestContext(request, pipe, this.encoder), new EndpointAddress(this.uri)));
            }

            lock (this.connections)
            {
                this.connections.Remove(pipe);
            }
            pipe.Dispose();
        }
    }

    internal class PipeRequestContext : RequestContext
    {
        private readonly Stream pipe;
        private readonly MessageEncoder encoder;

        public PipeRequestContext(Message request, Stream pipe, MessageEncoder encoder)
        {
            this.RequestMessage = request;
            this.pipe = pipe;
            this.encoder = encoder;
        }

        public override Message RequestMessage { get; }

        /// <summary>
        /// A reply to a client that has gone is dropped with a warning, so the dispatcher never
        /// sees an error. In the same case the framework's transport raises a
        /// CommunicationException.
        /// </summary>
        public override void Reply(Message message)
        {
            try
            {
                PipeFraming.Write(this.pipe, this.encoder, message);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Log.LogWarning("Reply not sent, the client has gone: " + e.Message);
            }
        }

        /// <summary>
        /// The timeout is ignored and the write blocks until the pipe takes the whole frame. The
        /// framework throws TimeoutException once the timeout has passed.
        /// </summary>
        public override void Reply(Message message, TimeSpan timeout)
        {
            this.Reply(message);
        }

        public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => { this.Reply(message); return true; }, callback, state);
        }

        public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.BeginReply(message, callback, state);
        }

        public override void EndReply(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }

        public override void Abort()
        {
        }

        public override void Close()
        {
        }

        public override void Close(TimeSpan timeout)
        {
        }
    }

    /// <summary>
    /// Open and close of a channel over a pipe.
    /// </summary>
    internal abstract class PipeChannel : ChannelBase
    {
        protected PipeChannel(ChannelManagerBase manager) : base(manager)
        {
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
            this.OnAbort();
        }

        protected override void OnAbort()
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => { this.OnOpen(timeout); return true; }, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => { this.OnClose(timeout); return true; }, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }
    }

    /// <summary>
    /// Holds one request: the first receive gets it, every later one gets nothing.
    /// </summary>
    internal class PipeReplyChannel : PipeChannel, IReplyChannel
    {
        private RequestContext request;

        public PipeReplyChannel(ChannelManagerBase manager, RequestContext request, EndpointAddress localAddress) : base(manager)
        {
            this.request = request;
            this.LocalAddress = localAddress;
        }

        public EndpointAddress LocalAddress { get; }

        /// <summary>
        /// The timeout is not used: the call returns at once with the held request, or with false.
        /// A framework reply channel instead waits up to the timeout for a request to arrive.
        /// </summary>
        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            context = Interlocked.Exchange(ref this.request, null);
            return context != null;
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            this.TryReceiveRequest(timeout, out RequestContext context);
            return context;
        }

        public RequestContext ReceiveRequest()
        {
            return this.ReceiveRequest(this.DefaultReceiveTimeout);
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => this.ReceiveRequest(timeout), callback, state);
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return this.BeginReceiveRequest(this.DefaultReceiveTimeout, callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            return PipeFraming.End<RequestContext>(result);
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return this.BeginReceiveRequest(timeout, callback, state);
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            context = this.EndReceiveRequest(result);
            return context != null;
        }

        /// <summary>
        /// This also answers at once, from whether the request is still held, without waiting.
        /// </summary>
        public bool WaitForRequest(TimeSpan timeout)
        {
            return this.request != null;
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => this.WaitForRequest(timeout), callback, state);
        }

        public bool EndWaitForRequest(IAsyncResult result)
        {
            return PipeFraming.End<bool>(result);
        }
    }

    internal class PipeChannelFactory : ChannelFactoryBase<IRequestChannel>
    {
        private readonly MessageEncoder encoder;

        public PipeChannelFactory(BindingContext context) : base(context.Binding)
        {
            this.encoder = PipeFraming.Encoder(context);
        }

        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new PipeRequestChannel(this, this.encoder, address, via);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => true, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            PipeFraming.End<bool>(result);
        }
    }

    /// <summary>
    /// Connects on open and sends one request at a time over the connection.
    /// </summary>
    internal class PipeRequestChannel : PipeChannel, IRequestChannel
    {
        /// <summary>Mono's connect spins until the socket exists and ignores the open timeout.</summary>
        private const int ConnectTimeout = 3000;

        private readonly MessageEncoder encoder;
        private readonly NamedPipeClientStream pipe;

        public PipeRequestChannel(ChannelManagerBase manager, MessageEncoder encoder, EndpointAddress address, Uri via) : base(manager)
        {
            this.encoder = encoder;
            this.RemoteAddress = address;
            this.Via = via;
            this.pipe = new NamedPipeClientStream(".", PipeFraming.PipeName(via), PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public EndpointAddress RemoteAddress { get; }

        public Uri Via { get; }

        protected override void OnOpen(TimeSpan timeout)
        {
            try
            {
                this.pipe.Connect(ConnectTimeout);
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                throw new EndpointNotFoundException("No endpoint listens at " + this.Via, e);
            }
        }

        protected override void OnAbort()
        {
            this.pipe.Dispose();
        }

        /// <summary>
        /// The timeout is not enforced. A service that never replies leaves the caller blocked on
        /// the read while it holds the pipe lock, where the framework would throw TimeoutException
        /// after the send timeout.
        /// </summary>
        public Message Request(Message message, TimeSpan timeout)
        {
            if (message.Headers.To == null)
            {
                message.Headers.To = this.RemoteAddress.Uri;
            }

            lock (this.pipe)
            {
                try
                {
                    PipeFraming.Write(this.pipe, this.encoder, message);
                }
                catch (IOException e)
                {
                    throw new CommunicationException("The service closed the connection", e);
                }
                return PipeFraming.Read(this.pipe, this.encoder) ?? throw new CommunicationException("The service closed the connection before replying");
            }
        }

        public Message Request(Message message)
        {
            return this.Request(message, this.DefaultSendTimeout);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return PipeFraming.Begin(() => this.Request(message, timeout), callback, state);
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
        {
            return this.BeginRequest(message, this.DefaultSendTimeout, callback, state);
        }

        public Message EndRequest(IAsyncResult result)
        {
            return PipeFraming.End<Message>(result);
        }
    }
}
