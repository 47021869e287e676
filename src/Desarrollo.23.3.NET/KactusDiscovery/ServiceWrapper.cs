using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Canal WCF del contrato T hacia el servidor de aplicaciones Kactus:
    /// net.tcp://{servidor}:{puerto}/{nombre del contrato}, sin seguridad.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            NetTcpBinding l_binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress l_address = new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(l_binding, l_address).CreateChannel();
        }
    }
}
