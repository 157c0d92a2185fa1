using System.CodeDom.Compiler;
using System.ServiceModel;
using System;

namespace KGnPametBD.ServiceReference
{
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKGnPametWCF", SessionMode = SessionMode.Required)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface IKGnPametWCF
    {
        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKGnPametWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_GetRecords", ReplyAction = "http://kactus/IKGnPametWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_DataRequest", ReplyAction = "http://kactus/IKGnPametWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKGnPametWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_GetParams", ReplyAction = "http://kactus/IKGnPametWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_RowRequest", ReplyAction = "http://kactus/IKGnPametWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AS_Execute", ReplyAction = "http://kactus/IKGnPametWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/ProgramLogin", ReplyAction = "http://kactus/IKGnPametWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);


        [OperationContract(Action = "http://kactus/IKGnPametWCF/Generic", ReplyAction = "http://kactus/IKGnPametWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKGnPametWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKGnPametWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKGnPametWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKGnPametWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/GenerarRMT", ReplyAction = "http://kactus/IKGnPametWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKGnPametWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKGnPametWCF/EjecutarSQL", ReplyAction = "http://kactus/IKGnPametWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
