// Stand-in for data.sql.v1, the maker's data layer (not served by any registry): a small working
// replacement over PostgreSQL through Npgsql, with only the members that src/ calls.
// Scripts run as PostgreSQL functions; the settings' connectionStrings name the servers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using data.sql.v1.DB;
using Npgsql;
using NpgsqlTypes;

namespace data.sql.v1.DB
{
    public class DBRequest
    {
        public enum RequestType { insert, update, execute_script_with_output }

        public class ItemDBAction
        {
            public string name;
            public List<ItemDBRequest> args;
        }

        public class ItemDBRequest
        {
            public string name;
            public object value;
            public string type;
            public ItemDBAction action;
        }

        public RequestType type;
        public string table;
        public string condition;
        public List<ItemDBRequest> items = new List<ItemDBRequest>();

        public void add_item(string name, object value, string type = null)
        {
            items.Add(new ItemDBRequest() { name = name, value = value, type = type });
        }

        // An item is found by its name, or as "pN" by the parameter it is bound to.
        public object search_item_value(string name, List<ItemDBRequest> items)
        {
            var item = items.Find(i => i.name == name);
            if (item == null && name.StartsWith("p") && int.TryParse(name.Substring(1), out int position)) item = items[position - 1];
            return item?.value;
        }
    }

    public class DBResponse
    {
        public class DBResult
        {
            public List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            public int rowsCount { get { return rows.Count; } }
            public DataTable tableOrigin = new DataTable();
        }

        public DBResult result = new DBResult();
        public List<string> Errors = new List<string>();
    }

    public class DBFileResult
    {
        public string token = "";
        public string nameFile = "";
        public double length = 0;
        public byte[] content = null;
        public string blobUrl = "";

        public MemoryStream GetStream()
        {
            return new MemoryStream(content);
        }
    }
}

namespace data.sql.v1.Core
{
    public static class DataConfig
    {
        public class Server
        {
            public string name_connectionStrings = "SRVSQL";
            // How a script is run: {0} the script, {1} its named arguments.
            public string _transactRules = "SELECT * FROM {0}({1})";
            // The request item that holds the script's name.
            public string _transactField = "script";
        }
    }

    public class DataSQL
    {
        public DataConfig.Server ConfigServer;

        public DataSQL(DataConfig.Server server)
        {
            ConfigServer = server;
        }

        // Runs one statement with the items bound in order as @p1, @p2, ...; a failure goes to Errors.
        internal DBResponse Execute(string sql, IEnumerable<DBRequest.ItemDBRequest> items)
        {
            var response = new DBResponse();
            try
            {
                using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[ConfigServer.name_connectionStrings].ConnectionString))
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    connection.Open();
                    foreach (var item in items)
                    {
                        var parameter = command.Parameters.AddWithValue("p" + (command.Parameters.Count + 1), item.value ?? DBNull.Value);
                        if (item.type == "file") parameter.NpgsqlDbType = NpgsqlDbType.Bytea;
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0) response.result.tableOrigin.Load(reader);
                    }
                }
                var table = response.result.tableOrigin;
                foreach (DataRow row in table.Rows)
                    response.result.rows.Add(table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c], StringComparer.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                response.Errors.Add(ex.Message);
            }
            return response;
        }

        public DBResponse RunQuery(string sql)
        {
            return Execute(sql, new DBRequest.ItemDBRequest[0]);
        }

        public DBResponse RunCommand(string sql)
        {
            return RunQuery(sql);
        }

        public DBResponse RunQuery(DBRequest request, string rules, string field)
        {
            var args = request.items.Where(i => i.name != field).ToList();
            var script = request.items.Find(i => i.name == field).value;
            return Execute(string.Format(rules, script, string.Join(", ", args.Select((a, n) => a.name + " => @p" + (n + 1)))), args);
        }

        public DBResponse InsertData(DBRequest request)
        {
            foreach (var item in request.items.Where(i => i.action != null && i.action.name == "GetQueryId"))
            {
                var id = RunQuery(new DBRequest() { items = item.action.args.Where(a => a.name != "column").ToList() }, ConfigServer._transactRules, ConfigServer._transactField);
                if (id.Errors.Count != 0) return id;
                item.value = id.result.rows[0][item.action.args.Find(a => a.name == "column").value.ToString()];
            }
            return Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", request.table, string.Join(", ", request.items.Select(i => i.name)), string.Join(", ", request.items.Select((i, n) => "@p" + (n + 1)))), request.items);
        }

        public DBResponse UpdateData(DBRequest request)
        {
            return Execute(string.Format("UPDATE {0} SET {1} WHERE {2}", request.table, string.Join(", ", request.items.Select((i, n) => i.name + " = @p" + (n + 1))), request.condition), request.items);
        }

        public string MasiveSaveData(string table, DataTable data)
        {
            foreach (DataRow row in data.Rows)
            {
                var request = new DBRequest() { type = DBRequest.RequestType.insert, table = table };
                foreach (DataColumn column in data.Columns) request.add_item(column.ColumnName, row[column]);
                var saved = InsertData(request);
                if (saved.Errors.Count != 0) return saved.Errors[0];
            }
            return "OK";
        }
    }

    public static class DataUtils
    {
        static DBResponse ByToken(string sql, string token, string db, string table)
        {
            var response = new DataSQL(new DataConfig.Server() { name_connectionStrings = db }).Execute(string.Format(sql, table), new[] { new DBRequest.ItemDBRequest() { value = token } });
            if (response.Errors.Count != 0) throw new Exception(response.Errors[0]);
            return response;
        }

        // The file's content comes from ARCHIVO, else from the file at PATH_LOCAL, else from the blob at URL_BLOB.
        public static DBFileResult DownloadFile(string token, string db, string table)
        {
            var response = ByToken("SELECT * FROM {0} WHERE C_ARCHIVO = @p1", token, db, table);
            if (response.result.rowsCount == 0) throw new Exception("El archivo que intenta descargar no existe.");

            var row = response.result.rows[0];
            var file = new DBFileResult() { token = token, nameFile = row["NOMBRE_ARCHIVO"].ToString(), blobUrl = row["URL_BLOB"].ToString() };
            if (row["ARCHIVO"] is byte[] content) file.content = content;
            else if (row["PATH_LOCAL"].ToString().Length > 0) file.content = File.ReadAllBytes(row["PATH_LOCAL"].ToString());
            else
            {
                var blob = new BlobUriBuilder(new Uri(file.blobUrl));
                file.content = new BlobServiceClient(ConfigurationManager.AppSettings["serverblob"]).GetBlobContainerClient(blob.BlobContainerName).GetBlobClient(blob.BlobName).DownloadContent().Value.Content.ToArray();
            }
            file.length = file.content.Length;
            return file;
        }

        public static void RemoveFile(string token, string db, string table)
        {
            ByToken("DELETE FROM {0} WHERE C_ARCHIVO = @p1", token, db, table);
        }
    }
}
