/*
 * Holds a generated document, by default a PDF with a GUID name, together with the html and data
 * it was built from. It can build a path in a fresh temporary folder, write the bytes there, or
 * wrap them in a stream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;

namespace domain.files
{
    public class FormatResult
    {
        [DataMember]
        public string token = "";
        /// <summary>
        /// Each instance gets its own GUID-based name, so default names never repeat.
        /// </summary>
        [DataMember]
        public string nombre_archivo = Guid.NewGuid().ToString() + ".pdf";
        [IgnoreDataMember]
        public byte[] content = null;
        [DataMember]
        public double length = 0;
        [IgnoreDataMember]
        public string html = null;
        [IgnoreDataMember]
        public Dictionary<string, object> data = null;

        /// <summary>
        /// Creates a new GUID folder under the application's Temporal directory and returns the
        /// path of nombre_archivo inside it without writing anything.
        /// </summary>
        public string NameFileTemporal()
        {
            string destinationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());

            if (!Directory.Exists(destinationFolder)) { Directory.CreateDirectory(destinationFolder); }

            string exportFile = Path.Combine(destinationFolder, nombre_archivo);

            return exportFile;
        }

        /// <summary>
        /// Combines NameFileTemporal with a write of content, so content must not be null.
        /// </summary>
        public string SaveTemporal()
        {
            string exportFile = NameFileTemporal();

            File.WriteAllBytes(exportFile, content);

            return exportFile;
        }

        public System.IO.MemoryStream GetStream()
        {
            return new System.IO.MemoryStream(content);
        }
    }
}
