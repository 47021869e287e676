/*
 * Declares the COM-visible contract with a fixed interface GUID. The implementing class needs
 * Set_Appserver first, to build its channel, and then ProgramLogin, whose input it keeps for
 * reconnecting.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmPDANEBD
{
    [ComVisible(true)]
	[Guid("7CF9D1E1-AB7F-41E7-A28C-1EA6D4851C6B")]
	public interface IKNmPDANE
	{
        void Set_Appserver(string pStServidor, string pStPuerto);
		/// <summary>
		/// Returns the service's result code. The implementation treats 1 as a failed login, with
		/// the reason in p_txtError.
		/// </summary>
		int ProgramLogin( object p_data_in, out object p_data_out, out string p_txtError );


		int Generic(object pDataIN, out object pDataOUT);
		DateTime BuscarFechaServidor();
		void ActualizarSalidas(string pStCodProg);
		void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
		int GenerarRMT(object pDataIN);
		void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
	}
}
