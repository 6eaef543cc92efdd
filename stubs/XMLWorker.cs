// Stand-in for iTextSharp 5's XMLWorker (iTextSharp.tool.xml and its namespaces, not served by any registry):
// only the members that src/ calls. XMLParser reads the HTML with HtmlAgilityPack and runs each element and
// text through the worker's chain of pipelines: CssResolverPipeline resolves the CSS (an element whose display
// is none is left out), HtmlPipeline turns it into elements with the processors of its tag factory, and
// PdfWriterPipeline adds them to the Document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml.css;
using iTextSharp.tool.xml.html;
using iTextSharp.tool.xml.html.table;
using iTextSharp.tool.xml.parser;
using iTextSharp.tool.xml.pipeline.css;
using iTextSharp.tool.xml.pipeline.end;
using iTextSharp.tool.xml.pipeline.html;

namespace iTextSharp.tool.xml
{
    public class Tag
    {
        public string Name;
        public Tag Parent;
        public IDictionary<string, string> Attributes = new Dictionary<string, string>();
        public IDictionary<string, string> CSS = new Dictionary<string, string>();
    }

    public interface IWorkerContext
    {
        HtmlPipelineContext HtmlContext { get; set; }
    }

    internal class WorkerContext : IWorkerContext
    {
        public HtmlPipelineContext HtmlContext { get; set; }
    }

    public interface IPipeline
    {
        void Open(IWorkerContext context, Tag tag);
        void Content(IWorkerContext context, Tag tag, string text);
        void Close(IWorkerContext context, Tag tag, IList<IElement> elements);
    }

    public abstract class AbstractPipeline : IPipeline
    {
        protected readonly IPipeline next;

        protected AbstractPipeline(IPipeline next)
        {
            this.next = next;
        }

        public virtual void Open(IWorkerContext context, Tag tag) { next.Open(context, tag); }

        public virtual void Content(IWorkerContext context, Tag tag, string text) { next.Content(context, tag, text); }

        public virtual void Close(IWorkerContext context, Tag tag, IList<IElement> elements) { next.Close(context, tag, elements); }
    }

    public class XMLWorker
    {
        internal readonly IPipeline pipeline;

        /// <summary>
        /// The parseHtml flag is ignored here; this stub's parser always reads the input as HTML
        /// and lowercases tag and attribute names.
        /// </summary>
        public XMLWorker(IPipeline pipeline, bool parseHtml)
        {
            this.pipeline = pipeline;
        }
    }

    public class XMLWorkerFontProvider
    {
        public const string DONTLOOKFORFONTS = "\ufffc";

        /// <summary>
        /// The path is ignored in this stub, so no fonts are registered, unlike XMLWorker's
        /// provider, which registers the fonts it finds there unless given DONTLOOKFORFONTS.
        /// </summary>
        public XMLWorkerFontProvider(string fontsPath)
        {
        }
    }

    public class XMLWorkerHelper
    {
        public static XMLWorkerHelper GetInstance()
        {
            return new XMLWorkerHelper();
        }

        /// <summary>
        /// The library's default CSS has many rules, such as sizes and margins for headings and
        /// lists, while this stub's only hides head, title, script and style.
        /// </summary>
        public CssFile GetDefaultCSS()
        {
            return CssFile.Parse("head, title, script, style { display: none; }");
        }

        public void ParseXHtml(PdfWriter writer, Document document, TextReader reader)
        {
            var cssFiles = new CssFilesImpl() { GetDefaultCSS() };
            var htmlContext = new HtmlPipelineContext(new CssAppliersImpl());
            htmlContext.SetTagFactory(Tags.GetHtmlTagProcessorFactory());
            var pipeline = new CssResolverPipeline(new StyleAttrCSSResolver(cssFiles), new HtmlPipeline(htmlContext, new PdfWriterPipeline(document, writer)));
            new XMLParser(new XMLWorker(pipeline, true), Encoding.UTF8).Parse(reader);
        }
    }
}

namespace iTextSharp.tool.xml.parser
{
    public class XMLParser
    {
        private readonly XMLWorker worker;

        public XMLParser(XMLWorker worker, Encoding encoding)
        {
            this.worker = worker;
        }

        public void Parse(TextReader reader)
        {
            var html = new HtmlDocument();
            html.LoadHtml(reader.ReadToEnd());
            var context = new WorkerContext();
            foreach (var node in html.DocumentNode.ChildNodes) Parse(node, null, context);
        }

        private void Parse(HtmlNode node, Tag parent, IWorkerContext context)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                var text = Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " ");
                if (parent != null && text.Trim().Length > 0) worker.pipeline.Content(context, parent, text);
            }
            else if (node.NodeType == HtmlNodeType.Element)
            {
                var tag = new Tag() { Name = node.Name.ToLowerInvariant(), Parent = parent };
                foreach (var attribute in node.Attributes) tag.Attributes[attribute.Name.ToLowerInvariant()] = HtmlEntity.DeEntitize(attribute.Value);
                worker.pipeline.Open(context, tag);
                foreach (var child in node.ChildNodes) Parse(child, tag, context);
                worker.pipeline.Close(context, tag, new List<IElement>());
            }
        }
    }
}

namespace iTextSharp.tool.xml.css
{
    public class CssFile
    {
        internal readonly List<KeyValuePair<string, Dictionary<string, string>>> rules = new List<KeyValuePair<string, Dictionary<string, string>>>();

        // Rules with tag, class and tag.class selectors; comments are dropped.
        internal static CssFile Parse(string css)
        {
            var file = new CssFile();
            foreach (Match rule in Regex.Matches(Regex.Replace(css, @"/\*.*?\*/", "", RegexOptions.Singleline), @"([^{}]+)\{([^{}]*)\}"))
                foreach (var selector in rule.Groups[1].Value.Split(','))
                    file.rules.Add(new KeyValuePair<string, Dictionary<string, string>>(selector.Trim().ToLowerInvariant(), Declarations(rule.Groups[2].Value)));
            return file;
        }

        internal static Dictionary<string, string> Declarations(string block)
        {
            return block.Split(';').Where(d => d.Contains(':')).ToDictionary(d => d.Split(':')[0].Trim().ToLowerInvariant(), d => d.Substring(d.IndexOf(':') + 1).Trim());
        }
    }

    public class CssFilesImpl : List<CssFile>
    {
    }

    public class StyleAttrCSSResolver
    {
        private readonly CssFilesImpl cssFiles;

        public StyleAttrCSSResolver(CssFilesImpl cssFiles)
        {
            this.cssFiles = cssFiles;
        }

        public void AddCss(string content, string charSet, bool isPersistent)
        {
            cssFiles.Add(CssFile.Parse(content));
        }

        // The tag's CSS: the matching rules in order, then its style attribute.
        public void ResolveStyles(Tag tag)
        {
            string classes, style;
            var selectors = new List<string>() { tag.Name };
            if (tag.Attributes.TryGetValue("class", out classes))
                foreach (var name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) selectors.AddRange(new[] { "." + name, tag.Name + "." + name });
            foreach (var rule in cssFiles.SelectMany(f => f.rules).Where(r => selectors.Contains(r.Key)))
                foreach (var declaration in rule.Value) tag.CSS[declaration.Key] = declaration.Value;
            if (tag.Attributes.TryGetValue("style", out style))
                foreach (var declaration in CssFile.Declarations(style)) tag.CSS[declaration.Key] = declaration.Value;
        }
    }
}

namespace iTextSharp.tool.xml.html
{
    public static class HTML
    {
        public static class Attribute
        {
            public const string SRC = "src";
        }
    }

    public interface CssAppliers
    {
        IElement Apply(IElement element, Tag tag, HtmlPipelineContext context);
    }

    // The stand-in applies no CSS to the elements.
    public class CssAppliersImpl : CssAppliers
    {
        public CssAppliersImpl()
        {
        }

        public CssAppliersImpl(XMLWorkerFontProvider fontProvider)
        {
        }

        public IElement Apply(IElement element, Tag tag, HtmlPipelineContext context)
        {
            return element;
        }
    }

    // A tag processor turns the content of its tag into elements; the base one hands the content on.
    public abstract class AbstractTagProcessor
    {
        internal CssAppliers cssAppliers;

        public virtual IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            return currentContent;
        }

        public HtmlPipelineContext GetHtmlPipelineContext(IWorkerContext ctx)
        {
            return ctx.HtmlContext;
        }

        public CssAppliers GetCssAppliers()
        {
            return cssAppliers;
        }
    }

    // Block tags: inline content (chunks and phrases) is gathered into paragraphs; blocks and tables stand apart.
    public class Div : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            var list = new List<IElement>();
            Paragraph paragraph = null;
            foreach (var element in currentContent)
            {
                if (element is Chunk || (element is Phrase && !(element is Paragraph)))
                {
                    if (paragraph == null) list.Add(paragraph = new Paragraph());
                    paragraph.Add(element);
                }
                else
                {
                    list.Add(element);
                    paragraph = null;
                }
            }
            return list;
        }
    }

    public class Break : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            return new List<IElement>() { new Chunk("\n") };
        }
    }

    // An image whose src names a file.
    public class Image : AbstractTagProcessor
    {
        /// <summary>
        /// A src that does not name an existing file gives no element in this stub, while
        /// XMLWorker's image processor also loads images from URLs.
        /// </summary>
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            string src;
            var list = new List<IElement>();
            if (tag.Attributes.TryGetValue(HTML.Attribute.SRC, out src) && File.Exists(src))
                list.Add(new Chunk(iTextSharp.text.Image.GetInstance(File.ReadAllBytes(src)), 0, 0, true));
            return list;
        }
    }

    public class DefaultTagProcessorFactory
    {
        private readonly Dictionary<string, AbstractTagProcessor> processors = new Dictionary<string, AbstractTagProcessor>();

        public void AddProcessor(string tag, AbstractTagProcessor processor)
        {
            processors[tag] = processor;
        }

        public void RemoveProcessor(string tag)
        {
            processors.Remove(tag);
        }

        internal AbstractTagProcessor GetProcessor(string tag)
        {
            AbstractTagProcessor processor;
            return processors.TryGetValue(tag, out processor) ? processor : null;
        }
    }

    // Tags without a processor (inline ones such as span, b or i, and thead or tbody) hand their content on.
    public static class Tags
    {
        /// <summary>
        /// XMLWorker's factory also has processors for inline tags such as span, a, b and i, which
        /// style their text, where this stub lets them pass their content through unchanged. The
        /// test casts the result because the library returns an interface.
        /// </summary>
        public static DefaultTagProcessorFactory GetHtmlTagProcessorFactory()
        {
            var factory = new DefaultTagProcessorFactory();
            foreach (var tag in "html body div p h1 h2 h3 h4 h5 h6 ul ol li pre blockquote center header footer section".Split(' ')) factory.AddProcessor(tag, new Div());
            factory.AddProcessor("br", new Break());
            factory.AddProcessor("img", new Image());
            factory.AddProcessor("table", new Table());
            factory.AddProcessor("tr", new TableRow());
            factory.AddProcessor("td", new TableData());
            factory.AddProcessor("th", new TableData());
            return factory;
        }
    }
}

namespace iTextSharp.tool.xml.html.table
{
    public class TableData : Div
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            var cell = new PdfPCell();
            cell.Column.CompositeElements.AddRange(base.End(ctx, tag, currentContent));
            return new List<IElement>() { cell };
        }
    }

    public class TableRow : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            return new List<IElement>() { new PdfPRow(currentContent.OfType<PdfPCell>().ToArray()) };
        }
    }

    // A PdfPTable with a PdfPRow for each tr, header rows first.
    public class Table : AbstractTagProcessor
    {
        public override IList<IElement> End(IWorkerContext ctx, Tag tag, IList<IElement> currentContent)
        {
            return new List<IElement>() { new PdfPTable(currentContent.OfType<PdfPRow>()) };
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.html
{
    public class HtmlPipelineContext
    {
        internal readonly CssAppliers cssAppliers;
        internal DefaultTagProcessorFactory tagFactory;

        public HtmlPipelineContext(CssAppliers cssAppliers)
        {
            this.cssAppliers = cssAppliers;
        }

        public void SetTagFactory(DefaultTagProcessorFactory tagFactory)
        {
            this.tagFactory = tagFactory;
        }
    }

    // Each tag's content is gathered until it closes, then handed to its processor; what the outermost
    // tags give goes on to the next pipeline.
    public class HtmlPipeline : AbstractPipeline
    {
        private readonly HtmlPipelineContext htmlContext;
        private readonly Stack<List<IElement>> contents = new Stack<List<IElement>>();

        public HtmlPipeline(HtmlPipelineContext htmlContext, IPipeline next) : base(next)
        {
            this.htmlContext = htmlContext;
        }

        public override void Open(IWorkerContext context, Tag tag)
        {
            context.HtmlContext = htmlContext;
            contents.Push(new List<IElement>());
        }

        public override void Content(IWorkerContext context, Tag tag, string text)
        {
            contents.Peek().Add(new Chunk(text));
        }

        public override void Close(IWorkerContext context, Tag tag, IList<IElement> elements)
        {
            IList<IElement> content = contents.Pop();
            var processor = htmlContext.tagFactory.GetProcessor(tag.Name);
            if (processor != null)
            {
                processor.cssAppliers = htmlContext.cssAppliers;
                content = processor.End(context, tag, content);
            }
            if (contents.Count > 0) contents.Peek().AddRange(content);
            else base.Close(context, tag, content);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.css
{
    public class CssResolverPipeline : AbstractPipeline
    {
        private readonly StyleAttrCSSResolver resolver;

        public CssResolverPipeline(StyleAttrCSSResolver resolver, IPipeline next) : base(next)
        {
            this.resolver = resolver;
        }

        private static bool Hidden(Tag tag)
        {
            string display;
            return tag.CSS.TryGetValue("display", out display) && display == "none";
        }

        public override void Open(IWorkerContext context, Tag tag)
        {
            resolver.ResolveStyles(tag);
            if (tag.Parent != null && Hidden(tag.Parent)) tag.CSS["display"] = "none";
            if (!Hidden(tag)) base.Open(context, tag);
        }

        // A style element's text is added to the CSS.
        public override void Content(IWorkerContext context, Tag tag, string text)
        {
            if (tag.Name == "style") resolver.AddCss(text, "utf-8", false);
            else if (!Hidden(tag)) base.Content(context, tag, text);
        }

        public override void Close(IWorkerContext context, Tag tag, IList<IElement> elements)
        {
            if (!Hidden(tag)) base.Close(context, tag, elements);
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.end
{
    public class PdfWriterPipeline : AbstractPipeline
    {
        private readonly Document document;

        public PdfWriterPipeline(Document document, PdfWriter writer) : base(null)
        {
            this.document = document;
        }

        public override void Close(IWorkerContext context, Tag tag, IList<IElement> elements)
        {
            foreach (var element in elements) document.Add(element);
        }
    }
}
