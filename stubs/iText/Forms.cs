// Part of the iText stand-in (see Kernel.cs): the document's form and its fields.
using System.Collections.Generic;
using Sharp = PdfSharp.Pdf;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        readonly Sharp.PdfDictionary _form;

        internal PdfAcroForm(Sharp.PdfDictionary form) { _form = form; }

        /// <summary>The field of that full name, or null.</summary>
        public Fields.PdfFormField GetField(string name) => GetAllFormFields().TryGetValue(name, out var field) ? field : null;

        /// <summary>Every field by its full name (its parents' names joined with dots), read afresh from /Fields.</summary>
        public IDictionary<string, Fields.PdfFormField> GetAllFormFields()
        {
            var fields = new Dictionary<string, Fields.PdfFormField>();
            Collect(_form.Elements.GetArray("/Fields"), null, fields);
            return fields;
        }

        void Collect(Sharp.PdfArray array, string parentName, Dictionary<string, Fields.PdfFormField> fields)
        {
            for (int i = 0; i < (array?.Elements.Count ?? 0); i++)
            {
                Sharp.PdfDictionary field = array.Elements.GetDictionary(i);
                // A kid without a name is a widget of its parent, not a field.
                if (field == null || !field.Elements.ContainsKey("/T")) continue;
                string name = parentName == null ? field.Elements.GetString("/T") : parentName + "." + field.Elements.GetString("/T");
                fields[name] = new Fields.PdfFormField(field, _form);
                Collect(field.Elements.GetArray("/Kids"), name, fields);
            }
        }
    }
}

namespace iText.Forms.Fields
{
    public class PdfFormCreator
    {
        /// <summary>With createIfNotExist, a document without a form gets an /AcroForm with an empty /Fields array.</summary>
        public static PdfAcroForm GetAcroForm(Kernel.Pdf.PdfDocument document, bool createIfNotExist)
        {
            Sharp.PdfDocument pdf = document.Document;
            Sharp.PdfDictionary form = pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            if (form == null)
            {
                if (!createIfNotExist) return null;
                form = new Sharp.PdfDictionary(pdf);
                form.Elements["/Fields"] = new Sharp.PdfArray(pdf);
                pdf.Internals.AddObject(form);
                pdf.Internals.Catalog.Elements.SetReference("/AcroForm", form);
            }
            return new PdfAcroForm(form);
        }
    }

    public class PdfFormField
    {
        readonly Sharp.PdfDictionary _field, _form;

        internal PdfFormField(Sharp.PdfDictionary field, Sharp.PdfDictionary form)
        {
            _field = field;
            _form = form;
        }

        public PdfFormField SetValue(string value) => SetValue(value, true);

        /// <summary>
        /// A check box takes the name of a state: its on-state turns it on (/V and /AS). A text field
        /// takes the value as /V, and the form asks viewers to draw it (/NeedAppearances), since
        /// PDFsharp's own drawing of field text needs a font resolver.
        /// </summary>
        public PdfFormField SetValue(string value, bool generateAppearance)
        {
            if (FieldType() == "/Btn")
            {
                _field.Elements.SetName("/V", "/" + value);
                foreach (Sharp.PdfDictionary widget in Widgets())
                {
                    Sharp.PdfDictionary states = widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                    widget.Elements.SetName("/AS", states == null || states.Elements.ContainsKey("/" + value) ? "/" + value : "/Off");
                }
            }
            else
            {
                _field.Elements["/V"] = new Sharp.PdfString(value, Sharp.PdfStringEncoding.Unicode);
                _form.Elements.SetBoolean("/NeedAppearances", true);
            }
            return this;
        }

        /// <summary>The field type, which a field may take from its parents.</summary>
        string FieldType()
        {
            for (Sharp.PdfDictionary field = _field; field != null; field = field.Elements.GetDictionary("/Parent"))
                if (field.Elements.ContainsKey("/FT")) return field.Elements.GetName("/FT");
            return null;
        }

        /// <summary>The field's kids that have no name of their own, or else the field itself.</summary>
        IEnumerable<Sharp.PdfDictionary> Widgets()
        {
            Sharp.PdfArray kids = _field.Elements.GetArray("/Kids");
            bool any = false;
            for (int i = 0; i < (kids?.Elements.Count ?? 0); i++)
            {
                Sharp.PdfDictionary kid = kids.Elements.GetDictionary(i);
                if (kid != null && !kid.Elements.ContainsKey("/T"))
                {
                    any = true;
                    yield return kid;
                }
            }
            if (!any) yield return _field;
        }
    }
}
