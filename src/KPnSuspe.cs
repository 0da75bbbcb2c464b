/*
 * Bridges COM clients to a sessionful WCF service. The COM-facing methods, including the Midas
 * IAppServer provider calls, convert COM variants into the contract's object[] shapes, forward
 * them over the channel in com, and report failures mainly as COMException. Set_Appserver must run
 * first to create the channel, and ProgramLogin records its input so that InicializaServer can
 * rebuild the channel and log in again. Some methods react to a dropped connection by reconnecting
 * through InicializaServer and retrying once, while others only report it with the inactivity
 * Message. Dispose closes the channel, or aborts it if it is faulted.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;


namespace KPnSuspeBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("C82FA9AB-767B-424C-B0EB-1920353034D0"), ProgId("KPnSuspeBD.KPnSuspe")]
    public class KPnSuspe : IKPnSuspe, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy to the service, replaced on every reconnect. It is null until
        /// Set_Appserver runs, so a call made before then hits a NullReferenceException inside the
        /// try, which the general handler wraps in a COMException.
        /// </summary>
        private ServiceReference.IKPnSuspeWCF com;
        /// <summary>
        /// Login input saved by ProgramLogin and replayed by InicializaServer. g_data_out and
        /// g_Txterror only receive the results of that replayed login.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint values from the last Set_Appserver call, reused by InicializaServer to recreate
        /// the channel.
        /// </summary>
        private string g_hostAndPort;
        private string g_serviceName;

        /// <summary>
        /// When we are trying to call the method. The Appserver is disconected.
        /// The Global variable contains the Message to what the server was disconected.
        /// </summary>
        private const string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Parameterless so that COM can create the object through its ProgId. No channel exists
        /// until Set_Appserver is called.
        /// </summary>
        public KPnSuspe()
        {
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
			object result;
			// FaultException derives from CommunicationException, so its handler must stay first.
			// Otherwise a server-side fault would trigger a reconnect and a resend instead of
			// being reported.
			try
			{
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so COM callers get a Null variant
                // rather than an Empty one.
                if (result == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                // Rebuilds the channel and logs in again with the saved login data, then sends the
                // delta once more. The retry runs inside this handler, so an exception it throws
                // propagates as it is, without passing through the handlers below.
                InicializaServer();
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
            catch (TimeoutException except)
            {
                // The server may already have applied the delta, so it is not sent again.
                InicializaServer();
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				// Any other error, such as a failed cast or a null channel, is reported with its
				// exception type name placed directly before its message.
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
		{
			// A null CommandText and a DBNull Params are both normalised to empty strings before
			// the service call.
			if (CommandText == null)
			{
				CommandText = "";
			}
            if (Params is DBNull)
            {
                Params = "";
            }

			object result;
            object[] p_params;

            // The contract takes object[] by ref, so a scalar is wrapped in a one-element array.
            // For example, Params 5 gives {5} and DBNull gives {""}, while an existing array is
            // passed through unchanged.
            if (Params is object[])
            {
                p_params = (object[])Params;
            }
            else            
            {
                p_params = new object[1];
                p_params[0] = Params;
            }
			
			try
			{
				result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
	            // On success, Params goes back to the caller as an empty string, and the p_params
	            // array that the service returns by ref is discarded.
	            Params = "";
				return result;
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates and EjecutarSQL, a timeout here also reconnects and
                // repeats the read.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
                Params = "";
                return result;
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public object AS_DataRequest(string ProviderName, object Data)
		{
            object[] p_data;
            // Data must be DBNull or an object[]. The cast runs before the try, so any other value
            // raises InvalidCastException directly instead of a COMException. DBNull is sent as
            // {""}.
            if (!(Data is DBNull))
                p_data = (object[])Data;
            else
            {
                p_data = new object[1];
                p_data[0] = "";
            }
			try
			{
				return com.AS_DataRequest(ProviderName, p_data);
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                InicializaServer();
                return com.AS_DataRequest(ProviderName, p_data);
            }
            catch (TimeoutException except)
            {
                // A timeout here neither reconnects nor retries. The caller gets the exception
                // type name followed by the inactivity Message.
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public object AS_GetProviderNames()
		{
			try
			{
				return com.AS_GetProviderNames();
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                // Same reconnect-and-retry-once pattern as AS_DataRequest, used again by
                // AS_GetParams and AS_RowRequest below.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
			try
			{
				return com.AS_GetParams(ProviderName, ref OwnerData);
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{
			try
			{
				return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException)
			{
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}
		
		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
			try
			{
				com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException except)
			{
				throw new COMException(except.Message);
			}
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
		}

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            object[] _p_data_out;

            try
            {
                // Saved before the call, so InicializaServer can replay this login even if this
                // attempt fails.
                g_data_in = p_data_in;
			
                // p_data_in must be an object[]. A failed cast lands in the general handler and is
                // reported with its message only, without the type name.
                int result = com.ProgramLogin((object[])p_data_in, out _p_data_out, out p_txtError);
				
				p_data_out = _p_data_out;
                return result;
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException except)
			{                    
                    // Connection failures and timeouts are not thrown. The method returns 0, with
                    // the exception text in p_txtError and a boxed 0 in p_data_out. Because
                    // InicializaServer only checks for 1, it does not raise on these cases.
                    p_data_out = 0;
                    p_txtError = except.Message;
                    return 0;
            }
            catch (TimeoutException except)
            {
                p_data_out = 0;
                p_txtError = except.Message;
                return 0;
            }
            catch (System.Exception except)
			{
				throw new COMException(except.Message);
			}
		}

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] p_pDataOUT;
            object[] p_pDataIN;
            // DBNull becomes {""}. Any other value must be an object[], and that cast runs before
            // the try.
            if (pDataIN is DBNull)
            {
                p_pDataIN = new object[1];
                p_pDataIN[0] = "";
            }
            else
                p_pDataIN = (object[])pDataIN;
            try
			{
                int result = com.Generic(p_pDataIN, out p_pDataOUT);
				pDataOUT = p_pDataOUT;
                return result;
			}
			catch (FaultException except)
			{
				throw new COMException(except.Message);
			}
			catch (CommunicationException except)
			{
				    // No reconnect here: both dropped connections and timeouts are reported with
				    // the inactivity Message.
				    throw new COMException(except.GetType().FullName + Message);
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
			{
				throw new COMException(except.GetType().FullName+except.Message);
			}
        }

        /// <summary>
        /// Returns the server's DateTime. Like the methods from here through AsignaEmpresa, it
        /// never reconnects and joins the exception type name and text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException except)
            {
                    throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException except)
            {
                    throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            object[] p_pDataOUT;
            try
            {
                // The cast runs inside the try, so a non-array argument is reported as a
                // COMException naming InvalidCastException.
                object[] p_arrPrograma = (object[])pArrPrograma;
                com.BuscarPathProgramaArreglo(p_arrPrograma, pStParams, pStTipUsua, pStCodUsua, out p_pDataOUT);
                pDataOUT = p_pDataOUT;
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException except)
            {
                    throw new COMException(except.GetType().FullName + "  " + Message);                
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        public int GenerarRMT(object pDataIN) 
        {            
            try
            {
                // Same in-try cast as above. The service's int result is returned unchanged.
                object[] p_pDataIN = (object[])pDataIN;
                return com.GenerarRMT(p_pDataIN);
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException except)
            {
                    throw new COMException(except.GetType().FullName + "  " + Message);                
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN) 
        {
            try
            {
                // Nothing is returned, so success shows only as the absence of an exception.
                object[] p_pDataIN = (object[])pDataIN;
                com.AsignaEmpresa(p_pDataIN);
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException except)
            {
                    throw new COMException(except.GetType().FullName + "  " + Message);                
            }
            catch (TimeoutException except)
            {
                throw new COMException(except.GetType().FullName + "  " + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError) 
        {
            object[] p_pDataOUT;
            try
            {
                object[] p_pDataIN = (object[])pDataIN;
                int result = com.EjecutarSQL(p_pDataIN, out p_pDataOUT, out pStError);
                pDataOUT = p_pDataOUT;
                return result;
            }
            catch (FaultException except)
            {
                throw new COMException(except.Message);
            }
            catch (CommunicationException)
            {
                // The input is cast again because the first cast's variable is scoped to the try
                // block. The call is then sent once more on the rebuilt channel, and an exception
                // from this retry propagates as it is.
                InicializaServer();
                object[] p_pDataIN = (object[])pDataIN;
                int result = com.EjecutarSQL(p_pDataIN, out p_pDataOUT, out pStError);
                pDataOUT = p_pDataOUT;
                return result;
            }
            catch (TimeoutException except)
            {
                // The server may already have run the statement, so it is not sent again.
                InicializaServer();
                throw new COMException(except.GetType().FullName + Message);
            }
            catch (System.Exception except)
            {
                throw new COMException(except.GetType().FullName + "  " + except.Message);
            }
        }

        /// <summary>
        /// Order matters: the channel is recreated before ProgramLogin, which sends over com. A
        /// result of 1 is taken as a rejected login and thrown with the server's error text.
        /// ProgramLogin never calls InicializaServer, so a failed replay cannot recurse.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_hostAndPort, g_serviceName);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string hostAndPort, string serviceName)
        {
            // Stored before the channel is built, so InicializaServer can rebuild it with the same
            // endpoint.
            g_hostAndPort = hostAndPort;
            g_serviceName = serviceName;
            // The old channel is aborted rather than closed, since it may already be faulted and
            // Close would then throw. The new channel is not logged in, which is why
            // InicializaServer follows it with ProgramLogin.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The wrapper's Channel is cast to IClientChannel elsewhere in this class, so it has
            // to implement that interface.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKPnSuspeWCF>(hostAndPort, serviceName).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            if (com != null)
            {
                // Close throws on a faulted channel, so a faulted channel is aborted instead. com
                // is not cleared, so it keeps the reference to the closed channel.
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
    }
}
