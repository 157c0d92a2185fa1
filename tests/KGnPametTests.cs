using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KGnPametBD;
using Xunit;

namespace KGnPametBD.Tests
{
    /// <summary>
    /// Drives KGnPamet as the COM client does, over net.tcp to the stand-in application server
    /// started on a free localhost port.
    /// </summary>
    public class KGnPametTests : IDisposable
    {
        readonly Server server = new Server();
        readonly KGnPamet pamet = new KGnPamet();
        readonly object[] login = { "ana", "clave" };

        public KGnPametTests()
        {
            // Port 0 lets the OS pick a free port. Server reads the real port back into Port,
            // which both Set_Appserver and Restart depend on.
            server.Start(0);
            pamet.Set_Appserver("localhost", server.Port.ToString());
        }

        public void Dispose()
        {
            pamet.Dispose();
            server.Stop();
        }

        void LogIn() => Assert.Equal(0, pamet.ProgramLogin(login, out _, out _));

        /// <summary>
        /// Last keeps the most recent call when an operation is repeated. It throws if the
        /// operation never reached the server.
        /// </summary>
        object[] Received(string operation) => server.Calls.Last(c => c.Operation == operation).Arguments;

        [Fact]
        public void ProgramLogin_ReturnsUser_OrServerErrorOnEmptyPassword()
        {
            Assert.Equal(0, pamet.ProgramLogin(login, out object data, out string error));
            Assert.Equal(new object[] { "ana" }, data);
            Assert.Equal("", error);

            Assert.Equal(1, pamet.ProgramLogin(new object[] { "ana", "" }, out _, out error));
            Assert.Equal("Usuario o clave no válidos", error);
        }

        [Fact]
        public void ReadThroughProvider()
        {
            LogIn();
            object owner = "o";
            foreach (var (param, sent) in new[] { ((object)new object[] { 1, "b" }, new object[] { 1, "b" }),
                ("x", new object[] { "x" }), (DBNull.Value, new object[] { "" }) })
            {
                // A fresh copy on each pass, because the ref call overwrites p.
                object p = param;
                var records = pamet.AS_GetRecords("dsp", -1, out int recsOut, 0, "SELECT 1", ref p, ref owner);
                Assert.Equal(new object[] { "dsp", "SELECT 1" }.Concat(sent), (object[])records);
                Assert.Equal(sent.Length, recsOut);
                // Whatever was sent, Params is expected back as an empty string.
                Assert.Equal("", p);
            }
            Assert.Equal(new object[] { "prm", "o" }, pamet.AS_GetParams("prm", ref owner));
            Assert.Equal(new object[] { "row", 5, 2, "o" }, pamet.AS_RowRequest("row", 5, 2, ref owner));
            Assert.Equal(new object[] { 1, 2 }, pamet.AS_DataRequest("req", new object[] { 1, 2 }));
            Assert.Equal(new object[] { "" }, pamet.AS_DataRequest("req", DBNull.Value));
            Assert.Equal("dsp,prm,row,req", pamet.AS_GetProviderNames());
        }

        [Fact]
        public void WriteThroughProvider()
        {
            LogIn();
            object owner = "o", param = new object[] { 1, 2 };
            Assert.Equal(DBNull.Value, pamet.AS_ApplyUpdates("dsp", new object[] { "delta" }, -1, out int errors, ref owner));
            Assert.Equal(0, errors);
            pamet.AS_Execute("dsp", "DELETE", ref param, ref owner);
            Assert.Equal(new object[] { "dsp", "DELETE", new object[] { 1, 2 }, "o" }, Received("AS_Execute"));

            // A delta served but answered too late is not sent again.
            var channel = typeof(KGnPamet).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pamet);
            ((IContextChannel)channel).OperationTimeout = TimeSpan.FromMilliseconds(500);
            server.ReplyDelay = TimeSpan.FromSeconds(2);
            var e = Assert.Throws<COMException>(() => pamet.AS_ApplyUpdates("dsp", "late", -1, out _, ref owner));
            Assert.StartsWith("System.TimeoutException", e.Message);
            // Exactly one call with Delta "late" must reach the server, proving that the timed-out
            // call was not sent again.
            Assert.Single(server.Calls, c => c.Operation == "AS_ApplyUpdates" && c.Arguments[1] is "late");
        }

        [Fact]
        public void Generic_SendsArrayOrEmptyForDBNull()
        {
            LogIn();
            Assert.Equal(2, pamet.Generic(new object[] { "a", 2 }, out object data));
            Assert.Equal(new object[] { "a", 2 }, data);
            Assert.Equal(1, pamet.Generic(DBNull.Value, out _));
            Assert.Equal(new object[] { "" }, Received("Generic")[0]);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsServerTime()
        {
            LogIn();
            // The server runs on the same machine, so a one-minute window on either side is
            // enough.
            Assert.InRange(pamet.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_ReachesServer()
        {
            LogIn();
            pamet.ActualizarSalidas("PRG01");
            Assert.Equal(new object[] { "PRG01" }, Received("ActualizarSalidas"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_AnswersEachProgram()
        {
            LogIn();
            pamet.BuscarPathProgramaArreglo(new object[] { "A", "B" }, "p", "t", "u", out object data);
            Assert.Equal(new object[] { "A p t u", "B p t u" }, data);
        }

        [Fact]
        public void GenerarRMT_ReturnsServerCount()
        {
            LogIn();
            Assert.Equal(3, pamet.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AsignaEmpresa_ReachesServer()
        {
            LogIn();
            pamet.AsignaEmpresa(new object[] { "EMP", 1 });
            // The only argument is the array itself, so the recorded arguments are a one-element
            // array holding it.
            Assert.Equal(new object[] { new object[] { "EMP", 1 } }, Received("AsignaEmpresa"));
        }

        [Fact]
        public void EjecutarSQL_ReturnsData()
        {
            LogIn();
            Assert.Equal(2, pamet.EjecutarSQL(new object[] { "SELECT", 1 }, out object data, out string error));
            Assert.Equal(new object[] { "SELECT", 1 }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void Dispose_ClosesChannel()
        {
            LogIn();
            pamet.Dispose();
            // After Dispose, the failure is expected as a COMException whose message starts with
            // the name of the underlying exception type.
            var e = Assert.Throws<COMException>(() => pamet.GenerarRMT(new object[] { 1 }));
            Assert.StartsWith("System.ObjectDisposedException", e.Message);
        }

        [Fact]
        public void ServerFault_BecomesComExceptionWithItsMessage()
        {
            var e = Assert.Throws<COMException>(() => pamet.GenerarRMT(new object[] { 1 }));
            Assert.Equal("Sesión no iniciada", e.Message);
        }

        [Fact]
        public void DroppedConnection_ReconnectsWithLoginReplay_OrAsksForLogin()
        {
            LogIn();
            object owner = "", param = "x";
            Action[] replayed =
            {
                () => pamet.AS_GetRecords("dsp", -1, out _, 0, "", ref param, ref owner),
                () => Assert.Equal(DBNull.Value, pamet.AS_ApplyUpdates("dsp", "d", -1, out _, ref owner)),
                () => Assert.Equal(1, pamet.EjecutarSQL(new object[] { "SELECT" }, out _, out _)),
            };
            // Each restart drops the session, so loggedIn is lost. These three operations are
            // expected to reconnect and replay the original login first, so ProgramLogin counts 1
            // from LogIn plus one per restart: 2 after the first pass, 4 after the last.
            for (int i = 0; i < replayed.Length; i++)
            {
                Restart();
                replayed[i]();
                Assert.Equal(i + 2, server.Calls.Count(c => c.Operation == "ProgramLogin"));
                Assert.Equal(new object[] { login }, Received("ProgramLogin"));
            }
            // These operations are not expected to replay the login. After a restart they must
            // fail with the inactivity message instead.
            foreach (Action call in new Action[] { () => pamet.Generic(new object[] { 1 }, out _), () => pamet.BuscarFechaServidor() })
            {
                Restart();
                Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(call).Message);
            }
        }

        void Restart()
        {
            // Stop closes the listener and every open connection, and the server restarts on the
            // same port so the address KGnPamet holds stays valid.
            server.Stop();
            server.Start(server.Port);
        }

        [Fact]
        public void CastFailures_WrappedInProgramLogin_UnwrappedInGenericAndDataRequest()
        {
            // A string where an array is expected fails as a COMException for ProgramLogin but as
            // a bare InvalidCastException for Generic and AS_DataRequest.
            Assert.Throws<COMException>(() => pamet.ProgramLogin("ana", out _, out _));
            Assert.Throws<InvalidCastException>(() => pamet.Generic("x", out _));
            Assert.Throws<InvalidCastException>(() => pamet.AS_DataRequest("req", "x"));
        }
    }
}
