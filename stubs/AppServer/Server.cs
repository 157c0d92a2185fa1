// Stand-in for the application server: a net.tcp listener that reads the framing records itself,
// decodes each message with the binding's binary session encoder and dispatches it by its Action
// to a Service of the connection's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KGnPametBD.ServiceReference;

namespace AppServer
{
    public class Server
    {
        const string Ns = "http://kactus";
        TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public int Port { get; private set; }

        /// <summary>Every call served, in order: the operation and the arguments it received.</summary>
        public List<(string Operation, object[] Arguments)> Calls { get; } = new List<(string, object[])>();

        /// <summary>How long each answer waits after its call is served, as on a slow network.</summary>
        public TimeSpan ReplyDelay { get; set; }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>Stops listening and drops every open connection.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { return; }
                lock (clients) clients.Add(client);
                _ = Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                // Unknown records end the connection silently, and the via is read but never
                // checked. A WCF net.tcp service answers both with a fault record.
                int record;
                // Preamble: version, mode, via, known encoding, then its end.
                while ((record = stream.ReadByte()) != 0x0C)
                {
                    if (record == 0x00) Read(stream, 2);
                    else if (record == 0x01 || record == 0x03) Read(stream, 1);
                    else if (record == 0x02) Read(stream, ReadSize(stream));
                    else return;
                }
                stream.WriteByte(0x0B);
                var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                var service = new Service();
                while ((record = stream.ReadByte()) == 0x06)
                {
                    var request = encoder.ReadMessage(new ArraySegment<byte>(Read(stream, ReadSize(stream))), buffers);
                    var reply = encoder.WriteMessage(Dispatch(service, request), int.MaxValue, buffers);
                    Thread.Sleep(ReplyDelay);
                    stream.WriteByte(0x06);
                    for (uint size = (uint)reply.Count; ; size >>= 7)
                    {
                        stream.WriteByte((byte)(size < 0x80 ? size : (size & 0x7F) | 0x80));
                        if (size < 0x80) break;
                    }
                    stream.Write(reply.Array, reply.Offset, reply.Count);
                }
                if (record == 0x07) stream.WriteByte(0x07);
            }
        }

        static byte[] Read(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80) return size;
            }
        }

        Message Dispatch(Service service, Message request)
        {
            var method = typeof(IKGnPametWCF).GetMethods()
                .Single(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            using (var body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(method.Name, Ns);
                foreach (var p in parameters.Where(p => !p.IsOut))
                    args[p.Position] = Serializer(p.ParameterType, p.Name).ReadObject(body);
            }
            var received = parameters.Where(p => !p.IsOut).Select(p => args[p.Position]).ToArray();
            lock (Calls) Calls.Add((method.Name, received));
            Console.WriteLine(method.Name + "(" + string.Join(", ", received.Select(Format)) + ")");

            Message reply;
            try
            {
                var result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version,
                    method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new ReplyWriter(method, result, args));
            }
            catch (TargetInvocationException e)
            {
                // Any exception's message goes back as the fault reason. By default WCF hides the
                // message of an exception other than FaultException behind a generic
                // internal-error reason.
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), e.InnerException.Message, Ns + "/Fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static string Format(object value) =>
            value is object[] items ? "{ " + string.Join(", ", items.Select(Format)) + " }" : value?.ToString() ?? "null";

        static DataContractSerializer Serializer(Type type, string name) =>
            new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });

        /// <summary>Writes the reply wrapper: the result, then every out and ref parameter.</summary>
        class ReplyWriter : BodyWriter
        {
            readonly MethodInfo method;
            readonly object result;
            readonly object[] args;

            public ReplyWriter(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Ns);
                if (method.ReturnType != typeof(void))
                    Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                foreach (var p in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializer(p.ParameterType, p.Name).WriteObject(writer, args[p.Position]);
                writer.WriteEndElement();
            }
        }
    }
}
