// Stand-in for the Kactus application server: serves IKNmPDANEWCF on net.tcp://127.0.0.1:{port}/IPdaService.
using System;
using System.Threading;

namespace KNmPDANEWCF
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PdaServer servidor = new PdaServer(int.Parse(args[0]));
            servidor.Start();
            Console.WriteLine("IKNmPDANEWCF escuchando en net.tcp://127.0.0.1:" + servidor.Port + "/IPdaService");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
