using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServer;
using KPnSuspeBD;
using Xunit;

// Each test calls KPnSuspe as a client does, against the stand-in hosted in this process.
public class KPnSuspeTests : IDisposable
{
    /// <summary>
    /// xUnit runs the tests of one class one after another, so each instance can reopen this port
    /// once the previous instance has closed it.
    /// </summary>
    private const int Port = 18090;
    /// <summary>
    /// The host is opened in a field initializer, so it is listening before the constructor body
    /// connects and logs in. It is not readonly because RestartHost replaces it.
    /// </summary>
    private ServiceHost host = KPnSuspeService.Open(Port);
    private readonly KPnSuspe server = new KPnSuspe();
    private object ownerData;

    public KPnSuspeTests()
    {
        // The service name matches the default that Open uses.
        server.Set_Appserver("127.0.0.1:" + Port, "KPnSuspeWCF");
        object dataOut;
        string error;
        Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
        Assert.Equal(new object[] { "ana" }, dataOut);
    }

    public void Dispose()
    {
        host.Close();
    }

    // Close, not Abort: an aborted host's listener can throw on a thread-pool thread under Mono.
    private void RestartHost()
    {
        host.Close();
        host = KPnSuspeService.Open(Port);
    }

    private object[] Records(string provider, int count, string commandText, out int recsOut)
    {
        // Parameters go in as DBNull.Value, and each call made through this helper also checks
        // that they come back as an empty string.
        object parameters = DBNull.Value;
        object[] rows = (object[])server.AS_GetRecords(provider, count, out recsOut, 0, commandText, ref parameters, ref ownerData);
        Assert.Equal("", parameters);
        return rows;
    }

    private object[] Sql(string sql)
    {
        object dataOut;
        string error;
        Assert.Equal(0, server.EjecutarSQL(new object[] { sql }, out dataOut, out error));
        return (object[])dataOut;
    }

    // The stand-in holds its database for two seconds while the call waits one: the call times
    // out after the server has taken it, and must not be sent again.
    private void TimesOutOnce(Action call)
    {
        // This reads the client's private channel field so that its operation timeout can be cut
        // to one second.
        object com = typeof(KPnSuspe).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
        ((IContextChannel)com).OperationTimeout = TimeSpan.FromSeconds(1);
        object db = typeof(KPnSuspeService).GetField("db", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        ManualResetEvent held = new ManualResetEvent(false);
        Thread holder = new Thread(() => { lock (db) { held.Set(); Thread.Sleep(2000); } });
        holder.Start();
        // The test waits until the lock is really held, so the call cannot reach the database
        // before the holder does.
        held.WaitOne();
        Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(call).Message);
        // Joining lets the server finish the held call before the caller checks its effect, for
        // example with a Single count showing it ran exactly once.
        holder.Join();
    }

    [Fact]
    public void ProgramLogin_RefusesEmptyUserAndAnswersZeroWhenTheHostIsGone()
    {
        object dataOut;
        string error;
        Assert.Equal(1, server.ProgramLogin(new object[] { "", "" }, out dataOut, out error));
        Assert.Equal("Usuario no valido", error);

        host.Close();
        // With the host closed, the test expects a result of 0 together with a non-empty error
        // text.
        Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "clave" }, out dataOut, out error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void AS_GetProviderNames_ListsTheTables()
    {
        // These are the tables of the seeded database, ordered by name.
        Assert.Equal(new object[] { "EMPLEADOS", "EMPRESAS_USUARIO", "PROGRAMAS", "RMT", "SALIDAS" }, (object[])server.AS_GetProviderNames());
    }

    [Fact]
    public void AS_GetRecords_ReadsCountsAndLimitsRows()
    {
        int recsOut;
        object[] rows = Records("EMPLEADOS", -1, null, out recsOut);
        Assert.Equal(rows.Length, recsOut);
        // The count is a lower bound because other tests may already have inserted employees into
        // the shared database.
        Assert.True(recsOut >= 3);
        // SQLite integers arrive as long, and a NULL column arrives as null.
        Assert.Equal(new object[] { 1L, "Ana Perez" }, rows[0]);
        Assert.Equal(new object[] { 3L, null }, rows[2]);

        Assert.Equal(2, Records("EMPLEADOS", 2, "", out recsOut).Length);
        Assert.Equal(2, recsOut);

        // A command text replaces the table query, but the provider name must still be a known
        // table.
        rows = Records("EMPLEADOS", -1, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPL = 2", out recsOut);
        Assert.Equal(new object[] { "Luis Gomez" }, rows.Single());
    }

    [Fact]
    public void AS_ApplyUpdates_InsertsRowsAndReturnsTheErrors()
    {
        object delta = new object[] { new object[] { 10, "Eva Ruiz" }, new object[] { 11, "Juan Diaz" } };
        int errorCount;
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("EMPLEADOS", delta, 0, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        int recsOut;
        object[] rows = Records("EMPLEADOS", -1, "SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPL IN (10, 11) ORDER BY COD_EMPL", out recsOut);
        Assert.Equal(new object[] { new object[] { "Eva Ruiz" }, new object[] { "Juan Diaz" } }, rows);

        object errors = server.AS_ApplyUpdates("EMPLEADOS", new object[] { new object[] { 10, "Otra" } }, 0, out errorCount, ref ownerData);
        Assert.Equal(1, errorCount);
        Assert.Single((object[])errors);

        TimesOutOnce(() => server.AS_ApplyUpdates("EMPLEADOS", new object[] { new object[] { 12, "Sara Leon" } }, 0, out errorCount, ref ownerData));
        // The timed-out update was still applied, and the row is there once.
        Assert.Equal(new object[] { "Sara Leon" }, Sql("SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPL = 12").Single());
    }

    [Fact]
    public void ProviderCalls_GetParamsRowRequestDataRequestAndExecute()
    {
        Assert.Equal(new object[] { "COD_EMPL", "NOM_EMPL" }, (object[])server.AS_GetParams("EMPLEADOS", ref ownerData));
        // A row request matches its argument against the table's first column. For example, 2
        // finds Luis Gomez.
        Assert.Equal(new object[] { 2L, "Luis Gomez" }, (object[])server.AS_RowRequest("EMPLEADOS", 2, 0, ref ownerData));
        // DBNull.Value sent as data comes back as a one-item array holding an empty string.
        Assert.Equal(new object[] { "" }, (object[])server.AS_DataRequest("EMPLEADOS", DBNull.Value));

        object parameters = null;
        // The command runs as given; the provider name is only checked to exist.
        server.AS_Execute("PROGRAMAS", "INSERT INTO PROGRAMAS VALUES ('CONTABLE', 'C:\\Kactus\\Contable.exe')", ref parameters, ref ownerData);
        Assert.Equal(new object[] { "CONTABLE", "C:\\Kactus\\Contable.exe" }, (object[])server.AS_RowRequest("PROGRAMAS", "CONTABLE", 0, ref ownerData));
    }

    [Fact]
    public void Generic_ServerDate_AndProgramPaths()
    {
        object dataOut;
        // The DBNull input arrives as a one-item array, so its length, 1, is the result.
        Assert.Equal(1, server.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "" }, dataOut);
        Assert.Equal(2, server.Generic(new object[] { "a", 1 }, out dataOut));
        Assert.Equal(new object[] { "a", 1 }, dataOut);

        Assert.True(Math.Abs((server.BuscarFechaServidor() - DateTime.Now).TotalMinutes) < 1);

        server.BuscarPathProgramaArreglo(new object[] { "NOMINA", "NINGUNO" }, "", "", "ana", out dataOut);
        // A code with no row in PROGRAMAS yields an empty path.
        Assert.Equal(new object[] { "C:\\Kactus\\Nomina.exe", "" }, dataOut);
    }

    [Fact]
    public void ServerWrites_SalidasRmtEmpresaAndEjecutarSQL()
    {
        server.ActualizarSalidas("NOMINA");
        Assert.NotEmpty(Sql("SELECT FECHA FROM SALIDAS WHERE COD_PROG = 'NOMINA'"));

        int first = server.GenerarRMT(new object[] { "a", "b" });
        Assert.Equal(first + 1, server.GenerarRMT(new object[] { "c" }));
        // The inputs are stored joined with commas.
        Assert.Equal(new object[] { "a,b" }, Sql("SELECT DATOS FROM RMT WHERE NUM_RMT = " + first).Single());

        server.AsignaEmpresa(new object[] { "E01" });
        // The row holds the logged-in user, and this is the only test that writes this table.
        Assert.Equal(new object[] { "ana", "E01" }, Sql("SELECT * FROM EMPRESAS_USUARIO").Single());

        object dataOut;
        string error;
        Assert.Equal(1, server.EjecutarSQL(new object[] { "SELECT * FROM NOEXISTE" }, out dataOut, out error));
        // The SQLite error text names the missing table.
        Assert.Contains("NOEXISTE", error);

        TimesOutOnce(() => Sql("INSERT INTO SALIDAS (COD_PROG) VALUES ('UNA_VEZ')"));
        // Exactly one row proves the timed-out insert was not sent a second time.
        Assert.Single(Sql("SELECT * FROM SALIDAS WHERE COD_PROG = 'UNA_VEZ'"));
    }

    [Fact]
    public void ServerFault_ReachesTheCallerAsCOMException()
    {
        int recsOut;
        COMException except = Assert.Throws<COMException>(() => Records("NOEXISTE", -1, "", out recsOut));
        // The server's fault message, which names the unknown provider, reaches the caller as a
        // COMException.
        Assert.Contains("NOEXISTE", except.Message);
    }

    [Fact]
    public void DroppedSession_RetriedCallsLogInAgain_OthersThrowTheInactivityMessage()
    {
        int recsOut;
        RestartHost();
        // After the restart, this call still succeeds on the new session.
        Assert.Equal(new object[] { 1L, "Ana Perez" }, Records("EMPLEADOS", 1, "", out recsOut).Single());

        // Mono reports these two drops as timeouts: the call is not sent again, but the next one
        // runs on the rebuilt session.
        RestartHost();
        int errorCount;
        object delta = new object[] { new object[] { 20, "Rita Mora" } };
        Assert.Throws<COMException>(() => server.AS_ApplyUpdates("EMPLEADOS", delta, 0, out errorCount, ref ownerData));
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("EMPLEADOS", delta, 0, out errorCount, ref ownerData));

        RestartHost();
        Assert.Throws<COMException>(() => Sql("SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPL = 20"));
        // The second query sees Rita Mora once, so the update that succeeded earlier was applied a
        // single time.
        Assert.Equal(new object[] { "Rita Mora" }, Sql("SELECT NOM_EMPL FROM EMPLEADOS WHERE COD_EMPL = 20").Single());

        RestartHost();
        COMException except = Assert.Throws<COMException>(() => server.AS_GetProviderNames());
        // A call not covered by the cases above reports the inactivity message instead of
        // recovering.
        Assert.Contains("El tiempo de inactividad ha sido superado", except.Message);
    }

    [Fact]
    public void Dispose_ClosesTheChannel()
    {
        server.Dispose();
        // Once the client is disposed, later calls fail with a COMException.
        Assert.Throws<COMException>(() => server.AS_GetProviderNames());
    }
}
