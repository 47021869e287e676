// Stand-in for the Kactus application server that hosts IKNmPDANEWCF: a net.tcp listener on 127.0.0.1 that
// speaks the framing and the binary session encoding of the WCF client (NetTcpBinding, SecurityMode.None) and
// dispatches each request to an operation of the contract IPdaService, one PdaService for each session.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KNmPDANEBD.ServiceReference;

namespace KNmPDANEWCF
{
    public class PdaServer
    {
        private const string Ns = "http://kactus";
        private static readonly MethodInfo[] Operaciones = typeof(IPdaService).GetMethods();
        private readonly MessageEncoderFactory encoders = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory();
        private readonly BufferManager buffers = BufferManager.CreateBufferManager(1 << 20, 1 << 26);
        private readonly ConcurrentDictionary<TcpClient, bool> conexiones = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener listener;

        // Datos de los proveedores, de todo el servidor y no de una sesión.
        public readonly ConcurrentDictionary<string, object> Proveedores = new ConcurrentDictionary<string, object>();
        public readonly ConcurrentDictionary<string, object> Parametros = new ConcurrentDictionary<string, object>();

        public int Port { get; private set; }

        public PdaServer(int port)
        {
            Port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener l_listener = listener;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient cliente;
                    try
                    {
                        cliente = await l_listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    conexiones[cliente] = true;
                    _ = Task.Run(() => Atender(cliente));
                }
            });
        }

        public void Stop()
        {
            listener.Stop();
            foreach (TcpClient cliente in conexiones.Keys)
            {
                cliente.Close();
            }
        }

        private void Atender(TcpClient cliente)
        {
            try
            {
                cliente.NoDelay = true;
                Stream s = cliente.GetStream();
                // Una conexión puede llevar varias sesiones seguidas: el cliente la reutiliza desde su pool.
                while (LeerPreambulo(s))
                {
                    s.WriteByte(0x0B);
                    MessageEncoder encoder = encoders.CreateSessionEncoder();
                    PdaService servicio = new PdaService(this);
                    int tipo;
                    while ((tipo = s.ReadByte()) == 0x06)
                    {
                        int tamano = LeerTamano(s);
                        byte[] buffer = buffers.TakeBuffer(tamano);
                        s.ReadExactly(buffer, 0, tamano);
                        ArraySegment<byte> datos;
                        using (Message pedido = encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, tamano), buffers))
                        {
                            Message respuesta = Despachar(servicio, pedido);
                            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
                            datos = encoder.WriteMessage(respuesta, int.MaxValue, buffers);
                        }
                        s.WriteByte(0x06);
                        EscribirTamano(s, datos.Count);
                        s.Write(datos.Array, datos.Offset, datos.Count);
                        buffers.ReturnBuffer(datos.Array);
                    }
                    if (tipo != 0x07)
                    {
                        break;
                    }
                    s.WriteByte(0x07);
                }
            }
            finally
            {
                conexiones.TryRemove(cliente, out _);
                cliente.Close();
            }
        }

        // Registros de versión (0x00), modo (0x01), via (0x02) y codificación (0x03) hasta el fin del preámbulo (0x0C).
        private static bool LeerPreambulo(Stream s)
        {
            while (true)
            {
                switch (s.ReadByte())
                {
                    case 0x00:
                        s.ReadExactly(new byte[2]);
                        break;
                    case 0x01:
                    case 0x03:
                        s.ReadExactly(new byte[1]);
                        break;
                    case 0x02:
                        s.ReadExactly(new byte[LeerTamano(s)]);
                        break;
                    case 0x0C:
                        return true;
                    default:
                        return false;
                }
            }
        }

        // Tamaño en 7 bits por byte, los bits bajos primero, con el bit alto en todos los bytes menos el último.
        private static int LeerTamano(Stream s)
        {
            int tamano = 0;
            for (int corrimiento = 0; ; corrimiento += 7)
            {
                int b = s.ReadByte();
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                tamano |= (b & 0x7F) << corrimiento;
                if (b < 0x80)
                {
                    return tamano;
                }
            }
        }

        private static void EscribirTamano(Stream s, int tamano)
        {
            for (; tamano >= 0x80; tamano >>= 7)
            {
                s.WriteByte((byte)(tamano | 0x80));
            }
            s.WriteByte((byte)tamano);
        }

        private static Message Despachar(PdaService servicio, Message pedido)
        {
            MessageVersion version = pedido.Version;
            // A request whose Action matches no operation makes First throw. The exception ends
            // Atender and closes the connection, where a WCF service would answer with an
            // ActionNotSupported fault.
            MethodInfo metodo = Operaciones.First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pedido.Headers.Action);
            Type[] conocidos = metodo.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(a => a.Type).ToArray();
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] args = new object[parametros.Length];
            using (XmlDictionaryReader lector = pedido.GetReaderAtBodyContents())
            {
                lector.ReadStartElement(metodo.Name, Ns);
                for (int i = 0; i < parametros.Length; i++)
                {
                    ParameterInfo p = parametros[i];
                    if (!p.IsOut && lector.IsStartElement(p.Name, Ns))
                    {
                        args[i] = new DataContractSerializer(Tipo(p), p.Name, Ns, conocidos).ReadObject(lector);
                    }
                }
            }
            object resultado;
            // Only a FaultException becomes a fault reply here. Any other exception thrown by the
            // operation also closes the connection without a reply, where WCF would send the
            // client a fault.
            try
            {
                resultado = servicio.Ejecutar(metodo, args);
            }
            catch (FaultException e)
            {
                return Message.CreateMessage(version, new FaultCode("Receiver"), e.Message, null);
            }
            return Message.CreateMessage(version, metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                new Respuesta(metodo, resultado, args, conocidos));
        }

        private static Type Tipo(ParameterInfo p)
        {
            return p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
        }

        // <Operación>Response con <Operación>Result y luego cada parámetro ref y out, en orden.
        private class Respuesta : BodyWriter
        {
            private readonly MethodInfo metodo;
            private readonly object resultado;
            private readonly object[] args;
            private readonly Type[] conocidos;

            public Respuesta(MethodInfo metodo, object resultado, object[] args, Type[] conocidos) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.args = args;
                this.conocidos = conocidos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(metodo.Name + "Response", Ns);
                if (metodo.ReturnType != typeof(void))
                {
                    new DataContractSerializer(metodo.ReturnType, metodo.Name + "Result", Ns, conocidos).WriteObject(writer, resultado);
                }
                ParameterInfo[] parametros = metodo.GetParameters();
                for (int i = 0; i < parametros.Length; i++)
                {
                    if (parametros[i].ParameterType.IsByRef)
                    {
                        new DataContractSerializer(Tipo(parametros[i]), parametros[i].Name, Ns, conocidos).WriteObject(writer, args[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
