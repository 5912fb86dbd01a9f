// Stands in for Microsoft Word, its Office core and Extensibility interop assemblies, which can't be had
// here: a plain document model with only the members that WordEquationTools and WordHost call.
// Text follows Word's conventions: \r ends a paragraph, \f is a section break, a field is
// \x13 code \x14 result \x15, an inline shape is \x01. MathType stands in as the macro that Run knows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Extensibility {
    public enum ext_ConnectMode { ext_cm_Startup = 1 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0 }
    public interface IDTExtensibility2 {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core {
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonControl { string Id { get; } }
}

namespace Microsoft.Office.Interop.Word {
    public enum WdProtectionType { wdNoProtection = -1 }
    public enum WdStoryType { wdMainTextStory = 1, wdFootnotesStory = 2 }
    public enum WdInformation { wdWithInTable = 12, wdInContentControl = 46 }
    public enum WdFieldType { wdFieldEmpty = -1, wdFieldSequence = 12 }
    public enum WdFindWrap { wdFindStop = 0 }
    public enum WdBreakType { wdSectionBreakContinuous = 3 }
    public enum WdInlineShapeType { wdInlineShapeEmbeddedOLEObject = 1, wdInlineShapePicture = 3 }

    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);
    public interface ApplicationEvents4_Event {
        event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
    }

    public sealed class Application : ApplicationEvents4_Event {
        const string MathTypeTemplate = "MathType Commands 2016.dotm", MathTypeInline = "MTCommand_InsertInlineEqn";
        public readonly List<Document> Documents = new List<Document>();
        public readonly List<AddIn> AddIns = new List<AddIn>();
        public readonly Window ActiveWindow = new Window();
        /// <summary>
        /// Real Word returns the document in the active window and raises a COMException when no
        /// document is open. This stub returns the last document constructed, and with none, Last
        /// throws InvalidOperationException.
        /// </summary>
        public Document ActiveDocument { get { return Documents.Last(); } }
        public Selection Selection { get; private set; }
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;

        // MathType's inline command: replaces the selection with an Equation.DSMT4 object.
        public object Run(string MacroName) {
            if (MacroName != "'" + MathTypeTemplate + "'!" + MathTypeInline ||
                !AddIns.Any(a => a.Installed && String.Equals(a.Name, MathTypeTemplate, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("无法运行宏 " + MacroName);
            Range at = Selection.Range;
            at.Doc.Replace(at.Start, at.End, "\x01", null, new InlineShape { Type = WdInlineShapeType.wdInlineShapeEmbeddedOLEObject,
                OLEFormat = new OLEFormat { ProgID = "Equation.DSMT4" }, Width = 72, Height = 18,
                LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue });
            Select(at.Doc, at.Start + 1, at.Start + 1);
            return null;
        }
        internal void Select(Document doc, int start, int end) {
            Selection = new Selection(new Range(doc, start, end));
            if (WindowSelectionChange != null) WindowSelectionChange(Selection);
        }
        internal bool BeforeSave(Document doc) {
            bool ui = false, cancel = false;
            if (DocumentBeforeSave != null) DocumentBeforeSave(doc, ref ui, ref cancel);
            return !cancel;
        }
    }

    public sealed class Window { public int Hwnd { get; set; } }
    public sealed class AddIn { public string Name { get; set; } public bool Installed { get; set; } }
    public sealed class Selection { internal Selection(Range range) { Range = range; } public Range Range { get; private set; } }

    public sealed class Document {
        internal readonly Application App;
        internal string Text = "";
        internal readonly List<int> Columns = new List<int> { 1 };     // one a section
        internal readonly List<InlineShape> Shapes = new List<InlineShape>();  // one a \x01
        internal readonly List<bool> Locks = new List<bool>();        // one a field
        internal readonly List<float> Sizes = new List<float>();      // one a character
        public Document(Application app, string text) {
            App = app;
            Replace(0, 0, text.EndsWith("\r") ? text : text + "\r", null, null);
            app.Documents.Add(this); app.Select(this, 0, 0); Saved = true;
        }
        public bool ReadOnly { get; set; }
        public bool Saved { get; set; }
        /// <summary>
        /// Always reports no protection, where real Word reports whatever protection the document
        /// has.
        /// </summary>
        public WdProtectionType ProtectionType { get { return WdProtectionType.wdNoProtection; } }
        public Range Content { get { return new Range(this, 0, Text.Length); } }
        public Range Range(int Start, int End) { return new Range(this, Math.Max(0, Start), Math.Min(Text.Length, End)); }
        /// <summary>
        /// Real Save writes the document to its file. This stub writes nothing: it only raises
        /// DocumentBeforeSave and marks the document saved unless a handler sets Cancel.
        /// </summary>
        public void Save() { if (App.BeforeSave(this)) Saved = true; }

        internal void Replace(int start, int end, string value, float[] sizes, InlineShape shape) {
            string old = Text.Substring(start, end - start);
            Splice(Columns, '\f', start, old, value, k => Columns[k]);
            Splice(Shapes, '\x01', start, old, value, k => shape ?? new InlineShape { Type = WdInlineShapeType.wdInlineShapePicture });
            Splice(Locks, '\x13', start, old, value, k => false);
            Sizes.RemoveRange(start, old.Length);
            Sizes.InsertRange(start, sizes ?? Enumerable.Repeat(12f, value.Length));
            Text = Text.Remove(start, old.Length).Insert(start, value);
            Saved = false;
        }
        void Splice<T>(List<T> list, char mark, int start, string old, string value, Func<int, T> make) {
            int k = Count(mark, 0, start);
            list.RemoveRange(k, old.Count(c => c == mark));
            list.InsertRange(k, value.Where(c => c == mark).Select(c => make(k)).ToList());
        }
        internal int Count(char mark, int start, int end) {
            int n = 0;
            for (int i = start; i < end; i++) if (Text[i] == mark) n++;
            return n;
        }
        internal int Boundary(int position, int step, string marks) {
            while (position >= 0 && position < Text.Length && marks.IndexOf(Text[position]) < 0) position += step;
            return position;
        }
    }

    public sealed class Collection<T> : IEnumerable<T> {
        readonly List<T> items;
        internal Collection(IEnumerable<T> items) { this.items = items.ToList(); }
        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index - 1]; } }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public sealed class Range {
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal readonly Document Doc;
        internal Range(Document doc, int start, int end) { Doc = doc; Start = start; End = end; }
        public int Start { get; internal set; }
        public int End { get; internal set; }
        public string Text {
            get { return Doc.Text.Substring(Start, End - Start); }
            set { Doc.Replace(Start, End, value, null, null); End = Start + value.Length; }
        }
        public Range Duplicate { get { return new Range(Doc, Start, End); } }
        // The model's text is the body; a range placed in another story says so here.
        public WdStoryType StoryType { get; set; } = WdStoryType.wdMainTextStory;
        // The model has no content controls; a table cell is one paragraph ended by \x07, its end-of-cell mark.
        public Dictionary<WdInformation, object> Information {
            get {
                int mark = Doc.Boundary(Start, 1, "\r\f\x07");
                bool inTable = mark < Doc.Text.Length && Doc.Text[mark] == '\x07';
                return new Dictionary<WdInformation, object> { { WdInformation.wdWithInTable, inTable }, { WdInformation.wdInContentControl, false } };
            }
        }
        public Font Font { get { return new Font(this); } }
        public Find Find { get { return new Find(this); } }
        public Collection<Paragraph> Paragraphs {
            get {
                var list = new List<Paragraph>();
                for (int at = Start; at < Math.Max(End, Start + 1) && at < Doc.Text.Length; at = list.Last().Range.End)
                    list.Add(new Paragraph(new Range(Doc, Doc.Boundary(at - 1, -1, "\r\f") + 1, Doc.Boundary(at, 1, "\r\f") + 1)));
                return new Collection<Paragraph>(list);
            }
        }
        public Collection<Section> Sections {
            get {
                int first = Doc.Count('\f', 0, Start), last = Doc.Count('\f', 0, Math.Max(Start, End - 1));
                return new Collection<Section>(Enumerable.Range(first, last - first + 1).Select(k => new Section(Doc, k)));
            }
        }
        public Collection<Field> Fields {
            get { return new Collection<Field>(Marks('\x13').Select(i => new Field(Doc, Doc.Count('\x13', 0, i)))); }
        }
        public Collection<InlineShape> InlineShapes {
            get { return new Collection<InlineShape>(Marks('\x01').Select(i => Doc.Shapes[Doc.Count('\x01', 0, i)])); }
        }
        IEnumerable<int> Marks(char mark) { return Enumerable.Range(Start, End - Start).Where(i => Doc.Text[i] == mark); }

        public void Select() { Doc.App.Select(Doc, Start, End); }
        /// <summary>
        /// The Type argument is ignored and the range is replaced by a section break mark whatever
        /// break is asked for, where real Word inserts the kind of break given.
        /// </summary>
        public void InsertBreak(ref object Type) { Text = "\f"; }

        // Reads a flat-OPC package: paragraphs, text runs with their size, tabs, simple fields and
        // Office Math in its linear form: (a)/(b), √(n&x), x_(i)^(2).
        public void InsertXML(string XML) {
            var text = new StringBuilder();
            var sizes = new List<float>();
            bool first = true;
            foreach (XElement paragraph in XDocument.Parse(XML).Descendants(W + "body").Elements(W + "p")) {
                if (!first) { text.Append('\r'); sizes.Add(12); }
                first = false;
                Render(paragraph, text, sizes);
            }
            Doc.Replace(Start, End, text.ToString(), sizes.ToArray(), null);
            End = Start + text.Length;
        }
        static void Render(XElement e, StringBuilder text, List<float> sizes) {
            string name = e.Name.LocalName;
            XElement sz = (name == "t" ? e.Parent : e).Descendants(W + "sz").FirstOrDefault();
            float size = sz == null ? 12 : float.Parse(sz.Attribute(W + "val").Value, CultureInfo.InvariantCulture) / 2;
            Action<string> add = s => { text.Append(s); sizes.AddRange(Enumerable.Repeat(size, s.Length)); };
            if (name == "t") { add(e.Value); return; }
            if (name == "ptab") { add("\t"); return; }
            string open = name == "fldSimple" ? "\x13" + e.Attribute(W + "instr").Value + "\x14" : name == "rad" ? "√(" :
                name == "num" ? "(" : name == "den" ? "/(" : name == "sub" ? "_(" : name == "sup" ? "^(" : "";
            add(open);
            int mark = text.Length;
            foreach (XElement child in e.Elements()) Render(child, text, sizes);
            add(name == "fldSimple" ? "\x15" : open.EndsWith("(") ? ")" : name == "deg" && text.Length > mark ? "&" : "");
        }
    }

    public sealed class Font {
        readonly Range range;
        internal Font(Range range) { this.range = range; }
        // The size of the range, or 9999999 (wdUndefined) where it is mixed.
        public float Size {
            get {
                var sizes = range.Doc.Sizes.Skip(range.Start).Take(range.End - range.Start).Distinct().ToList();
                return sizes.Count == 1 ? sizes[0] : 9999999;
            }
        }
    }

    public sealed class Find {
        readonly Range range;
        internal Find(Range range) { this.range = range; }
        /// <summary>
        /// Only FindText and MatchCase are read, and here they must be a string and a bool.
        /// Wildcards, whole words, direction, wrap, formatting and replacement are ignored, unlike
        /// real Word.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl) {
            string needle = (string)FindText;
            int found = range.Doc.Text.IndexOf(needle, range.Start, range.End - range.Start,
                (bool)MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            if (found < 0) return false;
            range.Start = found; range.End = found + needle.Length;
            return true;
        }
    }

    public sealed class Paragraph { internal Paragraph(Range range) { Range = range; } public Range Range { get; private set; } }

    public sealed class Section {
        internal Section(Document doc, int index) { PageSetup = new PageSetup { TextColumns = new TextColumns(doc, index) }; }
        public PageSetup PageSetup { get; private set; }
    }
    public sealed class PageSetup { public TextColumns TextColumns { get; internal set; } }
    public sealed class TextColumns {
        readonly Document doc;
        readonly int section;
        internal TextColumns(Document doc, int section) { this.doc = doc; this.section = section; }
        public int Count { get { return doc.Columns[section]; } }
        public void SetCount(int NumColumns) { doc.Columns[section] = NumColumns; doc.Saved = false; }
    }

    // A field is known by its place among the document's fields, so that it outlives edits before it.
    public sealed class Field {
        readonly Document doc;
        readonly int index;
        internal Field(Document doc, int index) { this.doc = doc; this.index = index; }
        int[] Bounds() {
            int start = -1;
            for (int n = -1; n < index; ) if (doc.Text[++start] == '\x13') n++;
            int depth = 0, separator = -1, end = start;
            for (; end < doc.Text.Length - 1; end++) {
                char c = doc.Text[end];
                if (c == '\x13') depth++;
                else if (c == '\x14' && depth == 1 && separator < 0) separator = end;
                else if (c == '\x15' && --depth == 0) break;
            }
            return new[] { start, separator < 0 ? end : separator, end };
        }
        public Range Code { get { int[] b = Bounds(); return new Range(doc, b[0] + 1, b[1]); } }
        public Range Result { get { int[] b = Bounds(); return new Range(doc, Math.Min(b[1] + 1, b[2]), b[2]); } }
        public WdFieldType Type {
            // Only codes starting with SEQ get a type; every other field reports wdFieldEmpty,
            // where real Word gives each field its own type.
            get { return Code.Text.TrimStart().StartsWith("SEQ ", StringComparison.OrdinalIgnoreCase) ? WdFieldType.wdFieldSequence : WdFieldType.wdFieldEmpty; }
        }
        public bool Locked { get { return doc.Locks[index]; } set { doc.Locks[index] = value; } }
    }

    public sealed class InlineShape {
        public WdInlineShapeType Type { get; internal set; }
        public OLEFormat OLEFormat { get; internal set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public Microsoft.Office.Core.MsoTriState LockAspectRatio { get; set; }
    }
    public sealed class OLEFormat { public string ProgID { get; internal set; } }
}
