/*
 * Tests ServiceFiles end to end against the database: each test stores content, reads the
 * w_archivo row through Support.Sql to see where the bytes went (the archivo column, path_local or
 * url_blob), and then downloads, removes or zips it by token. Settings that switch the storage are
 * turned on only inside the using block of Setting. The last test calls FileResult.SaveTemporal
 * directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using static domain.files.Tests.Support;

namespace domain.files.Tests
{
    public class FileTests
    {
        static readonly byte[] Content = { 10, 20, 30, 40 };

        [Fact]
        public void UploadToTheDatabaseThenDownloadAndRemove()
        {
            // With no storage setting turned on, the bytes are expected in the row itself and
            // path_local is left null.
            var uploaded = ServiceFiles.Upload(Content, "datos.bin", "obs");

            var row = Sql("SELECT * FROM w_archivo WHERE c_archivo = '" + uploaded.token + "'").Single();
            Assert.Equal(Content, row["archivo"]);
            Assert.Equal(DBNull.Value, row["path_local"]);
            var file = ServiceFiles.Download(uploaded.token);
            // length is a double, so the expected tuple uses 4.0 for the four bytes of Content.
            Assert.Equal(("datos.bin", 4.0), (file.nameFile, file.length));
            Assert.Equal(Content, file.content);

            ServiceFiles.Remove(uploaded.token);
            // After Remove the row is gone, so Download must throw, as DataUtils.DownloadFile does
            // when no row matches.
            Assert.Throws<Exception>(() => ServiceFiles.Download(uploaded.token));
        }

        [Fact]
        public void UploadOnDiskKeepsTheFileInsideItsFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "local.txt");
            File.WriteAllBytes(path, Content);
            using (Setting("uselocal", "true"))
            {
                var uploaded = ServiceFiles.Upload(path, "obs", "Local", true);
                var local = Sql("SELECT path_local, archivo FROM w_archivo WHERE c_archivo = '" + uploaded.token + "'").Single();
                // The stored path must resolve inside Archivos/yyyy-MM for the current month, and
                // archivo stays null because the bytes live on disk.
                Assert.StartsWith(Path.GetFullPath(Path.Combine("Archivos", DateTime.Now.ToString("yyyy-MM"))), Path.GetFullPath(local["path_local"].ToString()));
                Assert.Equal(DBNull.Value, local["archivo"]);
                // Passing true as the last argument moves the source file, so it must no longer
                // exist at its old path.
                Assert.False(File.Exists(path));
                Assert.Equal(Content, ServiceFiles.Download(uploaded.token).content);

                var temporal = ServiceFiles.Upload(Content, "temp.txt", SaveTemporal: "*");
                // SaveTemporal "*" sends the file to a Temporal folder instead of the monthly one.
                Assert.Contains(Path.DirectorySeparatorChar + "Temporal" + Path.DirectorySeparatorChar, Sql("SELECT path_local FROM w_archivo WHERE c_archivo = '" + temporal.token + "'")[0]["path_local"].ToString());

                // A name that climbs out of the folder with ../ is refused with this message
                // rather than written outside it.
                Assert.Contains("El nombre del archivo no es válido", Assert.Throws<Exception>(() => ServiceFiles.Upload(Content, "../../../fuera.txt")).Message);
            }
            // Outside the Setting block, ForceSaveLocal alone still gives the row a path_local.
            var forced = ServiceFiles.Upload(Content, "forzado.txt", ForceSaveLocal: true);
            Assert.NotEqual(DBNull.Value, Sql("SELECT path_local FROM w_archivo WHERE c_archivo = '" + forced.token + "'")[0]["path_local"]);
        }

        [Fact]
        public void UploadToBlobStorageThenDownload()
        {
            using (Setting("useblob", "true"))
            {
                // Under useblob the row keeps only the blob URL, and Download fetches the bytes
                // back from the blob.
                var uploaded = ServiceFiles.Upload(Content, "nube.pdf", "", null, "Pruebas");

                var row = Sql("SELECT url_blob, archivo FROM w_archivo WHERE c_archivo = '" + uploaded.token + "'").Single();
                Assert.Equal(uploaded.blobUrl, row["url_blob"]);
                Assert.EndsWith(".pdf", uploaded.blobUrl);
                Assert.Equal(DBNull.Value, row["archivo"]);
                var file = ServiceFiles.Download(uploaded.token);
                Assert.Equal(Content, file.content);
                Assert.Equal(uploaded.blobUrl, file.blobUrl);
            }
        }

        [Fact]
        public void DownloadBackupZipsTheListedFiles()
        {
            var first = ServiceFiles.Upload(Content, "a.txt");
            var second = ServiceFiles.Upload(new byte[] { 7 }, "b.txt");
            // The download table is emptied first so that list D1 holds exactly these two tokens.
            Sql(string.Format("DELETE FROM w_archivo_download; INSERT INTO w_archivo_download VALUES ('D1', '{0}'), ('D1', '{1}')", first.token, second.token));

            var backup = ServiceFiles.DownloadBackup("D1");

            using (var zip = new ZipArchive(backup.GetStream()))
                Assert.Equal(new[] { "a.txt:4", "b.txt:1" }, zip.Entries.Select(e => e.FullName + ":" + e.Length).OrderBy(n => n));
            // D2 has no rows after the table was emptied, so DownloadBackup throws.
            Assert.Equal("No existen archivos para descargar.", Assert.Throws<Exception>(() => ServiceFiles.DownloadBackup("D2")).Message);
        }

        [Fact]
        public void SaveTemporalRefusesANameThatLeavesItsFolder()
        {
            var saved = new FileResult() { nameFile = "bien.txt", content = Content }.SaveTemporal();
            Assert.Equal(Content, File.ReadAllBytes(saved));
            // Climbing out of the temporal folder with ../.. is refused with an exception.
            Assert.Throws<Exception>(() => new FileResult() { nameFile = "../../fuera.txt", content = Content }.SaveTemporal());
        }
    }
}
