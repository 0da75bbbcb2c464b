// Stand-in for the application server that KPnSuspe calls: a plain WCF host of IKPnSuspeWCF
// over one in-memory SQLite database, so that every call of the library runs here. It is not
// the real server: sign-in is not checked, and a provider is simply a table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KPnSuspeBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KPnSuspeService : IKPnSuspeWCF
    {
        private static readonly SqliteConnection db = CreateDatabase();
        private string user;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string service = args.Length > 1 ? args[1] : "KPnSuspeWCF";
            Open(port, service);
            Console.WriteLine("Listening on net.tcp://127.0.0.1:{0}/{1}", port, service);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(int port, string service = "KPnSuspeWCF")
        {
            ServiceHost host = new ServiceHost(typeof(KPnSuspeService));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKPnSuspeWCF), new NetTcpBinding(SecurityMode.None),
                string.Format("net.tcp://127.0.0.1:{0}/{1}", port, service));
            KnownTypesOperationBehavior.Apply(endpoint);
            host.Open();
            return host;
        }

        private static SqliteConnection CreateDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (StreamReader seed = new StreamReader(typeof(KPnSuspeService).Assembly.GetManifestResourceStream("seed.sql")))
            using (SqliteCommand command = new SqliteCommand(seed.ReadToEnd(), connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        private static SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, db);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        // Rows as object[]; NULL columns become null, since DBNull does not serialize.
        private static List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            lock (db)
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(value => value is DBNull ? null : value).ToArray());
                }
            }
            return rows;
        }

        private static void Execute(string sql, params object[] values)
        {
            lock (db)
            using (SqliteCommand command = Command(sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private void LoggedIn()
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new FaultException("Sesion no iniciada");
            }
        }

        // A provider is a table; its name can't be an SQL parameter, so any other name is refused.
        private string Table(string providerName)
        {
            LoggedIn();
            if (Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p0", providerName).Count == 0)
            {
                throw new FaultException("Proveedor desconocido: " + providerName);
            }
            return providerName;
        }

        private static object[] Columns(string table)
        {
            return Query("PRAGMA table_info(" + table + ")").Select(row => row[1]).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            string table = Table(ProviderName);
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Execute(string.Format("INSERT INTO {0} VALUES ({1})", table, string.Join(", ", row.Select((value, i) => "@p" + i))), row);
                }
                catch (SqliteException except)
                {
                    errors.Add(except.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string table = Table(ProviderName);
            object[] rows = Query(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + table : CommandText)
                .Take(Count == -1 ? int.MaxValue : Count).ToArray<object>();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Table(ProviderName);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(row => row[0]).ToArray();
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columns(Table(ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            string table = Table(ProviderName);
            return Query(string.Format("SELECT * FROM {0} WHERE {1} = @p0", table, Columns(table)[0]), Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Table(ProviderName);
            Execute(CommandText);
        }

        // Sign-in is not rebuilt: any non-empty user is accepted.
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            user = pDataIN.FirstOrDefault() as string;
            pDataOUT = null;
            pStError = "";
            if (string.IsNullOrEmpty(user))
            {
                pStError = "Usuario no valido";
                return 1;
            }
            pDataOUT = new object[] { user };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Execute("INSERT INTO SALIDAS (COD_PROG, FECHA) VALUES (@p0, @p1)", pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code => Query("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = @p0", code)
                .Select(row => row[0]).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            lock (db)
            {
                Execute("INSERT INTO RMT (DATOS) VALUES (@p0)", string.Join(",", pDataIN));
                return Convert.ToInt32(Query("SELECT last_insert_rowid()")[0][0]);
            }
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            Execute("INSERT INTO EMPRESAS_USUARIO (COD_USUA, COD_EMPR) VALUES (@p0, @p1)", user, pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Query((string)pDataIN[0]).ToArray<object>();
                return 0;
            }
            catch (SqliteException except)
            {
                pStError = except.Message;
                return 1;
            }
        }
    }
}
