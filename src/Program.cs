/*
 * Reads connection settings and a sync direction from the first data element of data.xml beside
 * the executable. It then builds two SqlSyncProvider instances sharing one scope name, with the
 * client database as local and the server database as remote. It runs a single Microsoft Sync
 * Framework synchronization and prints a summary, while a shared handler prints each row change
 * that fails to apply.
 */
using System;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace SynchroExecute
{
    class Program
    {



        /// <summary>
        /// Runs one synchronization per start. Only the Synchronize call is inside the try, so
        /// errors while reading the XML or building providers are not caught here.
        /// </summary>
        static void Main(string[] args)
        {
                // Creo il percorso dov è collocato il file con i dati 
                string mainDirectoryPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                // CodeBase is a file: URI, whose local path is taken. data.xml
                // must sit next to the executable.
                string XMLFile = Path.Combine(mainDirectoryPath, "data.xml");
                var xDoc = XDocument.Load(XMLFile);
                // Every data element is wrapped, but each lookup below takes only the first. With
                // no data element, FirstOrDefault yields null and the next line throws.
                var data = xDoc.Descendants("data").Select(lv1 => new { Header = lv1 });

                // scopedescription is used as the scope name for both providers, so that scope
                // must exist on both databases.
                string ruleName = data.FirstOrDefault().Header.Element("scopedescription").Value;
                string ruleNameComplete = data.FirstOrDefault().Header.Element("globalname").Value;
                //Mi salvo i dati del server nelle apposite variabili
                var server = data.FirstOrDefault().Header.Element("server");
                string sourceServer = server.Element("source").Value;
                string databaseServer = server.Element("database").Value;
                string userServer = server.Element("user").Value;
                string passwordServer = server.Element("password").Value;
                string tableServer = server.Element("table").Value;

                //Mi salvo i dati del client
                var client = data.FirstOrDefault().Header.Element("client");
                string sourceClient = client.Element("source").Value;
                string databaseClient = client.Element("database").Value;
                string userClient = client.Element("user").Value;
                string passwordClient = client.Element("password").Value;
                string tableClient = client.Element("table").Value;

                //Mi salvo i dati della direzione
                var direction = data.FirstOrDefault().Header.Element("direction");
                string uploadChecked = direction.Element("upload").Value;
                string downloadChecked = direction.Element("download").Value;
                string uploadDownloadChecked = direction.Element("uploaddownload").Value;
                string downloadUploadChecked = direction.Element("downloadupload").Value;



                // Mi creo le stringhe di connessione a cmt e server
                String connectionCmt=
                     String.Format(
                    @"Data Source={0};initial catalog={1};integrated security=false;persist security info=True;User ID={2};Password={3}",
                    sourceClient,
                    databaseClient,
                    userClient,
                    passwordClient);
                // The client settings become the local side of the sync (cmt).
                SqlConnection cmtConn = new SqlConnection(connectionCmt);




                String connectionServer =
                    String.Format(
                    @"Data Source={0};initial catalog={1};integrated security=false;persist security info=True;User ID={2};Password={3}",
                    sourceServer,
                    databaseServer,
                    userServer,
                    passwordServer);
                SqlConnection serverConn = new SqlConnection(connectionServer);






                SyncOrchestrator syncOrchestrator = new SyncOrchestrator();
                syncOrchestrator.LocalProvider = new SqlSyncProvider(ruleName, cmtConn);
                // Both providers share the same scope name and differ only in their connection.
                syncOrchestrator.RemoteProvider = new SqlSyncProvider(ruleName, serverConn);

            // in base al valore della direzione imposto la direzione opportuna
                if (uploadChecked == "true")
                {
                    syncOrchestrator.Direction = SyncDirectionOrder.Upload;
                }
                if (downloadChecked == "true")
                {
                    syncOrchestrator.Direction = SyncDirectionOrder.Download;
                }
                if (uploadDownloadChecked == "true")
                {
                    syncOrchestrator.Direction = SyncDirectionOrder.UploadAndDownload;
                }
                if (downloadUploadChecked == "true")
                {
                    syncOrchestrator.Direction = SyncDirectionOrder.DownloadAndUpload;
                }



                
                // Handlers must be attached before Synchronize is called to see failures from
                // either side.
                SqlSyncProvider cmtProvider = (SqlSyncProvider)syncOrchestrator.LocalProvider;
                cmtProvider.ApplyChangeFailed += new EventHandler<DbApplyChangeFailedEventArgs>(Program_ApplyChangeFailed);
                ((SqlSyncProvider)syncOrchestrator.RemoteProvider).ApplyChangeFailed += new EventHandler<DbApplyChangeFailedEventArgs>(Program_ApplyChangeFailed);


            

                try
                {
                    // For example, with 3 upload and 2 download changes applied, the message
                    // reports 5 updates made.
                    SyncOperationStatistics syncStats = syncOrchestrator.Synchronize();
                    // connectionCmt is reused as the output message. The SqlConnection already
                    // holds its own connection string, so this reassignment does not change it.
                    connectionCmt = "Sincronizzazione avvenuta con successo \n\n" + (syncStats.UploadChangesApplied + syncStats.DownloadChangesApplied) + " aggiornamenti effettuati \n" + (syncStats.UploadChangesFailed + syncStats.DownloadChangesFailed) + " aggiornamenti falliti\n";
                }
                catch (Exception ex)
                {
                    Console.WriteLine("#### ERRORE ####" + ex.Message );
                    // Every exception ends the run with only its message. Nothing is rethrown, and
                    // the exit code is 1.
                    Environment.ExitCode = 1;
                    connectionCmt = "Sincronizzazione fallita ->: \n\n" + ex.Message;
                }
                // Printed on both paths, giving either the success summary or the failure text.
                Console.WriteLine(connectionCmt);

        }


        //  gestione degli errori nella sincronizzazione
        static void Program_ApplyChangeFailed(object sender, DbApplyChangeFailedEventArgs e)
        {
            // Only the conflict type and error are logged. e.Action is left untouched, so the
            // provider applies its default handling to the conflicting row.
            Console.WriteLine(e.Conflict.Type);
            Console.WriteLine(e.Error);
        }
    }
}
