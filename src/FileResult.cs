/*
 * Stores files through a SQL-backed file service, putting the bytes in a dated local folder, an
 * Azure blob container or the database row itself, and inserting a metadata row whose id comes
 * from a correlative script. FileResult carries a file's token, name, size, blob address and bytes
 * between callers, and can write the bytes to a fresh temporary folder or expose them as a stream.
 * MasiveFiles buffers rows in an in-memory table, bulk-saves them to a staging table and then runs
 * a registration script. Its constructor empties that staging table, so creating a second instance
 * wipes rows the first has saved but not yet processed. ServiceFiles uploads, downloads one file
 * by token, zips every file listed under a download code, and removes by token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using data.sql.v1.Core;
using System.IO;
using data.sql.v1.DB;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO.Compression;
using System.Diagnostics;

namespace domain.files
{
    /// <summary>
    /// Result of an upload or download; the metadata fields are marked as data members while
    /// content is marked to be ignored, so the bytes are meant to stay in memory.
    /// </summary>
    public class FileResult
    {
        [DataMember]
        public string token = "";
        [DataMember]
        public string nameFile = "";
        [DataMember]
        public double length = 0;
        [DataMember]
        public string blobUrl = "";
        [IgnoreDataMember]
        public byte[] content = null;     

        /// <summary>
        /// Writes content under a new GUID-named folder below the application's Temporal directory
        /// and returns the full path, so two files with the same name never collide.
        /// </summary>
        public string SaveTemporal()
        {
            string destinationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());

            if (!Directory.Exists(destinationFolder)) { Directory.CreateDirectory(destinationFolder); }

            string exportFile = Path.Combine(destinationFolder, nameFile);

            // Both paths are made absolute and the file path must start with the folder plus a
            // trailing separator; a name such as ..\x.txt resolves outside the folder and is
            // rejected before anything is written.
            string baseFolder = Path.GetFullPath(destinationFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(exportFile).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                throw new Exception("El nombre del archivo no es válido");

            // content must be set, because File.WriteAllBytes throws on a null array; the folder
            // has already been created at this point.
            File.WriteAllBytes(exportFile, content);

            return exportFile;
        }

        /// <summary>
        /// The stream reads the same array directly, starting at position 0, and cannot grow; a
        /// null content throws.
        /// </summary>
        public System.IO.MemoryStream GetStream()
        {
            return new System.IO.MemoryStream(content);
        }
    }
    
    /// <summary>
    /// Bulk loader: AddFile fills rows in memory, SaveFiles sends them to the staging table in one
    /// call, and ProcessFiles runs the registration script.
    /// </summary>
    public class MasiveFiles
    {
        public string _tableName = "W_ARCHIVO_MASIVO";
        private DataTable _table = null;
        /// <summary>
        /// Every instance opens its own DataSQL on the SRVSQL_FILE connection string.
        /// </summary>
        private data.sql.v1.Core.DataSQL _SQL = new data.sql.v1.Core.DataSQL(new data.sql.v1.Core.DataConfig.Server() { name_connectionStrings = "SRVSQL_FILE" });
        /// <summary>
        /// Filled only by a failed ProcessFiles call.
        /// </summary>
        public List<string> _ErrProcessFiles = new List<string>();

        /// <summary>
        /// The staging table is truncated before the in-memory table is built, and the four column
        /// names match the columns of W_ARCHIVO_MASIVO.
        /// </summary>
        public MasiveFiles()
        {
            //ELIMINAMOS
            CleanFiles();

            _table = new DataTable();
            _table.Columns.Add("C_ARCHIVO", typeof(String));
            _table.Columns.Add("NOMBRE_ARCHIVO", typeof(String));
            _table.Columns.Add("ARCHIVO", typeof(byte[]));
            _table.Columns.Add("OBSERVACIONES", typeof(String));
        }

        public void AddFile(byte[] FileData, string FileName, string Observacion = "")
        {
            DataRow _row = _table.NewRow();
            // Rows are numbered from 1 in the order they are added, so the third file gets 3,
            // stored as text because the column is String; numbers are unique only within this
            // instance.
            _row["C_ARCHIVO"] = _table.Rows.Count + 1;
            _row["NOMBRE_ARCHIVO"] = FileName;
            _row["ARCHIVO"] = FileData;
            _row["OBSERVACIONES"] = Observacion;
            _table.Rows.Add(_row);
        }

        /// <summary>
        /// Reads the whole file into memory and adds it with an empty observation; a missing path
        /// throws before any row is added.
        /// </summary>
        public void AddFile(string FilePath, string FileName)
        {
            if (!File.Exists(FilePath))
                throw new Exception("El archivo que intenta subir no existe");

            byte[] FileData = File.ReadAllBytes(FilePath);

            AddFile(FileData, FileName);
        }

        /// <summary>
        /// With no rows it returns false without contacting the database; otherwise it succeeds
        /// only when MasiveSaveData returns exactly OK.
        /// </summary>
        public bool SaveFiles()
        {
            if (_table.Rows.Count == 0) return false;

            string Saved = _SQL.MasiveSaveData(_tableName, _table);

            if (Saved == "OK")
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs the gbl_registrar_archivos_masivos script with no parameters taken from this
        /// instance; it returns true when the response carries no errors.
        /// </summary>
        public bool ProcessFiles()
        {
            DBRequest _request = new DBRequest()
            {
                type = DBRequest.RequestType.execute_script_with_output,
                items = new List<DBRequest.ItemDBRequest>(){
                    new DBRequest.ItemDBRequest(){
                        name = "script",
                        value = "gbl_registrar_archivos_masivos"
                    }
                }
            };

            // The server config's transaction rules and field are passed along with the request.
            DBResponse _result = this._SQL.RunQuery(_request, this._SQL.ConfigServer._transactRules, this._SQL.ConfigServer._transactField);

            if (_result.Errors.Count == 0)
            {
                return true;
            }
            else
            {
                // The error list is replaced rather than appended, so only the latest failure's
                // errors remain.
                this._ErrProcessFiles = _result.Errors;
                return false;
            }
        }

        /// <summary>
        /// TRUNCATE empties the whole staging table, including rows written by any other instance.
        /// </summary>
        public void CleanFiles()
        {
            this._SQL.RunCommand("TRUNCATE TABLE W_ARCHIVO_MASIVO");
        }
    }

    public static class ServiceFiles
    {
        /// <summary>
        /// Convenience overload: reads the file, keeps only its file name, and forwards with no
        /// format code; its default container name differs from the byte overload's.
        /// </summary>
        public static FileResult Upload(string FilePath, string FileObs = "", string NameContainer = "Archivos-Temporal", bool DeleteAfter = false, bool ForceSaveLocal = false, string SaveTemporal = "&", string DestinoDB = "SRVSQL_FILE", string DestinoTable = "W_ARCHIVO")
        {
            if (!File.Exists(FilePath))
                throw new Exception("El archivo que intenta subir no existe");

            byte[] FileData = File.ReadAllBytes(FilePath);

            FileResult result = Upload(FileData, Path.GetFileName(FilePath), FileObs, null, NameContainer, ForceSaveLocal, SaveTemporal,DestinoDB, DestinoTable);

            // The source file is deleted only after the upload returns; if the upload throws, the
            // file stays.
            if(DeleteAfter)
                File.Delete(FilePath);

            return result;
        }

        /// <summary>
        /// Inserts one metadata row and stores the bytes in one of three places. Local storage is
        /// used when ForceSaveLocal or the uselocal setting is true, blob storage when only useblob
        /// is true, and otherwise the bytes go into the ARCHIVO column.
        /// </summary>
        public static FileResult Upload(byte[] FileData, string FileName, string FileObs = "", string CodigoFormato = null, string NameContainer = "Sin-Asignar", bool ForceSaveLocal = false, string SaveTemporal = "&", string DestinoDB = "SRVSQL_FILE", string DestinoTable = "W_ARCHIVO")
        {
            FileResult result = new FileResult();

            try
            {
                DataSQL _SQL = new DataSQL(new DataConfig.Server() { name_connectionStrings = DestinoDB });
                // C_ARCHIVO starts empty and carries a GetQueryId action that takes its value from
                // the CodigoArchivo column of the gbl_generar_correlativo_servicio_archivos
                // script.
                DBRequest _request = new DBRequest()
                {
                    type = DBRequest.RequestType.insert,
                    table = DestinoTable,
                    items = new List<DBRequest.ItemDBRequest>(){
                        new DBRequest.ItemDBRequest(){
                            name = "C_ARCHIVO",
                            value = "",
                            action = new DBRequest.ItemDBAction(){
                                name = "GetQueryId",
                                args = new List<DBRequest.ItemDBRequest>(){
                                    new DBRequest.ItemDBRequest(){
                                        name = "script",
                                        value = "gbl_generar_correlativo_servicio_archivos"
                                    },
                                    new DBRequest.ItemDBRequest(){
                                        name = "column",
                                        value = "CodigoArchivo"
                                    }
                                }
                            }
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "NOMBRE_ARCHIVO",
                            value = FileName
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "TAMANIO",
                            value = FileData.Length
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "FEC_INI_CARGA",
                            value = DateTime.Now
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "OBSERVACIONES",
                            value = FileObs
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "C_FORMATO",
                            value = CodigoFormato
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "IND_TEMPORAL",
                            value = SaveTemporal
                        },
                        new DBRequest.ItemDBRequest(){
                            name = "SITE_REF",
                            value = NameContainer
                        }
                    }
                };

                // A missing setting converts to false, while text other than true or false makes
                // Convert.ToBoolean throw.
                bool UseBlob = Convert.ToBoolean(ConfigurationManager.AppSettings["useblob"]);
                string ServerBlob = ConfigurationManager.AppSettings["serverblob"];

                bool UsesLocal = Convert.ToBoolean(ConfigurationManager.AppSettings["uselocal"]);
                string PathLocal = ConfigurationManager.AppSettings["pathfileslocal"];

                DBResponse Save;

                // Local storage wins over blob storage, and ForceSaveLocal overrides both
                // settings; files are grouped in a folder named by year and month under
                // pathfileslocal.
                if (ForceSaveLocal || UsesLocal)
                {
                    //Guardamos localmente

                    string PathFile = Path.Combine(PathLocal, DateTime.Now.ToString("yyyy-MM"));

                    //En caso sea temporal utilizamos esta carpeta
                    if (SaveTemporal == "*")
                    {
                        // When SaveTemporal is * the file keeps its own name inside a new GUID
                        // folder. Otherwise the name gets a day-of-month and time prefix, and that
                        // prefixed name is what the result returns.
                        PathFile = Path.Combine(PathFile, "Temporal", Guid.NewGuid().ToString());
                    }
                    else{
                        FileName = DateTime.Now.ToString("dd_HHmmss") + "_" + FileName;
                    }

                    if (!Directory.Exists(PathFile)) { Directory.CreateDirectory(PathFile); }

                    string PathFilePhysic = Path.Combine(PathFile, FileName);

                    // Same containment check as FileResult.SaveTemporal: the resolved file path
                    // must lie inside PathFile, or nothing is written.
                    string BaseFolder = Path.GetFullPath(PathFile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (!Path.GetFullPath(PathFilePhysic).StartsWith(BaseFolder, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("El nombre del archivo no es válido");

                    File.WriteAllBytes(PathFilePhysic, FileData);

                    // The physical path is stored in the row so that the file can be found again.
                    _request.add_item("PATH_LOCAL", PathFilePhysic);
                }
                else
                {
                    // Blob containers are per name and month, named NameContainer plus MMyyyy and
                    // lowercased, because Azure container names must be lowercase.
                    if (UseBlob)
                    {
                        //Guardamos en blob
                        
                        //Obtenemos el contenedor por nombre
                        CloudStorageAccount csa = CloudStorageAccount.Parse(ServerBlob); // Parse the connection string 
                        CloudBlobClient blobClient = csa.CreateCloudBlobClient();
                        CloudBlobContainer container = blobClient.GetContainerReference(string.Format("{0}-{1}", NameContainer, DateTime.Now.ToString("MMyyyy")).ToLower());
                        container.CreateIfNotExist();

                        // The count lists every blob in the container and serves only as a
                        // readable ordinal; the GUID in the name keeps blobs unique even when two
                        // uploads get the same count.
                        int TotalFilesContainer = container.ListBlobs().Count() + 1;
                        string FileExtension = Path.GetExtension(FileName);

                        // The blob name is built from the time, the count, a GUID and the original
                        // extension, so the original file name survives only in NOMBRE_ARCHIVO.
                        string BlobReferenceName = string.Format("{0}-{1}-{2}{3}", DateTime.Now.ToString("dd-HHmmss"), TotalFilesContainer, Guid.NewGuid().ToString(), FileExtension);
                        CloudBlob _blob = container.GetBlobReference(BlobReferenceName);
                        // Large uploads are allowed up to twenty minutes.
                        _blob.UploadByteArray(FileData, new BlobRequestOptions { Timeout = TimeSpan.FromMinutes(20) });

                        _request.add_item("URL_BLOB", _blob.Uri.AbsoluteUri);

                        // Only the blob path fills blobUrl; for local and database storage it
                        // stays empty.
                        result.blobUrl = _blob.Uri.AbsoluteUri;
                    }
                    else
                    {
                        //Guardamos en base de datos 

                        _request.add_item("ARCHIVO", FileData, "file");
                    }
                }

                //Generamos fecha fin de guardado de archivo
                _request.add_item("FEC_FIN_CARGA", DateTime.Now);

                // The end-of-load time is added just before the insert, so it follows the local
                // write or blob upload.
                Save = _SQL.InsertData(_request);

                // Only the first error is reported.
                if (Save.Errors.Count != 0)
                {
                    throw new Exception(Save.Errors[0].ToString());
                }

                // The token is the request item named p1 after InsertData has run.
                result.token = (_request.search_item_value("p1", _request.items)).ToString();
                result.nameFile = FileName;
                result.length = FileData.Length;
                result.content = FileData;
            }
            catch (Exception ex)
            {
                // Every failure, including the path checks above, reaches the caller as a plain
                // Exception whose message ends with the original stack trace.
                throw new Exception(ex.Message + " - " + ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Delegates the lookup to DataUtils.DownloadFile and copies its five fields; errors are
        /// rethrown with the message only.
        /// </summary>
        public static FileResult Download(string token, string DestinoDB = "SRVSQL_FILE", string DestinoTable = "W_ARCHIVO")
        {
            FileResult result = new FileResult();
            
            try
            {
                DBFileResult file = DataUtils.DownloadFile(token, DestinoDB, DestinoTable );

                result.content = file.content;
                result.nameFile = file.nameFile;
                result.length = file.length;
                result.token = file.token;
                result.blobUrl = file.blobUrl;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Builds a zip of every file registered under the download code in W_ARCHIVO_DOWNLOAD,
        /// named BackupExport plus the current day and time.
        /// </summary>
        public static FileResult DownloadBackup(string token, string DestinoDB = "SRVSQL_FILE", string DestinoTable = "W_ARCHIVO")
        {
            FileResult result = new FileResult();

            try
            {
                // Single quotes in the code are doubled before it is placed in the query text; a
                // null token becomes an empty string.
                DataSQL _SQL = new DataSQL(new DataConfig.Server() { name_connectionStrings = DestinoDB }); 
                //Obtenemos lista de archivos del folder
                DBResponse _filesfolder = _SQL.RunQuery("SELECT * FROM W_ARCHIVO_DOWNLOAD WHERE C_DOWNLOAD='" + (token ?? "").Replace("'", "''") + "'");

                List<DBFileResult> _FilesToZip = new List<DBFileResult>();

                // A code with no rows throws the no-files message instead of returning an empty
                // zip.
                if (_filesfolder.result.rows.Count != 0)
                {
                    foreach (Dictionary<string, object> _row in (List<Dictionary<string, object>>)_filesfolder.result.rows)
                    {
                        try
                        {
                            // A file that fails to download is skipped silently, so the zip can
                            // hold fewer entries than there are rows, even none.
                            DBFileResult file = DataUtils.DownloadFile(_row["C_ARCHIVO"].ToString(), DestinoDB, DestinoTable);
                            _FilesToZip.Add(file);
                        }
                        catch { }
                    }

                    using (MemoryStream _ZipMemory = new MemoryStream())
                    {
                        // leaveOpen is true so the memory stream outlives the archive; disposing
                        // the archive writes the zip directory, which is why the bytes are read
                        // only after this block closes.
                        using (ZipArchive archive = new ZipArchive(_ZipMemory, ZipArchiveMode.Create, true))
                        {
                            foreach (DBFileResult _File in _FilesToZip)
                            {
                                // Entries are named by the stored file name, so two files with the
                                // same name become two entries with the same name.
                                ZipArchiveEntry zipItem = archive.CreateEntry(_File.nameFile, CompressionLevel.Optimal);

                                using (Stream entryStream = zipItem.Open())
                                    _File.GetStream().CopyTo(entryStream);
                            }
                        }

                        _ZipMemory.Position = 0;
                        byte[] fileBytes = _ZipMemory.ToArray();

                        string exportname = "BackupExport-" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".zip";

                        result.content = fileBytes;
                        result.nameFile = exportname;
                        result.length = fileBytes.Length;   
                        // The returned token is the download code, not a file token.
                        result.token = token;
                        result.blobUrl = "";
                    }
                }
                else
                {
                    throw new Exception("No existen archivos para descargar.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Always targets SRVSQL_FILE and dbo.W_ARCHIVO, with no way to choose the destination as
        /// the other methods allow.
        /// </summary>
        public static void Remove(string token)
        {
            DataUtils.RemoveFile(token, "SRVSQL_FILE", "dbo.W_ARCHIVO");
        }
    }
}
