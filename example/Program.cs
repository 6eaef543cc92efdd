using System;
using System.Collections.Generic;
using System.IO;
using domain.files;

namespace example
{
    // A caller of domain.files: fills a stored format with its own data, renders and stores the PDF,
    // then downloads the file by its token and writes it to the output path.
    // Usage: dotnet run --project example -- <format code> <output path>
    public class Program
    {
        public static void Main(string[] args)
        {
            var DataRef = new Dictionary<string, object>()
            {
                { "cliente", new Dictionary<string, object>() { { "nombre", "Juan Perez" }, { "fecha", DateTime.Today.ToString("dd/MM/yyyy") } } },
                { "items", new List<Dictionary<string, object>>() {
                    new Dictionary<string, object>() { { "producto", "Lapiz" }, { "cantidad", 3 } },
                    new Dictionary<string, object>() { { "producto", "Cuaderno" }, { "cantidad", 2 } } } }
            };

            var result = ServiceFormats.CreateFormatPDF(args[0], "pedido.pdf", "Ejemplo", "Ejemplos", DataRef, "A4");
            Console.WriteLine(result.token);

            File.WriteAllBytes(args[1], ServiceFiles.Download(result.token).content);
        }
    }
}
