/*
 * Tests ServiceFormats: it fills a stored HTML format with a data dictionary and renders it to a
 * PDF, optionally also stored as a file. The static constructor replaces format F1 (named FACTURA)
 * with a template that has placeholders, a table whose one body row is the template for each item,
 * a base64 PNG image given as a data URI, and a paragraph with class hiddenx. The PDFs are checked
 * by reading their text and images back with PdfPig, whose page text runs cell contents together,
 * hence expectations like Lapiz3. The last test wires the XMLWorker pipeline by hand to drive
 * CustomTableTagProcessor directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.html;
using UglyToad.PdfPig;
using Xunit;
using static domain.files.Tests.Support;

namespace domain.files.Tests
{
    public class FormatTests
    {
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        const string Table = "<table id=\"items\"><thead><tr><th>Producto</th><th>Cantidad</th></tr></thead><tbody><tr><td>{{producto}}</td><td>{{cantidad}}</td></tr></tbody></table>";

        /// <summary>
        /// The null values of ruc and of the first nota check that an empty field fills as an empty
        /// string and not as a leftover placeholder.
        /// </summary>
        static readonly Dictionary<string, object> DataRef = new Dictionary<string, object>()
        {
            { "cab", new Dictionary<string, object>() { { "nombre", "Juan" }, { "ruc", null } } },
            { "items", new List<Dictionary<string, object>>() {
                new Dictionary<string, object>() { { "producto", "Lapiz" }, { "cantidad", 3 }, { "nota", null } },
                new Dictionary<string, object>() { { "producto", "Borrador" }, { "cantidad", 5 }, { "nota", "urgente" } } } }
        };

        static FormatTests()
        {
            // Deleting first lets the insert run again on each test run without a duplicate key.
            Sql("DELETE FROM w_formatos WHERE c_formato = 'F1'");
            Sql("INSERT INTO w_formatos VALUES ('F1', 'FACTURA', '<html><head><title>Factura</title></head><body><p>Cliente: {{cab.nombre}} RUC: [{{cab.ruc}}]</p>"
                + Table + "<img src=\"data:image/png;base64," + Png + "\"/><p class=\"hiddenx\">Oculto</p></body></html>')");
        }

        /// <summary>
        /// Joins the text of every page with spaces; the text inside one page comes out with no
        /// spaces between cells.
        /// </summary>
        static string Text(byte[] pdf)
        {
            using (var document = PdfDocument.Open(pdf))
                return string.Join(" ", document.GetPages().Select(p => p.Text));
        }

        [Fact]
        public void GetHtmlFormatFillsDictionariesAndRepeatsTheTemplateRowPerItem()
        {
            // The format is looked up by its name FACTURA here, while CreateFormatPDF below looks
            // it up by its code F1.
            var html = ServiceFormats.GetHtmlFormat("FACTURA", null, DataRef).html;

            // cab.ruc is null, so the brackets are expected to stay empty.
            Assert.Contains("Cliente: Juan RUC: []", html);
            Assert.Contains("<td>Lapiz</td><td>3</td>", html);
            Assert.Contains("<td>Borrador</td><td>5</td>", html);
            // No placeholder may survive, including the template row, which must be replaced by
            // one row per item rather than kept.
            Assert.DoesNotContain("{{", html);
            // An unknown format name throws with exactly this message.
            Assert.Equal("El formato que intenta recuperar no existe.", Assert.Throws<Exception>(() => ServiceFormats.GetHtmlFormat("NOEXISTE")).Message);
        }

        [Fact]
        public void CreateFormatPdfRendersTheFilledFormatWithItsImageAndWithoutHiddenElements()
        {
            var result = ServiceFormats.CreateFormatPDF("F1", "factura.pdf", DataRef);

            using (var document = PdfDocument.Open(result.content))
            {
                var page = document.GetPage(1);
                Assert.Contains("Juan", page.Text);
                Assert.Contains("Lapiz3", page.Text);
                Assert.Contains("Borrador5", page.Text);
                // Oculto sits in the paragraph with class hiddenx and Factura only in the head's
                // title; neither may reach the page.
                Assert.DoesNotContain("Oculto", page.Text);
                Assert.DoesNotContain("Factura", page.Text);
                Assert.Single(page.GetImages());
                // An A4 page is 595 points wide; the last argument, 0, rounds the comparison to
                // whole points.
                Assert.Equal(595, page.Width, 0);
            }
            // A null file name and the Ticket80 size still render, on a page that is 280 points
            // wide and 5000 tall.
            using (var ticket = PdfDocument.Open(ServiceFormats.CreateFormatPDF("F1", null, DataRef, "Ticket80").content))
                Assert.Equal((280, 5000), ((int)ticket.GetPage(1).Width, (int)ticket.GetPage(1).Height));
        }

        [Fact]
        public void CreateFormatPdfStoresThePdfAsAFile()
        {
            var result = ServiceFormats.CreateFormatPDF("F1", "factura.pdf", "obs", "Formatos", DataRef, "A4");

            var file = ServiceFiles.Download(result.token);
            Assert.Equal(result.content, file.content);
            Assert.Equal("factura.pdf", file.nameFile);
            // The stored file row records which format produced it.
            Assert.Equal("F1", Sql("SELECT c_formato FROM w_archivo WHERE c_archivo = '" + result.token + "'")[0]["c_formato"]);
        }

        [Fact]
        public void CreateFormatPdfWithFileParsesThePlainXhtml()
        {
            // The WithFile variant renders the same filled format through the plain XHTML parser,
            // here on a Legal page, and also stores the result.
            var result = ServiceFormats.CreateFormatPDFWithFile("F1", "plano.pdf", "", "Formatos", DataRef, "Legal");

            Assert.Contains("Borrador5", Text(result.content));
            Assert.Equal(result.content, ServiceFiles.Download(result.token).content);
            Assert.Contains("Lapiz3", Text(ServiceFormats.CreateFormatPDFWithFile("F1", null, DataRef).content));
        }

        [Fact]
        public void CustomTableTagProcessorWritesTheTemplateRowOncePerRow()
        {
            var table = new CustomTableTagProcessor();
            // A new list is handed over, so the processor never works on the list inside the
            // static DataRef that other tests share.
            table.RowByAdded["items"] = new List<Dictionary<string, object>>((List<Dictionary<string, object>>)DataRef["items"]);
            var output = new MemoryStream();
            var document = new Document(PageSize.A4, 25f, 25f, 25f, 25f);
            var writer = PdfWriter.GetInstance(document, output);
            document.Open();
            var cssFiles = new CssFilesImpl();
            cssFiles.Add(XMLWorkerHelper.GetInstance().GetDefaultCSS());
            var tagProcessorFactory = (DefaultTagProcessorFactory)Tags.GetHtmlTagProcessorFactory();
            // Replaces the factory's table processor, so every table in the parsed HTML goes
            // through the custom one.
            tagProcessorFactory.AddProcessor("table", table);
            var htmlContext = new HtmlPipelineContext(new CssAppliersImpl(new XMLWorkerFontProvider("")));
            htmlContext.SetTagFactory(tagProcessorFactory);
            var pipeline = new iTextSharp.tool.xml.pipeline.css.CssResolverPipeline(new StyleAttrCSSResolver(cssFiles),
                new HtmlPipeline(htmlContext, new iTextSharp.tool.xml.pipeline.end.PdfWriterPipeline(document, writer)));
            // An empty cell and a nota cell are added to the template row. With the first item's
            // null nota this gives Lapiz3, and with the second it gives Borrador5urgente.
            new XMLParser(new XMLWorker(pipeline, true), Encoding.UTF8).Parse(new StringReader("<html><body>" + Table.Replace("<td>{{cantidad}}</td>", "<td>{{cantidad}}</td><td></td><td>{{nota}}</td>") + "</body></html>"));
            document.Close();

            var text = Text(output.ToArray());
            // The thead row must be written once, as it stands, ahead of the item rows.
            Assert.Contains("ProductoCantidad", text);
            Assert.Contains("Lapiz3", text);
            Assert.Contains("Borrador5urgente", text);
            Assert.DoesNotContain("{{", text);
        }
    }
}
