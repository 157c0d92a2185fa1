/*
 * Declares the COM-visible contract that KGnPamet implements: Set_Appserver must run first to set
 * the server host and port, and the other members then forward their data to that server, with
 * arrays and outputs typed as object for COM variants.
 */
using System;
using System.Runtime.InteropServices;


namespace KGnPametBD
{
    [ComVisible(true)]
    [GuidAttribute("086F25D1-D2BE-4ADF-A594-6FADF79AC462")]

    public interface IKGnPamet
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
