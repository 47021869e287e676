/*
 * Drives KNmPDANE, as the host does, against an in-process PdaServer that the Servidor fixture
 * starts once and shares with every test of the class. The fixture listens on port 0, so the
 * system picks the port and Start records it in Port. Provider data lives in the server, not in a
 * session, so it outlasts Reiniciar and is visible to every test. Each session, with its login,
 * company and open programs, ends when Reiniciar closes the connections.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KNmPDANEBD;
using KNmPDANEWCF;
using Xunit;

namespace KNmPDANEBD.Tests
{
    public class Servidor : IDisposable
    {
        /// <summary>
        /// The port is 0 only until Start. Afterwards Port holds the port actually bound, and
        /// Reiniciar binds that same port again.
        /// </summary>
        public readonly PdaServer Pda = new PdaServer(0);

        public Servidor()
        {
            Pda.Start();
        }

        public void Dispose()
        {
            Pda.Stop();
        }
    }

    // Cada prueba pasa por KNmPDANE como lo hace el host: Set_Appserver y luego ProgramLogin.
    public class KNmPDANETests : IClassFixture<Servidor>
    {
        private readonly PdaServer servidor;

        public KNmPDANETests(Servidor fixture)
        {
            servidor = fixture.Pda;
        }

        private KNmPDANE Crear(int puerto)
        {
            KNmPDANE pda = new KNmPDANE();
            pda.Set_Appserver("127.0.0.1", puerto.ToString());
            return pda;
        }

        /// <summary>
        /// The password is fixed. The stub server only checks that the user is a non-empty string,
        /// so an empty user is how a test gets a rejected login.
        /// </summary>
        private int Login(KNmPDANE pda, string usuario, out object salida, out string error)
        {
            return pda.ProgramLogin(new object[] { usuario, "clave" }, out salida, out error);
        }

        private KNmPDANE Conectar()
        {
            KNmPDANE pda = Crear(servidor.Port);
            Assert.Equal(0, Login(pda, "ana", out _, out _));
            return pda;
        }

        // El canal vence antes de que llegue la respuesta, como cuando el servidor tarda en contestar.
        private void Vencer(KNmPDANE pda)
        {
            ((IContextChannel)typeof(KNmPDANE).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pda)).OperationTimeout = TimeSpan.Zero;
        }

        private void Reiniciar()
        {
            // Stop closes every open connection, so each KNmPDANE made earlier loses its server
            // session. Start listens again on the same port and keeps Proveedores and Parametros.
            servidor.Stop();
            servidor.Start();
        }

        [Fact]
        public void ConectaEIniciaSesion()
        {
            KNmPDANE pda = Crear(servidor.Port);
            object salida;
            string error;
            Assert.Equal(0, Login(pda, "ana", out salida, out error));
            Assert.Equal(new object[] { "ana" }, salida);
            Assert.Equal("", error);
        }

        [Fact]
        public void LeePorProveedor()
        {
            // The fixture is shared, so this test writes Cargos itself before reading.
            // RecuperaLaSesionCaida writes a different list to the same provider, and each test
            // reads only what it has just written.
            servidor.Proveedores["Cargos"] = new object[] { "Analista", "Auxiliar" };
            servidor.Parametros["Cargos"] = new object[] { "2026-11" };
            KNmPDANE pda = Conectar();
            object owner = null;
            object parametros = new object[] { "2026-11" };
            int registros;
            Assert.Equal(new object[] { "Analista", "Auxiliar" }, pda.AS_GetRecords("Cargos", -1, out registros, 0, null, ref parametros, ref owner));
            Assert.Equal(2, registros);
            // The server sends Params back as it received it, here an array holding 2026-11, so
            // the expected empty string has to come from KNmPDANE.
            Assert.Equal("", parametros);
            // Other tests add their own providers to the shared server, so only membership is
            // checked, not the whole comma-separated list.
            Assert.Contains("Cargos", ((string)pda.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "2026-11" }, pda.AS_GetParams("Cargos", ref owner));
            Assert.Equal(new object[] { "Cargos", 2, 3 }, pda.AS_DataRequest("Cargos", new object[] { "a", "b", "c" }));
            Assert.Equal("Auxiliar", pda.AS_RowRequest("Cargos", 1, 0, ref owner));
        }

        [Fact]
        public void EscribePorProveedorYRelee()
        {
            KNmPDANE pda = Conectar();
            object owner = null;
            int errores;
            // The server returns null for AS_ApplyUpdates, so DBNull.Value is what KNmPDANE is
            // expected to give in its place.
            Assert.Equal(DBNull.Value, pda.AS_ApplyUpdates("Sedes", new object[] { "Bogotá", "Cali" }, 0, out errores, ref owner));
            Assert.Equal(0, errores);
            object parametros = new object[] { "Valle" };
            pda.AS_Execute("Sedes", "filtrar", ref parametros, ref owner);
            object ninguno = "";
            int registros;
            Assert.Equal(new object[] { "Bogotá", "Cali" }, pda.AS_GetRecords("Sedes", -1, out registros, 0, "", ref ninguno, ref owner));
            Assert.Equal(new object[] { "Valle" }, pda.AS_GetParams("Sedes", ref owner));

            // Una escritura que vence no se reenvía: el servidor pudo haberla aplicado ya.
            Vencer(pda);
            // Vencer sets a zero OperationTimeout through the private field com, found by
            // reflection, so the call times out and must surface as a COMException naming
            // TimeoutException. Renaming that field makes GetField return null and Vencer throw
            // NullReferenceException.
            Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => pda.AS_ApplyUpdates("Sedes", new object[] { "Pasto" }, 0, out errores, ref owner)).Message);
        }

        [Fact]
        public void BuscaFechaDelServidor()
        {
            DateTime antes = DateTime.Now;
            DateTime fecha = Conectar().BuscarFechaServidor();
            Assert.InRange(fecha, antes, DateTime.Now);
        }

        [Fact]
        public void LlamadaGenerica()
        {
            object salida;
            Assert.Equal(2, Conectar().Generic(new object[] { "NmPDANE", 2026 }, out salida));
            Assert.Equal(new object[] { "NmPDANE", 2026 }, salida);
        }

        [Fact]
        public void RutaDeProgramaYSalida()
        {
            KNmPDANE pda = Conectar();
            object salida;
            pda.BuscarPathProgramaArreglo(new object[] { "KNmPDANE" }, "/P", "A", "ana", out salida);
            // The stub builds the path from the base directory, the user type A and the program
            // name plus .exe, followed by a space and the parameters, so only the end is stable.
            Assert.EndsWith("KNmPDANE.exe /P", (string)((object[])salida)[0]);
            pda.ActualizarSalidas("KNmPDANE");
            // The first ActualizarSalidas removed KNmPDANE from the session's open programs, so a
            // second one faults, and the fault reason becomes the exception message.
            COMException e = Assert.Throws<COMException>(() => pda.ActualizarSalidas("KNmPDANE"));
            Assert.Equal("El programa KNmPDANE no está abierto", e.Message);
        }

        [Fact]
        public void AsignaEmpresaYGeneraRMT()
        {
            KNmPDANE pda = Conectar();
            Assert.Equal("No hay empresa asignada", Assert.Throws<COMException>(() => pda.GenerarRMT(new object[] { "2026-11" })).Message);
            pda.AsignaEmpresa(new object[] { "890900" });
            Assert.Equal(2, pda.GenerarRMT(new object[] { "2026-10", "2026-11" }));
        }

        [Fact]
        public void EjecutaSQL()
        {
            servidor.Proveedores["Bancos"] = new object[] { "Bancolombia" };
            KNmPDANE pda = Conectar();
            object salida;
            string error;
            Assert.Equal(0, pda.EjecutarSQL(new object[] { "SELECT * FROM Bancos" }, out salida, out error));
            Assert.Equal(new object[] { "Bancolombia" }, salida);
            // Any statement other than SELECT * FROM a single name gives no fault. It gives a
            // return code of 1, with the text in the error output.
            Assert.Equal(1, pda.EjecutarSQL(new object[] { "DELETE FROM Bancos" }, out salida, out error));
            Assert.Equal("Sentencia no soportada: DELETE FROM Bancos", error);
            Vencer(pda);
            Assert.Contains("TimeoutException", Assert.Throws<COMException>(() => pda.EjecutarSQL(new object[] { "SELECT * FROM Bancos" }, out salida, out error)).Message);
        }

        [Fact]
        public void ProcesaYConsultaProgreso()
        {
            KNmPDANE pda = Conectar();
            object salida;
            string error;
            Assert.Equal(1, pda.Progreso(new object[0], out salida, out error));
            Assert.Equal(0, pda.Procesar(new object[] { "1010", "1020", "1030" }, out salida, out error));
            Stopwatch reloj = Stopwatch.StartNew();
            do
            {
                Thread.Sleep(50);
                Assert.Equal(0, pda.Progreso(new object[0], out salida, out error));
            }
            while (!Equals(((object[])salida)[0], 3) && reloj.Elapsed < TimeSpan.FromSeconds(10));
            Assert.Equal(new object[] { 3, 3 }, salida);
        }

        [Fact]
        public void RecuperaLaSesionCaida()
        {
            servidor.Proveedores["Cargos"] = new object[] { "Analista" };
            KNmPDANE pda = Conectar();
            Reiniciar();
            object owner = null;
            object parametros = "";
            int registros;
            // This passes only if KNmPDANE opens a new session and logs in again before the call,
            // because the restarted server rejects anything but ProgramLogin on a new connection.
            // The Cargos data survives the restart.
            Assert.Equal(new object[] { "Analista" }, pda.AS_GetRecords("Cargos", -1, out registros, 0, null, ref parametros, ref owner));
        }

        [Fact]
        public void LiberaElCanalAbiertoOFallido()
        {
            KNmPDANE abierto = Conectar();
            abierto.Dispose();
            // After Dispose, the call is expected to fail with a COMException naming
            // ObjectDisposedException rather than reconnect.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => abierto.BuscarFechaServidor()).Message);

            KNmPDANE fallido = Conectar();
            Reiniciar();
            // La primera llamada falla al escribir en la conexión cerrada; la segunda deja el canal en Faulted.
            Assert.Throws<COMException>(() => fallido.BuscarFechaServidor());
            Assert.Throws<COMException>(() => fallido.BuscarFechaServidor());
            fallido.Dispose();
        }

        [Fact]
        public void FallaDelServicioLlegaComoCOMException()
        {
            KNmPDANE pda = Crear(servidor.Port);
            // No login was sent, so the server faults the call, and the fault reason is expected
            // word for word as the COMException message.
            Assert.Equal("Sesión no iniciada: ingrese con ProgramLogin", Assert.Throws<COMException>(() => pda.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void LoginSinServidorORechazado()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            // Binding port 0 and stopping again yields a port that is free at that moment, so the
            // login that follows finds no server.
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            object salida;
            string error;
            // A failed connection is expected to show up as return code 0 with a non-empty error
            // text, not as an exception.
            Assert.Equal(0, Login(Crear(puerto), "ana", out salida, out error));
            Assert.NotEmpty(error);

            KNmPDANE pda = Crear(servidor.Port);
            Assert.Equal(1, Login(pda, "", out salida, out error));
            Assert.Equal("Usuario no válido", error);
            Reiniciar();
            object owner = null;
            object parametros = "";
            int registros;
            // The rejected login is expected to be replayed on the new connection after the
            // restart. So the message is the login's Usuario no válido, not the server's Sesión no
            // iniciada.
            Assert.Equal("Usuario no válido", Assert.Throws<COMException>(() => pda.AS_GetRecords("Cargos", -1, out registros, 0, null, ref parametros, ref owner)).Message);
        }

        [Fact]
        public void DBNullSeReemplaza()
        {
            KNmPDANE pda = Conectar();
            object salida;
            // Generic echoes its input and returns its length, so 1 and an array holding one empty
            // string show that DBNull.Value was sent as that array.
            Assert.Equal(1, pda.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
            // Vacio has no data, hence 0 records, and the 1 is the length of the array that
            // replaced DBNull.Value.
            Assert.Equal(new object[] { "Vacio", 0, 1 }, pda.AS_DataRequest("Vacio", DBNull.Value));
            object owner = null;
            object parametros = DBNull.Value;
            int registros;
            Assert.Empty((object[])pda.AS_GetRecords("Vacio", -1, out registros, 0, null, ref parametros, ref owner));
            Assert.Equal("", parametros);
        }
    }
}
