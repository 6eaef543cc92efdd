/*
 * Turns HTML templates stored in the w_formatos table into PDF files, and builds Excel workbooks
 * for bulk loads. GetHtmlFormat loads a template by code and fills it from DataRef in two passes.
 * The first pass expands table rows from list values, and the second replaces {{key.field}}
 * placeholders from dictionary values. Each PDF overload takes that HTML and renders it with
 * iTextSharp into a temporary file, then reads the bytes back. The overloads that take FileObs and
 * NameContainer also upload the bytes through ServiceFiles.Upload and keep the returned token.
 * ServiceMasive reads MASIVO_DETALLE to build a workbook with a "Data" sheet plus lookup sheets,
 * and updates MASIVO_PROCESO rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

using ClosedXML.Excel;

using data.sql.v1.DB;
using data.sql.v1.Core;

using domain.files.Properties;

using Newtonsoft.Json;

using HtmlAgilityPack;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.html;

using @global.helper;

namespace domain.files 
{    
    /// <summary>
    /// Static entry points that share GetHtmlFormat as the single source of filled-in HTML; every
    /// PDF method calls it first.
    /// </summary>
    public static class ServiceFormats
    {
        /// <summary>
        /// Returns the first w_formatos row whose c_formato or CODIGO equals the code, or throws
        /// when none match. The list pass runs before the dictionary pass, so row templates use
        /// bare {{column}} names, while page-level placeholders use {{key.field}}. DataRef values
        /// that are neither a list nor a dictionary are ignored.
        /// </summary>
        public static FormatResult GetHtmlFormat(string CodigoFormato, string NombreFormato = null, Dictionary<string, object> DataRef = null)
        {
            try
            {                
                FormatResult result = new FormatResult();
                if(NombreFormato != null) result.nombre_archivo = NombreFormato;

                DataSQL Context = new DataSQL(new DataConfig.Server());                
                // Single quotes in the code are doubled so the value stays inside the SQL string
                // literal; a null code becomes an empty string.
                var response = Context.RunQuery(string.Format("select * from w_formatos where c_formato='{0}' or CODIGO='{0}'", (CodigoFormato ?? "").Replace("'", "''")));
                if (response.result.rowsCount == 0)
                {
                    throw new Exception("El formato que intenta recuperar no existe.");
                }
                // If the code matches several rows, for example one row by c_formato and another
                // by CODIGO, only the first returned row is used.
                result.data = ((List<Dictionary<string, object>>)response.result.rows)[0];

                result.html = result.data["CONTENIDO"].ToString();

                if (DataRef != null)
                {
                    foreach (KeyValuePair<string, object> Data in DataRef)
                    {
                        // Each list value re-parses the current result.html, so a second table is
                        // expanded on top of the first table's output. result.html is also
                        // re-serialized from the parsed tree even when no table with that id
                        // exists.
                        if (Utils.IsList(Data.Value))
                        {
                            HtmlDocument HtmlF = new HtmlDocument();
                            HtmlF.OptionAutoCloseOnEnd = true;
                            HtmlF.OptionWriteEmptyNodes = true;
                            HtmlF.LoadHtml(result.html);

                            // The DataRef key is the id of the target table and is placed into the
                            // XPath expression exactly as given.
                            var dictabla = HtmlF.DocumentNode.SelectSingleNode("//table[@id='" + Data.Key + "']");
                            if (dictabla != null)
                            {
                                if (dictabla.Descendants("tbody").Any())
                                {
                                    var tbody = dictabla.Descendants("tbody").First();
                                    if (tbody != null)
                                    {
                                        // The first tr of the first tbody is the row template, and
                                        // its td cells are the cell templates that get copied for
                                        // every data row.
                                        var TrNode = tbody.SelectNodes("tr");
                                        var TdNode = TrNode[0].SelectNodes("td");
                                        
                                        var j = 0;
                                        if (TdNode != null)
                                        {
                                            // RemoveAll strips the template row's children and
                                            // attributes, but the empty tr element itself stays as
                                            // the first row of the tbody.
                                            HtmlF.DocumentNode.SelectSingleNode(string.Format("//table[@id='{0}']/tbody/tr", Data.Key)).RemoveAll();
                                            var dictlist = Data.Value as List<Dictionary<string, object>>;
                                            foreach (var d_row in dictlist) 
                                            {
                                                j++;
                                                // The new rows get ids fila-1, fila-2 and so on. The
                                                // XPath lookup below depends on that id to find the
                                                // row it just appended.
                                                var IdTrCreated = string.Format("fila-{0}", j);

                                                var newTr = HtmlF.CreateElement("tr");
                                                newTr.Attributes.Add("id", IdTrCreated);                                                
                                                HtmlF.DocumentNode.SelectSingleNode(string.Format("//table[@id='{0}']/tbody", Data.Key)).AppendChild(newTr);                                                
                                                foreach (var td in TdNode)
                                                {                                                    
                                                    // Each clone keeps the template cell's tag and
                                                    // attributes, and only its inner HTML is rewritten
                                                    // with the row's values.
                                                    var newNode = td.Clone();
                                                    string innerHtml = td.InnerHtml;
                                                    foreach (var dict_col in d_row)
                                                    {
                                                        // Convert.ToString turns a null value into an empty
                                                        // string. Placeholders that have no matching key in
                                                        // the row stay in the output unchanged. For example,
                                                        // "<td>{{qty}}</td>" with the row {qty: 3} becomes
                                                        // "<td>3</td>".
                                                        innerHtml = innerHtml.Replace("{{" + dict_col.Key + "}}", Convert.ToString(dict_col.Value));
                                                    }
                                                    newNode.InnerHtml = innerHtml;
                                                    HtmlF.DocumentNode.SelectSingleNode(string.Format("//table[@id='{1}']/tbody/tr[@id='{0}']", IdTrCreated, Data.Key)).AppendChild(newNode);
                                                }                                                
                                            }                                            
                                        }
                                    }
                                }
                            }                            
                            result.html = HtmlF.DocumentNode.OuterHtml;
                        }
                    }

                    foreach (KeyValuePair<string, object> Data in DataRef)
                    {
                        // A dictionary value fills placeholders named after both the outer key and
                        // the inner key. For example, the key "cab" holding {"total": 10} replaces
                        // every {{cab.total}} with "10", and a null inner value replaces it with
                        // an empty string.
                        if (Utils.IsDictionary(Data.Value))
                        {                            
                            var DataDic = Data.Value as Dictionary<string, object>;
                            foreach (var Data2 in DataDic)
                            {
                                if (Data2.Value != null)
                                {
                                    result.html = result.html.Replace("{{" + Data.Key + "." + Data2.Key + "}}", Data2.Value.ToString());                                    
                                }
                                else
                                {
                                    result.html = result.html.Replace("{{" + Data.Key + "." + Data2.Key + "}}", "");                                    
                                }
                            }
                        }
                    }
                }

                return result;
            } 
            catch (Exception ex)
            {
                // Callers receive a new plain Exception that carries only the original message;
                // the original exception type and stack trace are not kept.
                throw new Exception(ex.Message);
            } 
        }
        
        /// <summary>
        /// Calls the rendering overload that takes DataRef in the third position, then uploads the
        /// PDF bytes. The upload uses the C_FORMATO column of the loaded template row and copies
        /// the returned token onto the result.
        /// </summary>
        public static FormatResult CreateFormatPDF(string CodigoFormato, string NombreFormato = null, string FileObs = "", string NameContainer = "Archivos-Temporal", Dictionary<string, object> DataRef = null, string TipoPapel = "A4")
        {
            try
            {      
                var result = CreateFormatPDF(CodigoFormato, NombreFormato, DataRef, TipoPapel);
                var rFile = ServiceFiles.Upload(result.content, result.nombre_archivo, FileObs, result.data["C_FORMATO"].ToString(), NameContainer);
                result.token = rFile.token;

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Renders the filled HTML through a hand-built XMLWorker pipeline that adds extra CSS and
        /// a custom img handler. A null or empty TipoPapel becomes A4. A value that matches none of
        /// the listed sizes keeps the default page settings of the parameterless Document.
        /// </summary>
        public static FormatResult CreateFormatPDF(string CodigoFormato, string NombreFormato = null, Dictionary<string, object> DataRef = null, string TipoPapel = "A4")
        {
            try
            {
                if (TipoPapel == null) TipoPapel = "A4";
                if (TipoPapel.Length == 0) TipoPapel = "A4";

                var result = GetHtmlFormat(CodigoFormato, NombreFormato, DataRef);
                
                // The file is deleted after its bytes are read, and then so is its parent folder.
                // Directory.Delete without recursion succeeds only when that folder is empty, so
                // the temporary path needs a folder of its own.
                String pdfpath = result.NameFileTemporal();
                using (var fs = new FileStream(pdfpath, FileMode.Create))
                {
                    var _doc = new Document();
                    if (TipoPapel == "A4") { _doc = new Document(PageSize.A4, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "A3") { _doc = new Document(PageSize.A3, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "A2") { _doc = new Document(PageSize.A2, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "Lether") { _doc = new Document(PageSize.LETTER, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "Legal") { _doc = new Document(PageSize.LEGAL, 25f, 25f, 25f, 25f); }
                    // Ticket80 is a narrow, very tall custom page of 280 by 5000 points with
                    // 5-point margins, so a long receipt fits on a single page.
                    if (TipoPapel == "Ticket80") { Rectangle newsize = new Rectangle(280f, 5000f); _doc = new Document(newsize, 5f, 5f, 5f, 5f); }
                    
                    // The writer sends PDF output to fs. The bytes are read only after _doc.Close,
                    // because the PDF is not complete before then.
                    var writer = PdfWriter.GetInstance(_doc, fs);
                    _doc.Open();

                    CssFilesImpl cssFiles = new CssFilesImpl();
                    // Starts from XMLWorker's default CSS and adds two rules. One pads code
                    // elements, and the other makes any element with the class hiddenx invisible
                    // in the PDF.
                    cssFiles.Add(XMLWorkerHelper.GetInstance().GetDefaultCSS());                    
                    var cssResolver = new StyleAttrCSSResolver(cssFiles);

                    cssResolver.AddCss("code { padding: 2px 4px; }", "utf-8", true);
                    cssResolver.AddCss(".hiddenx { display: none; }", "utf-8", true);
                    
                    DefaultTagProcessorFactory tagProcessorFactory = (DefaultTagProcessorFactory)Tags.GetHtmlTagProcessorFactory();
                    CustomImageTagProcessor ctp = new CustomImageTagProcessor();
                    // The img tag handler is replaced with CustomImageTagProcessor, and all other
                    // tags keep their default processors.
                    tagProcessorFactory.RemoveProcessor("img");
                    tagProcessorFactory.AddProcessor("img", ctp);

                    // DONTLOOKFORFONTS stops the provider from scanning system font folders, so
                    // text renders only with the fonts iText already has registered.
                    XMLWorkerFontProvider fontProvider = new XMLWorkerFontProvider(XMLWorkerFontProvider.DONTLOOKFORFONTS); 
                    CssAppliers cssAppliers = new CssAppliersImpl(fontProvider); 
                    
                    HtmlPipelineContext htmlContext = new HtmlPipelineContext(cssAppliers);                    
                    htmlContext.SetTagFactory(tagProcessorFactory);
                    
                    // The pipelines wrap each other from the end backwards. Parsed elements go
                    // through CSS resolution, then HTML-to-element conversion, and finally the PDF
                    // writer.
                    var pdfWriter = new iTextSharp.tool.xml.pipeline.end.PdfWriterPipeline(_doc, writer);
                    var pipeline = new iTextSharp.tool.xml.pipeline.html.HtmlPipeline(htmlContext, pdfWriter);
                    var cssPipeline = new iTextSharp.tool.xml.pipeline.css.CssResolverPipeline(cssResolver, pipeline);
                    
                    var encoding = Encoding.UTF8;
                    // The true argument makes the worker parse the input as HTML rather than
                    // strict XHTML.
                    var worker = new XMLWorker(cssPipeline, true);
                    var xmlParse = new XMLParser(worker, encoding);

                    StringReader reader = new StringReader(result.html);
                    xmlParse.Parse(reader);

                    _doc.Close();
                    
                    result.content = File.ReadAllBytes(pdfpath);
                    result.length = result.content.Length;
                    
                    if (File.Exists(pdfpath))
                    {
                        File.Delete(pdfpath);
                        Directory.Delete(Path.GetDirectoryName(pdfpath));
                    }                                                            
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Same as the upload overload above, but it renders with the simpler ParseXHtml path
        /// before uploading under the template's C_FORMATO.
        /// </summary>
        public static FormatResult CreateFormatPDFWithFile(string CodigoFormato, string NombreFormato = null, string FileObs = "", string NameContainer = "Archivos-Temporal", Dictionary<string, object> DataRef = null, string TipoPapel = "A4")
        {
            try
            {
                var result = CreateFormatPDFWithFile(CodigoFormato, NombreFormato, DataRef, TipoPapel);
                var rFile = ServiceFiles.Upload(result.content, result.nombre_archivo, FileObs, result.data["C_FORMATO"].ToString(), NameContainer);
                result.token = rFile.token;

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
       
        /// <summary>
        /// Renders with XMLWorkerHelper.ParseXHtml and its default settings, so the hiddenx rule,
        /// the code padding and the custom img handler do not apply here. Its Ticket80 page is 200
        /// by 7000 points, which differs from the other renderer.
        /// </summary>
        public static FormatResult CreateFormatPDFWithFile(string CodigoFormato, string NombreFormato = null, Dictionary<string, object> DataRef = null, string TipoPapel = "A4")
        {
            try
            {
                if (TipoPapel == null) TipoPapel = "A4";
                if (TipoPapel.Length == 0) TipoPapel = "A4";

                var result = GetHtmlFormat(CodigoFormato, NombreFormato, DataRef);

                String pdfpath = result.NameFileTemporal();                
                using (var fs = new FileStream(pdfpath, FileMode.Create))
                {
                    var _doc = new Document();
                    if (TipoPapel == "A4") { _doc = new Document(PageSize.A4, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "A3") { _doc = new Document(PageSize.A3, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "A2") { _doc = new Document(PageSize.A2, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "Lether") { _doc = new Document(PageSize.LETTER, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "Legal") { _doc = new Document(PageSize.LEGAL, 25f, 25f, 25f, 25f); }
                    if (TipoPapel == "Ticket80") { Rectangle newsize = new Rectangle(200f, 7000f); _doc = new Document(newsize, 5f, 5f, 5f, 5f); }

                    var writer = PdfWriter.GetInstance(_doc, fs);
                    _doc.Open();                    
                    XMLWorkerHelper.GetInstance().ParseXHtml(writer, _doc, new StringReader(result.html));
                    _doc.Close(); 
                                   
                    result.content = File.ReadAllBytes(pdfpath);
                    result.length = result.content.Length;
                    if (File.Exists(pdfpath))
                    {
                        File.Delete(pdfpath);
                        Directory.Delete(Path.GetDirectoryName(pdfpath));
                    }     
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds a generated file in memory together with its name and size. A new GUID token is
    /// assigned when each instance is created, and content is marked to be left out of
    /// data-contract serialization.
    /// </summary>
    public class MasiveResult
    {
        /// <summary>
        /// Writes content to Temporal/&lt;new GUID&gt;/nameFile under the application base
        /// directory and returns the full path. A fresh folder is created on each call, so two
        /// calls never overwrite each other.
        /// </summary>
        public string SaveTemporal()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            var file = Path.Combine(path, nameFile);
            File.WriteAllBytes(file, content);

            return file;
        }
        /// <summary>
        /// Wraps the existing content bytes in a stream for reading.
        /// </summary>
        public MemoryStream GetStream()
        {
            return new MemoryStream(content);
        }
        
        [DataMember]
        public string token = Guid.NewGuid().ToString();
        [DataMember]
        public string nameFile = "";
        [DataMember]
        public double length = 0;        
        [IgnoreDataMember]
        public byte[] content = null;
    }

    public class ServiceMasive
    {
        /// <summary>
        /// Builds an empty workbook. Its "Data" sheet has one header column for each MASIVO_DETALLE
        /// row marked IND_ESTADO "*". A marked row with a NOM_SCRIPT also gets its own sheet, named
        /// after the column and holding that script's result table. When the script reports errors,
        /// its sheet is skipped without any message. Duplicate NOMBRE_COLUMNA values make the
        /// DataTable or the dictionary throw.
        /// </summary>
        public static MasiveResult DownloadTemplate(string CodigoMasivo, string NombreMasivo = "plantilla.xlsx", string Empresa = "")
        {
            try
            {
                var result = new MasiveResult();
                result.nameFile = NombreMasivo;
                
                DataSQL Context = new DataSQL(new DataConfig.Server());
                var response = Context.RunQuery(string.Format("SELECT * FROM MASIVO_DETALLE WHERE C_MASIVO='{0}'", (CodigoMasivo ?? "").Replace("'", "''")));
                if (response.result.rowsCount == 0)
                {
                    throw new Exception("El masivo que intenta recuperar no existe.");
                }

                DataTable dtData = new DataTable();
                Dictionary<string, DataTable> dictTabs = new Dictionary<string, DataTable>();
                foreach(Dictionary<string, object> row_estructura in (List<Dictionary<string, object>>)response.result.rows)
                {
                    if (row_estructura["IND_ESTADO"].ToString() == "*")
                    {
                        dtData.Columns.Add(new DataColumn(row_estructura["NOMBRE_COLUMNA"].ToString()));

                        if (row_estructura["NOM_SCRIPT"].ToString().Length > 0 )
                        {
                            // The "script" item names the script to run, and any further items
                            // become its parameters.
                            var request = new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { new DBRequest.ItemDBRequest(){ name="script", value=row_estructura["NOM_SCRIPT"].ToString()} } };
                            if (row_estructura["PARAMETROS"].ToString().Length > 0)
                            {
                                // PARAMETROS holds a JSON object of parameter name to value. A
                                // value equal to the literal text "Empresa" is replaced with the
                                // Empresa argument. For example, {"emp":"Empresa","tipo":"A"}
                                // sends emp set to the caller's company and tipo set to "A".
                                Dictionary<string, object> lst_parametros = JsonConvert.DeserializeObject<Dictionary<string,object>>(row_estructura["PARAMETROS"].ToString());
                                foreach (KeyValuePair<string, object> pair_param in lst_parametros)
                                {
                                    if (pair_param.Value.ToString().Equals("Empresa"))
                                    {
                                        request.add_item(pair_param.Key, Empresa);
                                    }
                                    else
                                    {
                                        request.add_item(pair_param.Key, pair_param.Value);
                                    }                                    
                                }
                            }

                            // Runs the script under the server configuration's _transactRules and
                            // _transactField.
                            var ResponseFile = Context.RunQuery(request, Context.ConfigServer._transactRules, Context.ConfigServer._transactField);
                            if (ResponseFile.Errors.Count == 0)
                            {                                                                
                                dictTabs.Add(row_estructura["NOMBRE_COLUMNA"].ToString(), ResponseFile.result.tableOrigin);
                            }                            
                        }                        
                    }
                }
                
                var wb = new XLWorkbook();
                // The Data sheet is added first, so it is always the first worksheet, and the
                // lookup sheets follow it in the order the columns were added.
                wb.Worksheets.Add(dtData, "Data");

                foreach (KeyValuePair<string, DataTable> pair_tabs in dictTabs)
                {
                    wb.Worksheets.Add(pair_tabs.Value, pair_tabs.Key);
                }
                
                var stream = new MemoryStream();                
                wb.SaveAs(stream);

                // ToArray copies the whole stream buffer no matter where the stream position is
                // after SaveAs.
                result.content = stream.ToArray();
                result.length = result.content.Length;

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sets IND_ESTADO to "P" and FEC_INI_PROCESO to the local time on the MASIVO_PROCESO row
        /// that matches the company and process code. It then runs gbl_obtener_estructura_masivo
        /// with that process code. Nothing is caught here, so database errors reach the caller
        /// unchanged.
        /// </summary>
        public static void ProcessTemplate(string CodigoEmpresa, string CodigoProceso)
        {            
            DataSQL Context = new DataSQL(new DataConfig.Server());
            Context.UpdateData(new data.sql.v1.DB.DBRequest { 
                type=DBRequest.RequestType.update, 
                table="MASIVO_PROCESO", 
                condition= string.Format("C_EMPRESA='{0}' and C_MASIVO_PROCESO='{1}'", (CodigoEmpresa ?? "").Replace("'", "''"), (CodigoProceso ?? "").Replace("'", "''")),
                items=new List<DBRequest.ItemDBRequest>(){
                    new DBRequest.ItemDBRequest(){ name="C_EMPRESA", value=CodigoEmpresa},
                    new DBRequest.ItemDBRequest(){ name="C_MASIVO_PROCESO", value=CodigoProceso},
                    new DBRequest.ItemDBRequest(){ name="IND_ESTADO", value="P"},
                    new DBRequest.ItemDBRequest(){ name="FEC_INI_PROCESO", value=DateTime.Now}
                }
            });

            var request = new DBRequest() { items = new List<DBRequest.ItemDBRequest>() { 
                new DBRequest.ItemDBRequest(){ name="script", value="gbl_obtener_estructura_masivo"},
                new DBRequest.ItemDBRequest(){ name="masivo", value=CodigoProceso },
            } };
            // The script's response is not read. Only the act of running it matters to this
            // method.
            Context.RunQuery(request, Context.ConfigServer._transactRules, Context.ConfigServer._transactField);
        }
    }
}
