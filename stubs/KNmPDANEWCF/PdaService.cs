// Stand-in for the Kactus application service IKNmPDANEWCF: one instance for each session, doing the plain work
// of each operation from what the call brings, the session and the providers' data that the server holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using KNmPDANEBD.ServiceReference;

namespace KNmPDANEWCF
{
    public class PdaService : IPdaService
    {
        private readonly PdaServer servidor;
        private object[] login;
        private object empresa;
        private readonly HashSet<string> programas = new HashSet<string>();
        private int procesados;
        private int total = -1;

        public PdaService(PdaServer servidor)
        {
            this.servidor = servidor;
        }

        // Toda operación, salvo ProgramLogin, pide una sesión iniciada.
        public object Ejecutar(MethodInfo metodo, object[] args)
        {
            if (login == null && metodo.Name != "ProgramLogin")
            {
                throw new FaultException("Sesión no iniciada: ingrese con ProgramLogin");
            }
            return metodo.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pDataOUT = null;
                pStError = "Usuario no válido";
                return 1;
            }
            login = pDataIN;
            pDataOUT = new object[] { pDataIN[0] };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            servidor.Proveedores[ProviderName] = Delta;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] registros = Registros(ProviderName);
            RecsOut = registros.Length;
            return registros;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return new object[] { ProviderName, Registros(ProviderName).Length, Data.Length };
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", servidor.Proveedores.Keys.OrderBy(n => n));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            object parametros;
            servidor.Parametros.TryGetValue(ProviderName, out parametros);
            return parametros;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] registros = Registros(ProviderName);
            int fila = Convert.ToInt32(Row);
            if (fila < 0 || fila >= registros.Length)
            {
                throw new FaultException("Registro " + fila + " fuera de " + ProviderName);
            }
            return registros[fila];
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            servidor.Parametros[ProviderName] = Params;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        // Cada programa abierto queda en la sesión hasta que ActualizarSalidas registra su salida.
        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                programas.Add((string)pArrPrograma[i]);
                pDataOUT[i] = Path.Combine(AppContext.BaseDirectory, pStTipUsua, pArrPrograma[i] + ".exe") + " " + pStParams;
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            if (!programas.Remove(pStCodProg))
            {
                throw new FaultException("El programa " + pStCodProg + " no está abierto");
            }
        }

        // Genera un RMT por cada periodo pedido, para la empresa asignada en la sesión.
        public int GenerarRMT(object[] pDataIN)
        {
            if (empresa == null)
            {
                throw new FaultException("No hay empresa asignada");
            }
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = pDataIN[0];
        }

        // Solo "SELECT * FROM proveedor", sobre los datos de ese proveedor.
        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Match consulta = Regex.Match((string)pDataIN[0], @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!consulta.Success)
            {
                pDataOUT = null;
                pStError = "Sentencia no soportada: " + pDataIN[0];
                return 1;
            }
            pDataOUT = Registros(consulta.Groups[1].Value);
            pStError = "";
            return 0;
        }

        // Procesa en segundo plano cada elemento recibido; Progreso dice cuántos van de cuántos.
        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            procesados = 0;
            total = pDataIn.Length;
            Task.Run(() =>
            {
                for (int i = 0; i < pDataIn.Length; i++)
                {
                    Thread.Sleep(100);
                    Interlocked.Increment(ref procesados);
                }
            });
            pDataOut = new object[] { total };
            pStError = "";
            return 0;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            if (total < 0)
            {
                pDataOut = null;
                pStError = "No hay proceso en curso";
                return 1;
            }
            pDataOut = new object[] { Volatile.Read(ref procesados), total };
            pStError = "";
            return 0;
        }

        private object[] Registros(string ProviderName)
        {
            object datos;
            if (!servidor.Proveedores.TryGetValue(ProviderName, out datos) || datos == null)
            {
                return new object[0];
            }
            return datos as object[] ?? new object[] { datos };
        }
    }
}
