using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Canal WCF del contrato T hacia el servidor de aplicaciones Kactus:
    /// net.tcp://{valueA}:{valueB}/{nombre del contrato}, sin seguridad.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <param name="valueA">Nombre del servidor de aplicaciones.</param>
        /// <param name="valueB">Puerto del servidor de aplicaciones.</param>
        public ServiceWrapper(string valueA, string valueB)
        {
            NetTcpBinding l_binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress l_address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            Channel = new ChannelFactory<T>(l_binding, l_address).CreateChannel();
        }
    }
}
