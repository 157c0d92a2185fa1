// Does the COM client's part: creates KGnPamet, points it at the application server, logs in and
// makes a few calls. Arguments: HOST PORT USER PASSWORD.
using System;
using System.Runtime.InteropServices;
using KGnPametBD;

var pamet = new KGnPamet();
IKGnPamet client = pamet;
Midas.IAppServer appServer = pamet;
try
{
    client.Set_Appserver(args[0], args[1]);
    int login = client.ProgramLogin(new object[] { args[2], args[3] }, out object loginData, out string error);
    Console.WriteLine("ProgramLogin: " + login + " " + error);
    if (login == 0)
    {
        Console.WriteLine("BuscarFechaServidor: " + client.BuscarFechaServidor());

        int count = client.Generic(new object[] { "uno", 2 }, out object generic);
        Console.WriteLine("Generic: " + count + " -> " + string.Join(", ", (object[])generic));

        object param = new object[] { "EMP01" }, owner = "";
        object records = appServer.AS_GetRecords("dspEmpleados", -1, out int recsOut, 0,
            "SELECT * FROM EMPLEADOS WHERE EMPRESA = :EMPRESA", ref param, ref owner);
        Console.WriteLine("AS_GetRecords: " + recsOut + " -> " + string.Join(", ", (object[])records));
    }
}
catch (COMException e)
{
    Console.WriteLine("COMException: " + e.Message);
}
finally
{
    pamet.Dispose();
}
