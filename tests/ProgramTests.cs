/*
 * Runs the program's entry point in-process against a server and a client PostgreSQL database,
 * after rewriting data.xml so that only the direction element named by the test reads true. Each
 * theory case seeds both items tables, then checks the printed applied and failed counts, the
 * duplicate-key error lines and the rows left on each side. The password case checks the failure
 * message and the exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace SynchroExecute.Tests
{
    // Runs the built program's Main on the databases of stubs/sqlserver.sh, with its data.xml.
    public class ProgramTests
    {
        static string Sql(string database, string sql)
        {
            using NpgsqlConnection connection = new NpgsqlConnection("Host=localhost;Username=synchro;Password=synchro;Database=" + database);
            connection.Open();
            // Gives the first column of the first row as text, or null when nothing comes back, as
            // for the seeding statements.
            return new NpgsqlCommand(sql, connection).ExecuteScalar()?.ToString();
        }

        static string Run(string direction, string password = "synchro")
        {
            string file = Path.Combine(AppContext.BaseDirectory, "data.xml");
            XDocument xml = XDocument.Load(file);
            foreach (XElement element in xml.Root.Element("direction").Elements())
            {
                element.Value = element.Name == direction ? "true" : "false";
            }
            xml.Root.Element("server").Element("password").Value = password;
            xml.Save(file);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Main gets no arguments. Console stays redirected to this writer after the call.
            Assembly.Load("SynchroExecute").EntryPoint.Invoke(null, new object[] { new string[0] });
            return output.ToString();
        }

        // Row 2 differs on the two sides, and row 4 ('d') is refused by the client's row 5, row 5 by the server's row 4.
        [Theory]
        [InlineData("download", "1a 2b 4d", "1a 2b 3c 5d", 2)]
        [InlineData("upload", "1a 2x 3c 4d", "2x 3c 5d", 2)]
        [InlineData("uploaddownload", "1a 2x 3c 4d", "1a 2x 3c 5d", 3)]
        [InlineData("downloadupload", "1a 2b 3c 4d", "1a 2b 3c 5d", 3)]
        public void SyncsInTheDirectionSet(string direction, string server, string client, int applied)
        {
            Sql("synchro_server", "TRUNCATE synchro.items; INSERT INTO synchro.items VALUES (1, 'a'), (2, 'b'), (4, 'd')");
            Sql("synchro_client", "TRUNCATE synchro.items; INSERT INTO synchro.items VALUES (2, 'x'), (3, 'c'), (5, 'd')");
            string output = Run(direction);
            // In uploaddownload, the upload applies 2x and 3c and fails 5d, then the download
            // applies only 1a and fails 4d, so the output must report 3 applied and 2 failed.
            Assert.Contains(applied + " aggiornamenti effettuati \n" + (applied - 1) + " aggiornamenti falliti", output);
            Assert.Equal(applied - 1, Regex.Matches(output, "ErrorsOccurred\n.*23505: duplicate key").Count);
            string rows = "SELECT string_agg(id || name, ' ' ORDER BY id) FROM synchro.items";
            Assert.Equal(server, Sql("synchro_server", rows));
            Assert.Equal(client, Sql("synchro_client", rows));
        }

        [Fact]
        public void WrongPasswordFails()
        {
            Assert.Contains("Sincronizzazione fallita", Run("download", "wrong"));
            Assert.Equal(1, Environment.ExitCode);
            // ExitCode is process-wide, so it is reset here or it would outlive this test.
            Environment.ExitCode = 0;
        }
    }
}
