/*
 * Connects a KPnSuspe client to the host:port and service given as the first two arguments and
 * logs in as the third argument with an empty second field. On success it prints the provider
 * names, every EMPLEADOS row and the server date, then disposes the client.
 */
using System;
using KPnSuspeBD;

// The part of a COM client that uses the library: Example.exe host:port service user
class Program
{
    static void Main(string[] args)
    {
        KPnSuspe server = new KPnSuspe();
        server.Set_Appserver(args[0], args[1]);
        object dataOut;
        string error;
        if (server.ProgramLogin(new object[] { args[2], "" }, out dataOut, out error) != 0)
        {
            Console.WriteLine("Login refused: " + error);
            server.Dispose();
            return;
        }
        Console.WriteLine("Providers: " + string.Join(", ", (object[])server.AS_GetProviderNames()));
        int recsOut;
        object parameters = DBNull.Value, ownerData = null;
        // A count of -1 asks for all rows.
        foreach (object[] row in (object[])server.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, "", ref parameters, ref ownerData))
        {
            Console.WriteLine(string.Join(" | ", row));
        }
        Console.WriteLine("Server date: " + server.BuscarFechaServidor());
        server.Dispose();
    }
}
