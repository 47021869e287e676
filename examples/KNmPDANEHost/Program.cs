// Does the Delphi host's part: creates KNmPDANE, connects and logs in, then calls each of its operations once.
// Arguments: host port user password.
using System;
using System.Threading;
using KNmPDANEBD;

namespace KNmPDANEHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmPDANE pda = new KNmPDANE();
            // The first two arguments name the server and the next two carry the login, so a run
            // with fewer than four arguments throws IndexOutOfRangeException.
            pda.Set_Appserver(args[0], args[1]);
            object l_data_out;
            string l_error;
            Console.WriteLine("ProgramLogin: " + pda.ProgramLogin(new object[] { args[2], args[3] }, out l_data_out, out l_error) + " " + Texto(l_data_out) + l_error);

            object owner = null;
            int errores;
            // GetType is called on the result, so this line needs a non-null return. The tests
            // expect DBNull.Value where the server sends nothing back.
            Console.WriteLine("AS_ApplyUpdates: " + pda.AS_ApplyUpdates("Empleados", new object[] { "1010 Ana", "1020 Luis" }, 0, out errores, ref owner).GetType().Name + ", errores " + errores);
            object parametros = new object[] { "2026-11" };
            // On the stub server, AS_Execute stores these parameters under Empleados and
            // AS_GetParams below reads them back, so the two calls must keep this order.
            pda.AS_Execute("Empleados", "periodo", ref parametros, ref owner);
            Console.WriteLine("AS_Execute: " + Texto(parametros));

            parametros = DBNull.Value;
            int registros;
            Console.WriteLine("AS_GetRecords: " + Texto(pda.AS_GetRecords("Empleados", -1, out registros, 0, null, ref parametros, ref owner)) + ", " + registros + " registros");
            Console.WriteLine("AS_GetProviderNames: " + pda.AS_GetProviderNames());
            Console.WriteLine("AS_GetParams: " + Texto(pda.AS_GetParams("Empleados", ref owner)));
            Console.WriteLine("AS_DataRequest: " + Texto(pda.AS_DataRequest("Empleados", DBNull.Value)));
            Console.WriteLine("AS_RowRequest: " + pda.AS_RowRequest("Empleados", 1, 0, ref owner));

            Console.WriteLine("BuscarFechaServidor: " + pda.BuscarFechaServidor());
            Console.WriteLine("Generic: " + pda.Generic(new object[] { "NmPDANE", 2026 }, out l_data_out) + " " + Texto(l_data_out));

            pda.BuscarPathProgramaArreglo(new object[] { "KNmPDANE" }, "/P", "A", args[2], out l_data_out);
            Console.WriteLine("BuscarPathProgramaArreglo: " + Texto(l_data_out));
            // This succeeds only for a program opened in the same session by
            // BuscarPathProgramaArreglo, so it has to follow that call. Repeating it makes the
            // server refuse.
            pda.ActualizarSalidas("KNmPDANE");
            Console.WriteLine("ActualizarSalidas: KNmPDANE");

            // GenerarRMT is refused until a company has been assigned in the session.
            pda.AsignaEmpresa(new object[] { "890900" });
            Console.WriteLine("GenerarRMT: " + pda.GenerarRMT(new object[] { "2026-10", "2026-11" }));

            Console.WriteLine("EjecutarSQL: " + pda.EjecutarSQL(new object[] { "SELECT * FROM Empleados" }, out l_data_out, out l_error) + " " + Texto(l_data_out) + l_error);

            Console.WriteLine("Procesar: " + pda.Procesar(new object[] { "1010", "1020", "1030" }, out l_data_out, out l_error) + " " + Texto(l_data_out) + l_error);
            // Polls every 100 ms until the progress array shows processed equal to total, as in
            // [3, 3] once all three codes are done.
            do
            {
                Thread.Sleep(100);
                pda.Progreso(null, out l_data_out, out l_error);
                Console.WriteLine("Progreso: " + Texto(l_data_out) + l_error);
            }
            while (!Equals(((object[])l_data_out)[0], ((object[])l_data_out)[1]));

            pda.Dispose();
            Console.WriteLine("Dispose");
        }

        /// <summary>
        /// Formats nested arrays recursively. An array of "a" and an array of 1 and 2 prints as [a,
        /// [1, 2]], and null prints as an empty string.
        /// </summary>
        private static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "[" + string.Join(", ", Array.ConvertAll(arreglo, Texto)) + "]";
        }
    }
}
