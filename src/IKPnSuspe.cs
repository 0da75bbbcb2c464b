/*
 * COM-visible contract, under a fixed interface GUID, for the application calls that KPnSuspe
 * forwards to the WCF service, taking COM variants typed as object where the service expects
 * object[].
 */
using System;
using System.Runtime.InteropServices;

namespace KPnSuspeBD
{
    [ComVisible(true)]
    [Guid("2C19B6BE-3121-48CB-809E-A76347DF01B8")]
    public interface IKPnSuspe
    {
        /// <summary>
        /// Must run before any other call, since it creates the channel.
        /// </summary>
        void Set_Appserver(string hostAndPort, string serviceName);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);		
		DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
