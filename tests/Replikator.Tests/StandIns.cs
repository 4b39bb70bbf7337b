/*
 * Starts two Python scripts from the stubs folder, one answering as SQL Server and one as the
 * shop, each on a free loopback port. They are shared by all tests of ReplikatorTests as an xUnit
 * class fixture. The SQL script is given a new temporary folder and the seed script. NewDatabase
 * hands out connection strings to consecutively named databases in that folder. Dispose kills both
 * processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Replikator.Tests
{
    /// <summary>
    /// The SQL Server and shop stand-ins from stubs/, on free loopback ports, with a folder of
    /// databases that each test takes a new one from.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string Token = "tajny";
        /// <summary>
        /// A GUID in the folder name keeps separate runs from sharing databases.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "replikator-" + Guid.NewGuid().ToString("N"));
        private readonly int sqlPort = FreePort(), shopPort = FreePort();
        private readonly Process sql, shop;
        private int databases;

        public StandIns()
        {
            sql = Start("sqlserver.py", sqlPort + " " + folder + " subiekt.sql");
            shop = Start("sklep.py", shopPort + " " + Token + " zamowienia.xml");
        }

        public string Shop
        {
            get { return "http://127.0.0.1:" + shopPort; }
        }

        /// <summary>A new seeded database, or with empty set a database of no known system.</summary>
        public string NewDatabase(bool empty = false)
        {
            // Names run baza1, baza2 and so on, so each call, empty or not, gets a database that
            // no test has used.
            string name = "baza" + (++databases);
            // The zero-byte file is written into the SQL script's folder before any connection
            // asks for that name.
            if (empty) File.WriteAllBytes(Path.Combine(folder, name + ".db"), new byte[0]);
            return "Data Source=127.0.0.1," + sqlPort + ";Initial Catalog=" + name;
        }

        public string FromShop(string path)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                return client.DownloadString(Shop + path + "?token=" + Token);
            }
        }

        public void Dispose()
        {
            sql.Kill();
            shop.Kill();
            Directory.Delete(folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // script to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process Start(string script, string arguments)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", script))) stubs = Path.GetDirectoryName(stubs);
            Process process = Process.Start(new ProcessStartInfo("python3", script + " " + arguments)
            {
                WorkingDirectory = Path.Combine(stubs, "stubs"),
                UseShellExecute = false
            });
            // The port must be the first word of arguments, as both calls in the constructor keep
            // it.
            int port = int.Parse(arguments.Split(' ')[0]);
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return process;
                }
                catch (SocketException) when (i < 100)
                {
                    // The filter catches failures only while i is below 100, so up to 101 attempts
                    // about 100 ms apart are made before the SocketException escapes.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
