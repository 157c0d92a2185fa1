/*
 * Lets COM clients use a WCF session service through Midas.IAppServer and IKGnPamet, forwarding
 * each call to the IKGnPametWCF channel held in com. Set_Appserver must run first to build that
 * channel. ProgramLogin keeps its input in g_data_in so InicializaServer can rebuild the channel
 * and repeat the login after a connection failure. Variant arguments are cast or wrapped into
 * object[] before sending. Caught errors are rethrown as COMException, unless the method
 * reconnects and retries once on CommunicationException or TimeoutException; some methods report
 * the fixed Message text instead. Dispose closes the channel, or aborts it when it is faulted.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KGnPametBD.ServiceReference;


namespace KGnPametBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A37E14A0-641B-4C64-97FB-EDFF5323A8FC")]
    [ProgId("KGnPametBD.KGnPamet")]
    public class KGnPamet : IKGnPamet, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the service, null until Set_Appserver runs; each forwarding call uses it
        /// inside a try, so an earlier call fails with NullReferenceException, which the general
        /// catch wraps in a COMException.
        /// </summary>
        IKGnPametWCF com;

        #region "Métodos genericos"

        #region IAppServer Members

        /// <summary>
        /// On a communication failure it reconnects and logs in again, then retries once. A second
        /// failure on the retry escapes the catch blocks unwrapped. On a timeout it reconnects and
        /// logs in again, but does not retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta,
                  int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object oGeneric;
                oGeneric = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is replaced with DBNull.Value so the COM caller receives a Null
                // variant instead of an Empty one.
                if (oGeneric == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return oGeneric;
                }
            }
            catch (FaultException ex)
            {
                // A fault carries the service's own error, so only its message is passed on and
                // the channel is kept.
                throw new COMException(ex.Message);

            }
            catch (CommunicationException) 
            {
                // Rebuilds the channel and logs in again with the stored login data; if that login
                // returns 1, InicializaServer throws a COMException and the update is not resent.
                InicializaServer();
                object oGeneric;
                oGeneric = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (oGeneric == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return oGeneric;
                }
            }
            catch (TimeoutException ex)
            {
                // The server may have applied the delta already, so it is not sent again: the
                // channel is rebuilt for the next call and the timeout reaches the caller.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count,
            out int RecsOut, int Options, string CommandText,
            ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // Params is reduced to an object[] for the contract: DBNull becomes "" and then {""},
            // a scalar such as 5 becomes {5}, and an object[] is passed as it is.
            if (Params is System.DBNull)
                Params = "";
            // Normalizando el parámetro Params a objeto
            object[] oaParams;
            if (Params is object[] && !(Params is System.DBNull))
            {
                oaParams = (object[])Params;
            }
            else
            {
                oaParams = new object[] { Params };
            }

            try
            {
                object oGeneric;
                // oaParams is passed by ref and may come back changed, but the caller's Params is
                // set to "" afterwards, so those changes are not returned to COM.
                oGeneric = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oaParams, ref OwnerData);
                Params = ""; // Reseteo el param porque lo cambié arriba a objeto
                return oGeneric;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and repeats the read once; a failure on this second call escapes the
                // catch blocks unwrapped.
                InicializaServer();
                object oGeneric;
                oGeneric = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oaParams, ref OwnerData);
                Params = ""; // Reseteo el param porque lo cambié arriba a objeto
                return oGeneric;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also repeats the call on the rebuilt
                // channel.
                InicializaServer();
                object oGeneric;
                oGeneric = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oaParams, ref OwnerData);
                Params = ""; // Reseteo el param porque lo cambié arriba a objeto
                return oGeneric;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Normalizando el parámetro Data a objeto
            object[] oaData;
            // Data must be DBNull or an object array: the cast runs before the try, so any other
            // type throws InvalidCastException to the caller without COMException wrapping; DBNull
            // is sent as {""}.
            if (!(Data is System.DBNull))
            {
                oaData = (object[])Data;
            }
            else
            {
                oaData = new object[] { "" };
            }

            try
            {
                return com.AS_DataRequest(ProviderName, oaData);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only a communication failure reconnects and retries; a timeout does not rebuild
                // the channel.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, oaData);

            }
            catch (TimeoutException ex)
            {
                // Reports the fixed Message text, not the timeout's own message, joined directly
                // to the exception type name; the AS_ methods below follow the same pattern.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and asks again once, as in AS_DataRequest.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed through by ref, so the value the service returns in it
                // reaches the COM caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded as received, with none of the DBNull or object[] conversion
                // done in AS_DataRequest.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Params is forwarded without the conversion AS_GetRecords applies, and nothing
                // reconnects here: a communication failure is reported with its own message.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Last host and port given to Set_Appserver, kept so InicializaServer can rebuild the
        /// channel.
        /// </summary>
        string g_host, g_port;

        /// <summary>
        /// The parameterless constructor leaves com null, so COM clients must call Set_Appserver
        /// before anything else.
        /// </summary>
        public KGnPamet() { }
        /// <summary>
        /// Fixed text reported in place of the exception's message for timeouts and communication
        /// failures in several methods that do not reconnect.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// g_data_in holds the input of the latest ProgramLogin call for InicializaServer to
        /// replay; g_data_out and g_Txterror only receive that replay's outputs.
        /// </summary>
        object g_data_in, g_data_out;
        string g_Txterror;

        //Reintentar la conexion si es que el server se cae
        private void InicializaServer() 
        {
            // Reconnects to the stored host and port, then repeats the login with the stored input
            // on the new channel.
            Set_Appserver(g_host, g_port);
            // Only a result of 1 counts as failure; ProgramLogin returns 0 on a communication or
            // timeout error, so those pass here and the caller's retry then runs on the new
            // channel.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        
        }


        /// <summary>
        /// Replaces any earlier channel, aborting it so its connection is released.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            if (com != null)
                ((IClientChannel)com).Abort();
            // Discovery
            com = new KactusDiscovery.ServiceWrapper<IKGnPametWCF>(host, port).Channel;
        }
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so the input is kept for InicializaServer even when this
                // login fails.
                g_data_in = p_data_in;
                // p_data_in must be an object[]; another type throws InvalidCastException, which
                // the general catch wraps in a COMException.
                object[] loData = (object[])p_data_in;
                object[] loDataaux;
                int resultado = com.ProgramLogin(loData, out loDataaux, out p_txtError);
                p_data_out = loDataaux;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Connection problems are returned, not thrown: the result is 0, p_data_out is set
                // to the integer 0 and the error text goes to p_txtError.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }

        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] oaData;
            // DBNull is sent as {""}; any other value must be an object[], and this cast runs
            // outside the try, so a wrong type is not wrapped in COMException.
            if (pDataIN is System.DBNull)
            {
                oaData = new object[] { "" };
            }
            else
            {
                oaData = (object[])pDataIN;
            }

            try
            {
                object[] loData;
                int resultado;
                resultado = com.Generic(oaData, out loData);
                pDataOUT = loData;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No reconnect here: communication failures and timeouts both report the fixed
                // Message text after the exception type name.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime; on any failure the caller gets a COMException, never a
        /// default date.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // From here on the type name and message are separated by two spaces, unlike in
                // the AS_ methods and Generic.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends pStCodProg and expects no reply data; errors follow the same mapping as
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument reaches COM as a
                // COMException naming InvalidCastException.
                object[] loArrPrograma = (object[])pArrPrograma;
                object[] loDataaux;
                com.BuscarPathProgramaArreglo(loArrPrograma, pStParams, pStTipUsua, pStCodUsua, out loDataaux);
                pDataOUT = loDataaux;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Same cast-inside-try pattern as BuscarPathProgramaArreglo; the service's integer
                // result is returned unchanged.
                object[] loData = (object[])pDataIN;
                return com.GenerarRMT(loData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No result comes back; a failure only shows up as a COMException.
                object[] loData = (object[])pDataIN;
                com.AsignaEmpresa(loData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError) 
        {
            try
            {
                // pDataIN must be an object[]; the cast is repeated in each retry block because
                // loData from the try is out of scope there.
                object[] loData = (object[])pDataIN;
                object[] loDataaux;
                int resultado = com.EjecutarSQL(loData, out loDataaux, out pStError);
                pDataOUT = loDataaux;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Like AS_GetRecords, both communication failures and timeouts reconnect and
                // resend the data once; a failure of that resend escapes unwrapped.
                InicializaServer();
                object[] loData = (object[])pDataIN;
                object[] loDataaux;
                int resultado = com.EjecutarSQL(loData, out loDataaux, out pStError);
                pDataOUT = loDataaux;
                return resultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] loData = (object[])pDataIN;
                object[] loDataaux;
                int resultado = com.EjecutarSQL(loData, out loDataaux, out pStError);
                pDataOUT = loDataaux;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (com != null)
            {
                // A faulted WCF channel throws on Close, so it is aborted instead; a channel in
                // any other state is closed normally.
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

        #endregion
    }
}
