// Stand-in for iTextSharp 5 (iTextSharp.text and iTextSharp.text.pdf, not served by any registry): plain
// classes with only the members that src/ and the XMLWorker stand-in call. A renderer is not rebuilt here:
// Document.Close() hands the writing on to the served iTextSharp.LGPLv2.Core (iText 4), under the extern alias lgpl.
extern alias lgpl;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using Lgpl = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    public interface IElement
    {
        IList<Chunk> Chunks { get; }
    }

    public class Rectangle
    {
        public readonly float Width, Height;

        public Rectangle(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public static class PageSize
    {
        public static readonly Rectangle A4 = new Rectangle(595, 842), A3 = new Rectangle(842, 1191), A2 = new Rectangle(1191, 1684),
            LETTER = new Rectangle(612, 792), LEGAL = new Rectangle(612, 1008);
    }

    public class Image : IElement
    {
        internal readonly Lgpl.Image image;

        private Image(Lgpl.Image image)
        {
            this.image = image;
        }

        public static Image GetInstance(byte[] data)
        {
            return new Image(Lgpl.Image.GetInstance(data));
        }

        public IList<Chunk> Chunks { get { return new List<Chunk>(); } }
    }

    public class Chunk : IElement
    {
        internal readonly string content = "";
        internal readonly Image image;

        public Chunk(string content)
        {
            this.content = content;
        }

        /// <summary>
        /// The offsets and changeLeading are ignored in this stub; the image chunk is always passed
        /// on with offsets 0, 0 and leading change on.
        /// </summary>
        public Chunk(Image image, float offsetX, float offsetY, bool changeLeading)
        {
            this.image = image;
        }

        public IList<Chunk> Chunks { get { return new List<Chunk>() { this }; } }

        public override string ToString()
        {
            return content;
        }
    }

    public class Phrase : List<IElement>, IElement
    {
        public Phrase()
        {
        }

        /// <summary>
        /// This stub ignores the leading, unlike iText, where it sets the phrase's line spacing.
        /// </summary>
        public Phrase(float leading, Chunk chunk)
        {
            Add(chunk);
        }

        public void Add(string text)
        {
            Add(new Chunk(text));
        }

        public IList<Chunk> Chunks { get { return this.SelectMany(e => e.Chunks).ToList(); } }
    }

    public class Paragraph : Phrase
    {
    }

    public class Document
    {
        private readonly Rectangle pageSize;
        private readonly float marginLeft, marginRight, marginTop, marginBottom;
        private readonly List<IElement> elements = new List<IElement>();
        internal Stream output;

        public Document() : this(PageSize.A4, 36, 36, 36, 36)
        {
        }

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            this.pageSize = pageSize;
            this.marginLeft = marginLeft;
            this.marginRight = marginRight;
            this.marginTop = marginTop;
            this.marginBottom = marginBottom;
        }

        public void Open()
        {
        }

        /// <summary>
        /// This stub only collects elements here and converts them at Close; unlike iText, it
        /// accepts them before Open and after Close without throwing.
        /// </summary>
        public bool Add(IElement element)
        {
            elements.Add(element);
            return true;
        }

        // Writes the PDF to the stream given to PdfWriter.GetInstance and closes it, as iText does.
        public void Close()
        {
            var document = new Lgpl.Document(new Lgpl.Rectangle(pageSize.Width, pageSize.Height), marginLeft, marginRight, marginTop, marginBottom);
            lgpl::iTextSharp.text.pdf.PdfWriter.GetInstance(document, output);
            document.Open();
            foreach (var element in elements) document.Add(ToPdf(element));
            document.Close();
        }

        internal static Lgpl.IElement ToPdf(IElement element)
        {
            switch (element)
            {
                case Chunk chunk: return chunk.image != null ? new Lgpl.Chunk(chunk.image.image, 0, 0, true) : new Lgpl.Chunk(chunk.content);
                case Image image: return image.image;
                case Phrase phrase:
                    var pdfPhrase = phrase is Paragraph ? new Lgpl.Paragraph() : new Lgpl.Phrase();
                    foreach (var child in phrase) pdfPhrase.Add(ToPdf(child));
                    return pdfPhrase;
                case PdfPTable table:
                    // The column count is the widest row's cell count, or 1 when there are no
                    // rows. The width is fixed at 100 percent, where iText defaults to 80.
                    var pdfTable = new lgpl::iTextSharp.text.pdf.PdfPTable(table.Rows.Select(r => r.GetCells().Length).DefaultIfEmpty(1).Max()) { WidthPercentage = 100 };
                    foreach (var row in table.Rows)
                    {
                        foreach (var cell in row.GetCells())
                        {
                            var pdfCell = new lgpl::iTextSharp.text.pdf.PdfPCell();
                            foreach (var child in cell.Column.CompositeElements) pdfCell.AddElement(ToPdf(child));
                            pdfTable.AddCell(pdfCell);
                        }
                        pdfTable.CompleteRow();
                    }
                    return pdfTable;
                default: return new Lgpl.Chunk("");
            }
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfWriter
    {
        public static PdfWriter GetInstance(Document document, Stream os)
        {
            document.output = os;
            return new PdfWriter();
        }
    }

    public class ColumnText
    {
        public List<IElement> CompositeElements = new List<IElement>();
    }

    public class PdfPCell : IElement
    {
        public ColumnText Column = new ColumnText();

        public PdfPCell()
        {
        }

        public PdfPCell(PdfPCell cell)
        {
            Column.CompositeElements.AddRange(cell.Column.CompositeElements);
        }

        // A phrase set on the cell takes the place of its content.
        public Phrase Phrase { set { Column.CompositeElements = new List<IElement>() { value }; } }

        public IList<Chunk> Chunks { get { return new List<Chunk>(); } }
    }

    public class PdfPRow : IElement
    {
        private readonly PdfPCell[] cells;

        public PdfPRow(PdfPCell[] cells)
        {
            this.cells = cells;
        }

        public PdfPRow(PdfPRow row) : this(row.cells.Select(c => new PdfPCell(c)).ToArray())
        {
        }

        public PdfPCell[] GetCells()
        {
            return cells;
        }

        public IList<Chunk> Chunks { get { return new List<Chunk>(); } }
    }

    public class PdfPTable : IElement
    {
        public List<PdfPRow> Rows = new List<PdfPRow>();

        internal PdfPTable(IEnumerable<PdfPRow> rows)
        {
            Rows.AddRange(rows);
        }

        public PdfPTable(PdfPTable table) : this(table.Rows.Select(r => new PdfPRow(r)))
        {
        }

        public IList<Chunk> Chunks { get { return new List<Chunk>(); } }
    }
}
