// Stand-in for the application server: the service of one connection's session. Every answer is
// computed from what it received; nothing is stored beyond the session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KGnPametBD.ServiceReference;

namespace AppServer
{
    public class Service : IKGnPametWCF
    {
        bool loggedIn;
        readonly List<string> providers = new List<string>();

        void CheckLogin()
        {
            if (!loggedIn)
                throw new FaultException("Sesión no iniciada");
        }

        string Use(string ProviderName)
        {
            CheckLogin();
            if (!providers.Contains(ProviderName))
                providers.Add(ProviderName);
            return ProviderName;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Use(ProviderName);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = Params.Length;
            return new object[] { Use(ProviderName), CommandText }.Concat(Params).ToArray();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Use(ProviderName);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            // One string: the contract gives this operation no known type for an array.
            CheckLogin();
            return string.Join(",", providers);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData) =>
            new object[] { Use(ProviderName), OwnerData };

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) =>
            new object[] { Use(ProviderName), Row, RequestType, OwnerData };

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) =>
            Use(ProviderName);

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var user = pDataIN.ElementAtOrDefault(0) as string;
            var password = pDataIN.ElementAtOrDefault(1) as string;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                pDataOUT = null;
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            loggedIn = true;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg) => CheckLogin();

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(p => (object)string.Join(" ", p, pStParams, pStTipUsua, pStCodUsua)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN) => CheckLogin();

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            pDataOUT = pDataIN;
            pStError = "";
            return pDataIN.Length;
        }
    }
}
