/*
 * Lets COM callers reach a WCF service channel of type IPdaService through this class, which
 * converts COM-style arguments such as DBNull or an untyped object into the object[] shapes the
 * channel expects. Set_Appserver must run first: it creates the channel and records the server and
 * port. ProgramLogin records its login input, so InicializaServer can later rebuild the channel
 * and log in again with the same data. Several methods react to a lost connection by calling
 * InicializaServer and repeating the call once. Other failures and all service faults become
 * COMException, so COM clients receive an error result. Dispose closes or aborts the channel.
 */
using Midas;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPDANEBD.ServiceReference;
using KactusDiscovery;

namespace KNmPDANEBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8F61CD8C-FDB2-43C4-B689-6AFC21A695E7")]
    [ProgId("KNmPDANEBD.KNmPDANE")]
    public class KNmPDANE : IKNmPDANE, IAppServer, IDisposable
    {
        /// <summary>
        /// WCF channel created by Set_Appserver and null until then. A service call made before
        /// that fails inside the try, and the catch-all turns the failure into a COMException.
        /// </summary>
        private IPdaService com = null;
        /// <summary>
        /// Login input kept by ProgramLogin and replayed by InicializaServer after a lost
        /// connection.
        /// </summary>
        private object g_data_in = null;
        /// <summary>
        /// Receive the output and error text of a replayed login; only g_Txterror is read, to build
        /// the exception.
        /// </summary>
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Server and port last passed to Set_Appserver, reused whenever the channel is rebuilt.
        /// </summary>
        private string g_StServidor = null;
        private string g_StPuerto = null;
        /// <summary>
        /// Fixed text shown in place of the exception's own message for timeouts and, in some
        /// methods, lost connections. In the AS_ methods it follows the type name with no
        /// separator, e.g. System.TimeoutException directly followed by this text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmPDANE()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the stored server and port, then logs in again with the stored
        /// input, so it relies on ProgramLogin having run before. Only a login result of 1 raises
        /// an exception, carrying the service's error text. A transport error during this login
        /// makes ProgramLogin return 0, so nothing is raised here and the repeated call decides the
        /// outcome.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_StServidor, g_StPuerto);
            int l_nProgramLogin = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (l_nProgramLogin == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        #region IKNmPDANE Members
        #region IAppServer Members

        /// <summary>
        /// Forwards the update to the service. On a lost connection it reconnects and repeats the
        /// call once, and an exception from that second attempt reaches the caller unwrapped.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object l_objResult;
            try
            {
                l_objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop hands to the caller
                // as a Null variant.
                if (l_objResult == null)
                {
                    return DBNull.Value;
                }
                return l_objResult;
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the next one; otherwise service faults would trigger a reconnect
                // instead of being reported.
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The channel is rebuilt and logged in before the single retry.
                InicializaServer();
                l_objResult = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (l_objResult == null)
                {
                    return DBNull.Value;
                }
                return l_objResult;
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike most methods here, this one retries after a timeout as well as after a lost
        /// connection.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            // A null command text is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull parameters become an empty string, which the next step wraps as a one-element
            // array.
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] arrParams;
            // The service takes object[]. An array passes through as is and any other value is
            // wrapped: 5 becomes { 5 }, and DBNull becomes { "" }.
            if (Params is object[] && !(Params is DBNull))
            {
                arrParams = (object[])Params;
            }
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }

            object l_objResult;
            try
            {
                l_objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // The caller's Params is reset to an empty string rather than receiving the array
                // returned by the service.
                Params = "";
                return l_objResult;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                l_objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return l_objResult;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                l_objResult = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return l_objResult;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. Any other type fails the cast before the try, so the
        /// InvalidCastException reaches the caller unwrapped, and a null Data is sent as a null
        /// array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {

            object[] arrData;
            if (!(Data is DBNull))
            {
                arrData = (object[])Data;
            }
            else
            {
                // DBNull is sent as a one-element array holding an empty string.
                arrData = new object[1];
                arrData[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries once; timeouts are not retried here.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries once, and a failure of the retried call is not wrapped.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData travels both ways; after a lost connection the call is repeated once on a
        /// fresh channel.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {

            try
			{
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
			{
				throw new COMException(e.GetType().FullName + Message);
			}
			catch( Exception e )
			{
				throw new COMException(e.GetType().FullName + e.Message);
			}
        }

        /// <summary>
        /// Row is forwarded without conversion, unlike Data in AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a lost connection is not retried here; it is reported as a
        /// COMException with the original message. On success, Params and OwnerData carry back the
        /// values the service returned.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {

            try
			{
				com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
			}
			catch (FaultException e)
			{
				throw new COMException(e.Message);
			}
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
			{
				throw new COMException(e.GetType().FullName + Message);
			}
			catch( Exception e )
			{
				throw new COMException(e.GetType().FullName + e.Message);
			}
        }

        /// <summary>
        /// Stores server and port for InicializaServer and replaces the channel with a new one
        /// built from them. It must precede any service call.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_StServidor = pStServidor;
            g_StPuerto = pStPuerto;
            com = new ServiceWrapper<IPdaService>(pStServidor, pStPuerto).Channel;
        }

        #endregion
        #region Métodos Show WildUp

        /// <summary>
        /// Saves the input before casting it, so InicializaServer replays it even if this login
        /// fails. The input must be an object[]; any other type fails the cast and, like any
        /// unexpected error, becomes a COMException carrying only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] arrData = (object[])p_data_in;
                object[] l_data_out;
                int res = com.ProgramLogin(arrData, out l_data_out, out p_txtError);
                p_data_out = l_data_out;
                return res;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Transport failures and timeouts are not raised. The method returns 0, with a
                // boxed 0 as output and the exception message as error text, so the caller must
                // check p_txtError.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }, and anything else must be an object[]. The cast runs
        /// before the try, so a wrong type throws an unwrapped InvalidCastException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {

            object[] _IValor;
            if (pDataIN is DBNull)
            {
                _IValor = new object[1];
                _IValor[0] = "";
            }
            else
            {
                _IValor = (object[])pDataIN;
            }
            try
            {
                object[] l_data_out;
                int res = com.Generic(_IValor, out l_data_out);
                pDataOUT = l_data_out;
                return res;
                
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // No reconnect here: a lost connection is reported with the fixed inactivity text
                // instead of the exception message.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's clock. Every failure, lost connections included, becomes a
        /// COMException with the type name and text separated by two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Forwards only the program code, and no failure is retried.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Casts the program array inside the try, so a non-array input becomes a COMException
        /// naming InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrData = (object[])pArrPrograma;
                object[] o_data_out;
                com.BuscarPathProgramaArreglo(arrData, pStParams, pStTipUsua, pStCodUsua, out o_data_out);
                pDataOUT = o_data_out;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's result code unchanged; failures are reported the same way as in
        /// BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arrData = (object[])pDataIN;
                int res = com.GenerarRMT(arrData);
                return res;
              
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the array and returns nothing, so the caller learns of a failure only through the
        /// COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arrData = (object[])pDataIN;
                com.AsignaEmpresa(arrData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Aborts a faulted channel, because Close on a faulted WCF channel throws; otherwise it
        /// closes the channel normally. The cast relies on the channel object implementing
        /// IClientChannel.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #region métodos para el asistente de MS SQL
        /// <summary>
        /// Reconnects and retries once after a lost connection, casting the input again because the
        /// try block's variables are out of scope. A timeout is not retried.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrData = (object[])pDataIN;
                object[] o_data_out;
                // The service's return code and error text pass through unchanged.
                int l_nRetorno = com.EjecutarSQL(arrData, out o_data_out, out pStError);
                pDataOUT = o_data_out;
                return l_nRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] arrData = (object[])pDataIN;
                object[] o_data_out;
                int l_nRetorno = com.EjecutarSQL(arrData, out o_data_out, out pStError);
                pDataOUT = o_data_out;
                return l_nRetorno;
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// As in ProgramLogin, transport failures and timeouts are not raised. The method returns
        /// 0, with a boxed 0 as output and the exception message as error text.
        /// </summary>
        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] arrData = (object[])pDataIn;
                object[] o_data_out;
                int nRetorno = com.Procesar(arrData, out o_data_out, out pStError);
                pDataOut = o_data_out;
                return nRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                pDataOut = 0;
                pStError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                pDataOut = 0;
                pStError = e.Message;
                return 0;

            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Both lost connections and timeouts lead to a reconnect and one retry, and a failure in
        /// that retry propagates unwrapped.
        /// </summary>
        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] arrData = (object[])pDataIn;
                object[] o_data_out;
                int nRetorno = com.Progreso(arrData, out o_data_out, out pStError);
                pDataOut = o_data_out;
                return nRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] arrData = (object[])pDataIn;
                object[] o_data_out;
                int nRetorno = com.Progreso(arrData, out o_data_out, out pStError);
                pDataOut = o_data_out;
                return nRetorno;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] arrData = (object[])pDataIn;
                object[] o_data_out;
                int nRetorno = com.Progreso(arrData, out o_data_out, out pStError);
                pDataOut = o_data_out;
                return nRetorno;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion
    }
}
