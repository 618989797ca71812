// Stand-in for iText 8 (iText.Kernel, iText.Forms), which no registry serves here. It hands on to
// PDFsharp 6.2.4 and holds only the members that CPRFactory's Recorder calls. The wrappers work on
// the document's own PDFsharp objects, so what is changed through them is what is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.IO;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf
{
    public class PdfReader
    {
        internal readonly string FileName;

        /// <summary>
        /// The file is neither opened nor checked here, so a missing file throws only when
        /// PdfDocument opens it; iText's PdfReader opens the file in its constructor.
        /// </summary>
        public PdfReader(string filename) { FileName = filename; }
    }

    public class PdfWriter
    {
        internal readonly Stream Stream;

        /// <summary>The file is made at once, as iText's writer makes it.</summary>
        public PdfWriter(string filename) { Stream = new FileStream(filename, FileMode.Create, FileAccess.Write); }
    }

    /// <summary>Reads the source, and writes the destination when closed.</summary>
    public class PdfDocument : IDisposable
    {
        internal readonly Sharp.PdfDocument Document;
        readonly PdfWriter _writer;
        bool _closed;

        public PdfDocument(PdfReader reader, PdfWriter writer)
        {
            Document = PdfSharp.Pdf.IO.PdfReader.Open(reader.FileName, PdfDocumentOpenMode.Modify);
            _writer = writer;
        }

        public PdfCatalog GetCatalog() => new PdfCatalog(Document.Internals.Catalog);
        public int GetNumberOfPages() => Document.PageCount;
        public PdfPage GetPage(int pageNumber) => new PdfPage(Document.Pages[pageNumber - 1]);

        /// <summary>A second call does nothing.</summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            Document.Save(_writer.Stream, true);
        }

        public void Dispose() => Close();
    }

    public class PdfCatalog
    {
        readonly Sharp.Advanced.PdfCatalog _catalog;

        internal PdfCatalog(Sharp.Advanced.PdfCatalog catalog) { _catalog = catalog; }

        public PdfDictionary GetPdfObject() => new PdfDictionary(_catalog);

        public PdfCatalog SetOpenAction(Action.PdfAction action)
        {
            _catalog.Elements["/OpenAction"] = action.Dictionary;
            return this;
        }
    }

    public class PdfPage
    {
        readonly Sharp.PdfPage _page;

        internal PdfPage(Sharp.PdfPage page) { _page = page; }

        public IList<Annot.PdfAnnotation> GetAnnotations()
        {
            Sharp.PdfArray annotations = _page.Elements.GetArray("/Annots");
            return Enumerable.Range(0, annotations?.Elements.Count ?? 0)
                .Select(i => new Annot.PdfAnnotation(annotations.Elements.GetDictionary(i))).ToList();
        }
    }

    public class PdfObject
    {
        internal readonly Sharp.PdfItem Item;

        internal PdfObject(Sharp.PdfItem item) { Item = item; }
    }

    public class PdfDictionary : PdfObject
    {
        internal PdfDictionary(Sharp.PdfDictionary dictionary) : base(dictionary) { }

        Sharp.PdfDictionary.DictionaryElements Elements => ((Sharp.PdfDictionary)Item).Elements;

        public PdfDictionary GetAsDictionary(PdfName key)
        {
            Sharp.PdfDictionary value = Elements.GetDictionary(key.Name);
            return value == null ? null : new PdfDictionary(value);
        }

        public PdfArray GetAsArray(PdfName key)
        {
            Sharp.PdfArray value = Elements.GetArray(key.Name);
            return value == null ? null : new PdfArray(value);
        }
    }

    public class PdfArray : PdfObject
    {
        internal PdfArray(Sharp.PdfArray array) : base(array) { }

        /// <summary>An indirect object goes in by its reference, so that the array shares it.</summary>
        public void Add(PdfObject pdfObject) =>
            ((Sharp.PdfArray)Item).Elements.Add(pdfObject.Item is Sharp.PdfObject shared && shared.IsIndirect ? shared.Reference : pdfObject.Item);
    }

    /// <summary>
    /// Only AcroForm and Fields exist here, and the constructor is private, whereas iText's PdfName
    /// has many constants and lets any name be made.
    /// </summary>
    public class PdfName : PdfObject
    {
        public static readonly PdfName AcroForm = new PdfName("/AcroForm");
        public static readonly PdfName Fields = new PdfName("/Fields");

        PdfName(string name) : base(new Sharp.PdfName(name)) { }

        internal string Name => ((Sharp.PdfName)Item).Value;
    }
}

namespace iText.Kernel.Pdf.Annot
{
    public class PdfAnnotation
    {
        readonly Sharp.PdfDictionary _annotation;

        internal PdfAnnotation(Sharp.PdfDictionary annotation) { _annotation = annotation; }

        public PdfDictionary GetPdfObject() => new PdfDictionary(_annotation);
    }
}

namespace iText.Kernel.Pdf.Action
{
    public class PdfAction
    {
        internal readonly Sharp.PdfDictionary Dictionary = new Sharp.PdfDictionary();

        public static PdfAction CreateJavaScript(string javaScript)
        {
            var action = new PdfAction();
            action.Dictionary.Elements.SetName("/S", "/JavaScript");
            action.Dictionary.Elements.SetString("/JS", javaScript);
            return action;
        }
    }
}

namespace iText.Kernel.Events
{
    /// <summary>A plain event object.</summary>
    public class PdfDocumentEvent
    {
        public PdfDocumentEvent(string type, Pdf.PdfDocument document)
        {
            Type = type;
            Document = document;
        }

        public string Type { get; }
        public Pdf.PdfDocument Document { get; }
    }
}
