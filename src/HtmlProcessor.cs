/*
 * Extends two iTextSharp XMLWorker tag processors. Images whose src is a data URI are decoded and
 * placed inline, and tables carrying an id are filled with repeated rows. The rows come from
 * RowByAdded, which maps table ids to row lists, and each row is cloned from a template row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.tool.xml;
using iTextSharp.tool.xml.html;
using iTextSharp.text;
using iTextSharp.tool.xml.pipeline.html;
using iTextSharp.text.pdf;
using global.helper;

namespace domain.files
{
    /// <summary>
    /// Handles img tags whose src holds the image bytes inline; any other src goes to the standard
    /// processor.
    /// </summary>
    public class CustomImageTagProcessor : iTextSharp.tool.xml.html.Image
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            IDictionary<String, String> attributes = tag.Attributes;
            string src;
            // A missing or empty src yields an empty list, so the image is dropped without an
            // error.
            if (!attributes.TryGetValue(HTML.Attribute.SRC, out src))
                return new List<IElement>(1);

            if (string.IsNullOrEmpty(src))
                return new List<IElement>(1);

            if (src.StartsWith("data:image/", StringComparison.InvariantCultureIgnoreCase))
            {
                // data:[<MIME-type>][;charset=<encoding>][;base64],<data>
                var base64Data = src.Substring(src.IndexOf(",") + 1);
                // Everything after the first comma is treated as Base64, so a data URI without
                // base64 encoding makes FromBase64String throw.
                var imagedata = Convert.FromBase64String(base64Data);

                var image = iTextSharp.text.Image.GetInstance(imagedata);

                var list = new List<IElement>();
                var htmlPipelineContext = GetHtmlPipelineContext(ctx);
                // CSS is applied to the image, the image is wrapped in a Chunk with zero offsets
                // and leading adjustment, and CSS is applied again to that chunk.
                list.Add(GetCssAppliers().Apply(new Chunk((iTextSharp.text.Image)GetCssAppliers().Apply(image, tag, htmlPipelineContext), 0, 0, true), tag, htmlPipelineContext));
                return list;
            }
            else
            {
                return base.End(ctx, tag, currentContent);
            }
        }
    }

    /// <summary>
    /// Table processor that repeats a template row once for each entry of the list registered under
    /// the table's id attribute.
    /// </summary>
    public class CustomTableTagProcessor : iTextSharp.tool.xml.html.table.Table
    {
        /// <summary>
        /// Keys are table id attributes; only values that are a List of string-to-object
        /// dictionaries produce rows.
        /// </summary>
        public Dictionary<string, Object> RowByAdded { get => rowByAdded; set => rowByAdded = value; }
        private Dictionary<string, Object> rowByAdded = new Dictionary<string, Object>();

        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            IList<IElement> list = base.End(ctx, tag, currentContent);

            List<IElement> newContent = new List<IElement>();

            // Writes a progress line only when a console is attached.
            if (Utils.IsConsolePresent())
            {
                Console.WriteLine("Procesando tabla PDFTable");
            }

            foreach (IElement ele in list)
            {
                string strType = ele.GetType().FullName;

                // The match is on the exact type name, so any other element, including subclasses
                // of PdfPTable, passes through unchanged.
                if (strType != "iTextSharp.text.pdf.PdfPTable")
                {
                    newContent.Add(ele);
                }
                else
                {
                    PdfPTable table = (PdfPTable)ele;
                    IDictionary<String, String> attributes = tag.Attributes;

                    // Every PdfPTable is replaced by a copy, even when it has no matching data.
                    PdfPTable _NewTable = new PdfPTable(table);

                    if (attributes.ContainsKey("id"))
                    {
                        
                        if (rowByAdded.ContainsKey(attributes["id"]))
                        {
                            
                            if (Utils.IsList(rowByAdded[attributes["id"]]))
                            {

                                List<Dictionary<string, object>> _ResultSet = rowByAdded[attributes["id"]] as List<Dictionary<string, object>>;

                                // Row 1 is the template and row 0 stays in front of it; a matched
                                // table therefore needs at least two rows. The template is removed
                                // and cloned for each data row.
                                PdfPRow _RowModel = new PdfPRow(_NewTable.Rows[1]);
                                _NewTable.Rows.RemoveAt(1);

                                // Reverses the caller's list in place. Each row is then inserted
                                // at index 1, which restores the original order: data A, B, C
                                // reversed to C, B, A ends up as A, B, C after row 0.
                                _ResultSet.Reverse();

                                foreach (Dictionary<string, object> _Row in _ResultSet)
                                {

                                    List<PdfPCell> _RowCells = new List<PdfPCell>();
                                    List<PdfPCell> cells = _RowModel.GetCells().ToList();

                                    foreach (PdfPCell cell in cells)
                                    {
                                        // A cell's key is the trimmed text of its first chunk; a
                                        // placeholder written as the key between double braces
                                        // gives the bare key, and a null cell stays null.
                                        string clave = cell?.Column.CompositeElements.FirstOrDefault()?.Chunks.FirstOrDefault()?.ToString().Trim() ?? "";
                                        PdfPCell _New_Cell = cell == null ? null : new PdfPCell(cell);

                                        if (clave.Length != 0)
                                        {
                                            string _keym = clave.Replace("{{", "").Replace("}}", "");

                                            // A matching key replaces the cell text with the value
                                            // as a string, keeping the template chunk's font
                                            // because the phrase is built from that chunk and then
                                            // cleared.
                                            if (_Row.ContainsKey(_keym))
                                            {
                                                Phrase phrase = new Phrase(0, cell.Column.CompositeElements[0].Chunks[0]);
                                                phrase.Clear();
                                                phrase.Add(Convert.ToString(_Row[_keym]));

                                                _New_Cell.Phrase = phrase;
                                            }
                                            else
                                            {
                                                // An unknown key keeps the template chunk, so the
                                                // placeholder text stays visible in the cell.
                                                _New_Cell.Phrase = new Phrase(0, cell.Column.CompositeElements[0].Chunks[0]);
                                            }
                                        }

                                        _RowCells.Add(_New_Cell);
                                    }

                                    _NewTable.Rows.Insert(1, new PdfPRow(_RowCells.ToArray()));
                                }
                            }
                        }
                    }

                    newContent.Add(_NewTable);
                }
            }

            return newContent;
        }
    }
}
