/*
 * A Word COM add-in that adds a ribbon tab with two buttons: one inserts a numbered display
 * equation and the other renumbers this add-in's equations. InsertEquation checks the cursor with
 * Equation.ValidateSelection, asks EquationDialog for settings, and may then call Equation.Insert.
 * Insert puts a GUID placeholder in a paragraph of its own, finds it again, and replaces it
 * through InsertXML with a package built by BuildFragment. That paragraph holds a centered
 * equation (an Office Math tree from XmlMath.FromLatex, or a placeholder for the MathTypeEditor
 * command) and a right-aligned SEQ field. Equation.UpdateNumbers rewrites those field results
 * before each save and one second after selection changes stop, with the updating flag preventing
 * overlapping runs.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Word = Microsoft.Office.Interop.Word;
using CI = System.Globalization.CultureInfo;
using Globalization = System.Globalization;

namespace WordEquationTools {
    [ComVisible(true), Guid("846B61EB-DF9D-4E60-BDB9-4D57AF1B4E18"),
     ProgId("WordEquationTools.Connect"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed partial class Connect : Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility {
        /// <summary>
        /// Set by OnConnection and cleared by OnDisconnection; every handler checks it for null
        /// before using Word.
        /// </summary>
        Word.Application word;
        /// <summary>
        /// Non-null only while the handlers are attached, so AttachEvents can be called from both
        /// OnConnection and OnStartupComplete without subscribing twice.
        /// </summary>
        Word.ApplicationEvents4_Event events;
        /// <summary>
        /// One-second debounce timer for renumbering after selection changes; it is created in
        /// AttachEvents and disposed in DetachEvents.
        /// </summary>
        Timer numberRefresh;
        /// <summary>
        /// True while a renumbering pass runs, so save and timer handlers do not start a second
        /// pass inside the first.
        /// </summary>
        bool updating;
        /// <summary>
        /// The size, pattern and editor last confirmed in the dialog, remembered for the whole
        /// session and passed back as its defaults next time.
        /// </summary>
        decimal size = 12;
        string pattern = "({n})";
        Editor editor = Editor.Word;
        public void OnConnection(object application, Extensibility.ext_ConnectMode mode,
            object addIn, ref Array custom) { word = (Word.Application)application; AttachEvents(); }
        public void OnDisconnection(Extensibility.ext_DisconnectMode mode, ref Array custom) {
            DetachEvents(); word = null;
        }
        public void OnAddInsUpdate(ref Array custom) { }
        /// <summary>
        /// Attaches again in case OnConnection ran before Word was ready; AttachEvents returns at
        /// once if handlers already exist.
        /// </summary>
        public void OnStartupComplete(ref Array custom) { if (word != null) AttachEvents(); }
        public void OnBeginShutdown(ref Array custom) { DetachEvents(); }

        /// <summary>
        /// Returns ribbon XML only for the document ribbon and null for other ribbon IDs; each
        /// onAction value must match a public method name here (InsertEquation, RefreshNumbers).
        /// </summary>
        public string GetCustomUI(string ribbonId) {
            if (ribbonId != "Microsoft.Word.Document") return null;
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">\n  <ribbon><tabs><tab id=\"wfeTab\" label=\"公式排版\">\n    <group id=\"wfeGroup\" label=\"带编号公式\">\n      <button id=\"wfeInsert\" label=\"插入公式\" size=\"large\"\n        imageMso=\"EquationInsertNew\" onAction=\"InsertEquation\"\n        screentip=\"插入 Word 或 MathType 公式\" supertip=\"设置栏数、字号和自动编号格式。\"/>\n      <button id=\"wfeUpdate\" label=\"更新公式编号\" imageMso=\"RefreshAll\"\n        onAction=\"RefreshNumbers\" screentip=\"更新本文档中由此插件插入的公式编号\"/>\n    </group>\n  </tab></tabs></ribbon>\n</customUI>";
        }

        public void InsertEquation(Microsoft.Office.Core.IRibbonControl control) {
            try {
                Word.Document doc = ActiveDocument();
                // Duplicate gives an independent range, so the saved cursor position does not
                // follow later changes to the selection.
                Word.Range location = word.Selection.Range.Duplicate;
                // Throws InputException before the dialog opens when the document or cursor
                // position is unsuitable; target is the cursor's whole paragraph.
                Word.Range target = Equation.ValidateSelection(doc, location);
                EquationOptions options = null;
                using (var dlg = new EquationDialog(word, doc, location, size, editor, pattern,
                    target.Sections[1].PageSetup.TextColumns.Count)) {
                    // Settings are remembered only on OK; a cancelled dialog leaves the earlier
                    // defaults in place.
                    if (dlg.ShowFor(Owner()) == DialogResult.OK) {
                        size = dlg.LastSize; editor = dlg.LastEditor; pattern = dlg.LastPattern;
                        options = dlg.PendingMathType;
                    }
                }
                // Equation.Insert runs here only when the dialog returned OK with non-null
                // PendingMathType options.
                if (options != null) Equation.Insert(word, doc, location, options, null);
            } catch (InputException ex) { ShowMessage(ex.Message); }
            catch (COMException) { ShowMessage("Word 当前无法插入公式。请在正文中重新定位光标后再试。"); }
            catch (InvalidOperationException) { ShowMessage("未能创建公式段落。请移到一个空白正文段落后重试。"); }
        }

        public void RefreshNumbers(Microsoft.Office.Core.IRibbonControl control) {
            try {
                // The count includes locked fields and fields whose text was already correct, so
                // it counts the equations checked, not the fields changed.
                int count = Equation.UpdateNumbers(ActiveDocument());
                MessageBox.Show(Owner(), "已检查 " + count + " 个插件公式编号。", "公式排版",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (InputException ex) { ShowMessage(ex.Message); }
            catch (COMException) { ShowMessage("Word 当前无法刷新公式编号。"); }
        }

        Word.Document ActiveDocument() {
            // Turns "no document open" into a user message instead of a COM error from
            // ActiveDocument.
            if (word == null || word.Documents.Count == 0) throw new InputException("请先打开一个可编辑的 Word 文档。");
            return word.ActiveDocument;
        }
        /// <summary>
        /// Wraps the active Word window's handle so dialogs and message boxes are modal to it; a
        /// zero handle is used when Word is gone.
        /// </summary>
        WordWindow Owner() { return new WordWindow(word == null ? IntPtr.Zero : new IntPtr(word.ActiveWindow.Hwnd)); }
        void ShowMessage(string text) {
            // Owner reads word.ActiveWindow, so it is used only while a document is open;
            // otherwise the message box has no owner.
            IWin32Window owner = (word != null && word.Documents.Count > 0) ? Owner() : null;
            MessageBox.Show(owner, text, "公式排版", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        void AttachEvents() {
            if (events != null) return;
            events = (Word.ApplicationEvents4_Event)word;
            events.DocumentBeforeSave += BeforeSave; events.WindowSelectionChange += SelectionChanged;
            // A Windows Forms timer ticks on the UI thread, the same thread the Word event
            // handlers run on. It is not started here, only by SelectionChanged.
            numberRefresh = new Timer { Interval = 1000 }; numberRefresh.Tick += RefreshAfterSelectionChange;
        }
        void DetachEvents() {
            // Unsubscribes from the same event object it subscribed to, then clears it so a later
            // AttachEvents can subscribe again.
            if (events != null) { events.DocumentBeforeSave -= BeforeSave; events.WindowSelectionChange -= SelectionChanged; events = null; }
            if (numberRefresh != null) { numberRefresh.Dispose(); numberRefresh = null; }
        }
        void BeforeSave(Word.Document doc, ref bool saveAsUI, ref bool cancel) {
            // A COMException during renumbering is swallowed so the save itself still goes ahead;
            // cancel is never set.
            if (updating) return; updating = true;
            try { try { Equation.UpdateNumbers(doc); } catch (COMException) { } } finally { updating = false; }
        }
        void SelectionChanged(Word.Selection selection) {
            if (numberRefresh == null || updating) return;
            // Stopping and restarting resets the one-second interval, so renumbering waits until
            // the selection has stayed put for a second.
            numberRefresh.Stop(); numberRefresh.Start();
        }
        void RefreshAfterSelectionChange(object sender, EventArgs args) {
            // Stops the timer first so each pause in selection changes produces only one tick.
            if (numberRefresh != null) numberRefresh.Stop();
            if (updating || word == null) return;
            updating = true;
            try {
                if (word.Documents.Count > 0) {
                    Word.Document doc = word.ActiveDocument;
                    // Documents with no unsaved changes are skipped.
                    if (!doc.Saved) Equation.UpdateNumbers(doc);
                }
            } catch (COMException) { } finally { updating = false; }
        }
    }

    // Makes the MessageBox and the equation dialog modal to the Word window.
    sealed class WordWindow : IWin32Window {
        internal WordWindow(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; private set; }
    }

    /// <summary>
    /// Selects whether the dialog inserts a Word equation built from LaTeX or opens the editor
    /// command in MathTypeEditor.
    /// </summary>
    enum Editor { Word, MathType }
    // In the order of the dialog's 栏数 list: follow the position, one column, two columns.
    enum Layout { FollowPosition, OneColumn, TwoColumns }

    // A mistake of the user's; its message is shown as it is.
    sealed class InputException : Exception { internal InputException(string message) : base(message) { } }

    // Equation options, validated when constructed.
    sealed class EquationOptions {
        /// <summary>
        /// Before and After are the pattern text on either side of the single {n}; Restart is null
        /// when numbering should simply continue.
        /// </summary>
        internal readonly string Latex, Before, After;
        internal readonly decimal Size;
        internal readonly int? Restart;
        internal readonly Layout Layout;
        internal readonly Editor Editor;
        internal readonly bool PreserveMathTypeSize;
        internal EquationOptions(string latex, decimal size, Layout layout, string pattern, string restart,
            Editor editor = Editor.Word, bool preserveMathTypeSize = true) {
            // Size times two must be whole, so 10.5 passes (21), while 10.25 fails (20.5 against
            // 20).
            if (size < 6 || size > 72 || size * 2 != decimal.Truncate(size * 2))
                throw new InputException("公式字号须为 6 到 72 磅，按 0.5 磅递增。");
            // Control and Unicode format characters are rejected so the pattern stays one visible
            // line of at most 36 characters.
            if (pattern == null || pattern.Length > 36 || pattern.Any(c => char.IsControl(c) ||
                char.GetUnicodeCategory(c) == Globalization.UnicodeCategory.Format))
                throw new InputException("编号格式最多 36 个字符，须写在一行。");
            // VerifyXmlChars throws for characters that cannot appear in XML, which BuildFragment
            // would have to write into the package.
            try { XmlConvert.VerifyXmlChars(pattern); }
            catch (XmlException) { throw new InputException("编号格式包含 Word 无法保存的字符。"); }
            int token = pattern.IndexOf("{n}", StringComparison.Ordinal);
            // Exactly one {n} is required: the second search starts just after the first match and
            // must find nothing.
            if (token < 0 || pattern.IndexOf("{n}", token + 3, StringComparison.Ordinal) >= 0)
                throw new InputException("编号格式请保留一个 {n}，如 ({n}) 或 (A-{n})。");
            // For "(A-{n})", token is 3, Before is "(A-" and After is ")".
            Before = pattern.Substring(0, token); After = pattern.Substring(token + 3);
            Layout = layout; Editor = editor; PreserveMathTypeSize = preserveMathTypeSize;
            Latex = latex; Size = size;
            if (!String.IsNullOrWhiteSpace(restart)) {
                int value;
                // NumberStyles.None accepts only digits, so signs, spaces and separators are
                // rejected; "007" is read as 7.
                if (!Int32.TryParse(restart, Globalization.NumberStyles.None, CI.InvariantCulture, out value) || value < 1 || value > 999999)
                    throw new InputException("起始编号请留空，或填写 1 到 999999 的整数。");
                Restart = value;
            }
        }
    }

    static partial class Equation {
        /// <summary>
        /// The SEQ identifier that marks fields as this add-in's; IsOurCode matches only fields
        /// with this name.
        /// </summary>
        internal const string Sequence = "WordEquationToolsNumber";
        static readonly XNamespace W = XmlMath.W;
        static readonly XNamespace Package = "http://schemas.microsoft.com/office/2006/xmlPackage";
        static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Rejects read-only or protected documents and cursors outside the main text, in tables or
        /// inside content controls, then returns the cursor's first paragraph.
        /// </summary>
        internal static Word.Range ValidateSelection(Word.Document doc, Word.Range location) {
            if (doc.ReadOnly || doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
                throw new InputException("请打开可编辑的 Word 文档。");
            if (location.StoryType != Word.WdStoryType.wdMainTextStory ||
                 (bool)location.Information[Word.WdInformation.wdWithInTable])
                throw new InputException("请把光标放在正文的独立段落里。" );
            if ((bool)location.Information[Word.WdInformation.wdInContentControl])
                throw new InputException("请把光标移到内容控件外的正文段落。");
            return location.Paragraphs[1].Range;
        }

        internal static int UpdateNumbers(Word.Document doc) {
            // Returns 0 without touching fields when the document cannot be edited.
            if (doc.ReadOnly || doc.ProtectionType != Word.WdProtectionType.wdNoProtection) return 0;
            int count = 0, next = 0;
            // Fields come in document order, so next holds the running number. For plain, plain,
            // "\r 5", plain the results are 1, 2, 5, 6.
            foreach (Word.Field field in doc.Content.Fields) {
                // Fields with nested fields in their code are skipped, since their code text is
                // not a plain token list.
                if (field.Type != Word.WdFieldType.wdFieldSequence || field.Code.Fields.Count != 0) continue;
                // A null separator array splits on any whitespace and drops empties, giving tokens
                // such as SEQ, the sequence name, \*, ARABIC.
                string[] tokens = field.Code.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int? restart;
                if (!IsOurCode(tokens, out restart)) continue;
                next = restart ?? next + 1;
                string value = next.ToString(CI.InvariantCulture);
                // Locked fields still advance the count and numbering but keep their shown text;
                // unchanged results are not rewritten.
                if (!field.Locked && field.Result.Text != value) field.Result.Text = value;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Accepts exactly the two code shapes BuildFragment writes: four tokens, or six ending in
        /// \r and a number from 1 to 999999. SEQ, the name and ARABIC match case-insensitively,
        /// while the switches must match exactly.
        /// </summary>
        static bool IsOurCode(string[] code, out int? restart) {
            restart = null;
            if ((code.Length != 4 && code.Length != 6) || !String.Equals(code[0], "SEQ", StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(code[1], Sequence, StringComparison.OrdinalIgnoreCase) || code[2] != @"\*" ||
                !String.Equals(code[3], "ARABIC", StringComparison.OrdinalIgnoreCase)) return false;
            if (code.Length == 4) return true;
            int value;
            if (code[4] != @"\r" || !Int32.TryParse(code[5], Globalization.NumberStyles.None, CI.InvariantCulture, out value) || value < 1 || value > 999999)
                return false;
            restart = value; return true;
        }

        // Gives the equation a paragraph of its own at the cursor and returns that paragraph's range.
        internal static Word.Range Insert(Word.Application word, Word.Document doc, Word.Range location,
            EquationOptions options, XElement equation) {
            // Checks the document and cursor again, since the document may have changed while the
            // dialog was open.
            Word.Range paragraph = ValidateSelection(doc, location);
            // Random placeholder strings let the inserted position be found again after Word
            // shifts offsets. The second one marks where the editor command should open.
            string token = NewToken(), mathType = options.Editor == Editor.MathType ? NewToken() : null;
            // A caller-supplied equation is used as given. Otherwise the editor case gets a run
            // holding the second placeholder, and the Word case gets Office Math from the LaTeX.
            if (equation == null) equation = mathType != null ? TextRun(mathType) : XmlMath.FromLatex(options.Latex, options.Size);
            // end excludes the paragraph mark, so doc.Range(start, end) is the paragraph's visible
            // text.
            int at = location.Start, start = paragraph.Start, end = paragraph.End - 1;
            // In a blank paragraph the placeholder replaces its text. Otherwise paragraph marks
            // are added on whichever sides have text: with a paragraph starting at 100 and the
            // cursor at 103 inside text, "\r", the placeholder and "\r" go in at 103, and at moves
            // to 104, where the placeholder begins.
            if (String.IsNullOrWhiteSpace(doc.Range(start, end).Text)) { doc.Range(start, end).Text = token; at = start; }
            else { doc.Range(at, at).Text = (at > start ? "\r" : "") + token + (at < end ? "\r" : ""); if (at > start) at++; }
            Word.Range found = FindToken(doc, token, at);
            int columns = (int)options.Layout;
            // Only layouts with a column count different from the current section's need breaks.
            if (columns > 0 && found.Sections[1].PageSetup.TextColumns.Count != columns) {
                Word.Range own = found.Paragraphs[1].Range;
                object type = Word.WdBreakType.wdSectionBreakContinuous;
                // The break after the paragraph goes in first, so own.End is still correct. The
                // break before then shifts the placeholder by one character, hence at++.
                if (own.End < doc.Content.End) doc.Range(own.End, own.End).InsertBreak(ref type);
                if (own.Start > 0) { doc.Range(own.Start, own.Start).InsertBreak(ref type); at++; }
                // The placeholder is searched again because the breaks moved it, and only then is
                // the new one-paragraph section given its column count.
                found = FindToken(doc, token, at);
                found.Sections[1].PageSetup.TextColumns.SetCount(columns);
            }
            at = found.Start;
            // InsertXML replaces the placeholder range with the fragment's paragraph; at still
            // marks its start.
            found.InsertXML(BuildFragment(equation, options));
            if (mathType != null) {
                // The second placeholder lies inside the new paragraph, after its leading tab run,
                // so the search starts one character on.
                MathTypeEditor.Open(word, FindToken(doc, mathType, at + 1));
                // When the editor's own size is not kept, every embedded equation object in the
                // new paragraph is rescaled to the chosen point size.
                if (!options.PreserveMathTypeSize)
                    foreach (Word.InlineShape shape in doc.Range(at, at).Paragraphs[1].Range.InlineShapes)
                        if (MathTypeEditor.IsEmbeddedEquation(shape)) MathTypeEditor.SetDisplayedSize(shape, options.Size);
            }
            // Returns the paragraph at the insertion start.
            return doc.Range(at, at).Paragraphs[1].Range;
        }

        static string NewToken() { return "WordEq" + Guid.NewGuid().ToString("N"); }

        static Word.Range FindToken(Word.Document doc, string token, int near) {
            // Searches only a small window around the expected position, clamped to the document,
            // so a match elsewhere in the document is not picked up.
            Word.Range range = doc.Range(Math.Max(0, near - 2), Math.Min(doc.Content.End, near + token.Length + 8));
            Word.Find find = range.Find;
            object needle = token, yes = true, no = false, stop = Word.WdFindWrap.wdFindStop,
                missing = System.Reflection.Missing.Value;
            // Arguments are match case, no whole-word, wildcard or sound matching, forward and
            // stop at the range end. On success Find redefines range to the match itself.
            if (!find.Execute(ref needle, ref yes, ref no, ref no, ref no, ref no,
                              ref yes, ref stop, ref no, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing))
                throw new InvalidOperationException("The equation insertion position could not be recovered.");
            return range;
        }

        internal static string BuildFragment(XElement equation, EquationOptions options) {
            // For Restart 5 this gives " SEQ WordEquationToolsNumber \* ARABIC \r 5 ", the shape
            // IsOurCode accepts.
            string instruction = " SEQ " + Sequence + " \\* ARABIC ";
            if (options.Restart != null) instruction += @"\r " + options.Restart.Value.ToString(CI.InvariantCulture) + " ";
            // Centered tab, equation, right tab, then the number pattern. The field shows Restart,
            // or 1, until UpdateNumbers renumbers it.
            XElement paragraph = new XElement(W + "p", AlignmentTab("center"), equation, AlignmentTab("right"),
                TextRun(options.Before),
                new XElement(W + "fldSimple", new XAttribute(W + "instr", instruction), TextRun((options.Restart ?? 1).ToString(CI.InvariantCulture))),
                TextRun(options.After));
            // A package-level relationship pointing at the document part, which the flat package
            // needs so InsertXML can find the main document.
            XElement root = new XElement(Relationships + "Relationships",
                new XElement(Relationships + "Relationship", new XAttribute("Id", "rId1"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "word/document.xml")));
            // Builds a single-string flat Office Open XML package with pkg, w and m prefixes
            // declared on the root; formatting is disabled so no whitespace is added.
            return new XElement(Package + "package", new XAttribute(XNamespace.Xmlns + "pkg", Package),
                Part("/_rels/.rels", "application/vnd.openxmlformats-package.relationships+xml", root),
                Part("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
                     new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "m", XmlMath.M),
                         new XElement(W + "body", paragraph)))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Wraps one XML part with its name and content type in the package's part element.
        /// </summary>
        static XElement Part(string name, string type, XElement body) {
            return new XElement(Package + "part", new XAttribute(Package + "name", name), new XAttribute(Package + "contentType", type),
                new XElement(Package + "xmlData", body));
        }

        /// <summary>
        /// xml:space="preserve" keeps leading and trailing spaces in pattern text such as "( " or "
        /// )".
        /// </summary>
        static XElement TextRun(string text) {
            return new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        }

        static XElement AlignmentTab(string alignment) {
            // A position tab measured from the margin, so the number aligns right and the equation
            // centers regardless of indentation.
            return new XElement(W + "r", new XElement(W + "ptab",
                new XAttribute(W + "alignment", alignment),
                new XAttribute(W + "relativeTo", "margin"),
                new XAttribute(W + "leader", "none")));
        }
    }

    static class MathTypeEditor {
        /// <summary>
        /// The template add-in name checked by EnsureAvailable, and the macro that Open runs from
        /// it.
        /// </summary>
        const string Template = "MathType Commands 2016.dotm";
        const string InlineCommand = "'" + Template + "'!MTCommand_InsertInlineEqn";

        internal static void EnsureAvailable(Word.Application app) {
            // Succeeds only when an installed add-in has the template name and the Equation.DSMT4
            // ProgID is registered; otherwise it throws a user message.
            foreach (Word.AddIn addIn in app.AddIns)
                if (addIn.Installed && String.Equals(addIn.Name, Template, StringComparison.OrdinalIgnoreCase) &&
                    Type.GetTypeFromProgID("Equation.DSMT4", false) != null) return;
            throw new InputException("请先在 Word 中启用可用的 MathType 7 桌面版加载项。");
        }

        internal static void Open(Word.Application app, Word.Range at) {
            // The placeholder range is selected first, because the macro acts on Word's current
            // selection.
            at.Select();
            try {
                app.Run(InlineCommand);
            } catch (COMException) {
                throw new InputException("无法打开 MathType 编辑器。请先试用 Word 的 MathType → 内联。");
            }
        }

        internal static bool IsEmbeddedEquation(Word.InlineShape shape) {
            // Recognizes the editor's objects as embedded OLE inline shapes with the
            // Equation.DSMT4 ProgID.
            return shape.Type == Word.WdInlineShapeType.wdInlineShapeEmbeddedOLEObject &&
                   String.Equals(shape.OLEFormat.ProgID, "Equation.DSMT4", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the ratio of the wanted size to the editor's configured full size. With full 12
        /// and points 10.5 it gives 0.875.
        /// </summary>
        internal static float DisplayScale(decimal points) {
            decimal full = 12;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Design Science\DSMT7\Sizes"))
            {
                // The registry value is expected as text like "12 pt"; a missing key or value
                // leaves full at 12.
                string raw = (key != null ? key.GetValue("Full", "") as string : null) ?? "";
                if (raw.EndsWith(" pt", StringComparison.OrdinalIgnoreCase)) {
                    decimal parsed;
                    string number = raw.Substring(0, raw.Length - 3);
                    // Tries the invariant culture first, then the current one, to allow a comma
                    // decimal separator; sizes outside 4 to 144 are ignored.
                    if ((decimal.TryParse(number, Globalization.NumberStyles.AllowDecimalPoint, CI.InvariantCulture, out parsed) ||
                         decimal.TryParse(number, Globalization.NumberStyles.AllowDecimalPoint, CI.CurrentCulture, out parsed)) &&
                        parsed >= 4 && parsed <= 144) full = parsed;
                }
            }
            return (float)(points / full);
        }

        // Unlock the aspect ratio so that setting one dimension does not drag the other.
        internal static void SetDisplayedSize(Word.InlineShape shape, decimal points) {
            // Scales the shape's current size, so it assumes the object is still at the editor's
            // full size; applying it twice shrinks it twice.
            float scale = DisplayScale(points);
            float width = shape.Width * scale, height = shape.Height * scale;
            Microsoft.Office.Core.MsoTriState previousLock = shape.LockAspectRatio;
            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
            // The previous lock is restored in finally even if setting a dimension throws.
            try { shape.Width = width; shape.Height = height; } finally { shape.LockAspectRatio = previousLock; }
        }
    }

    // LaTeX to Office Math: an m:oMath whose runs are in Cambria Math at the chosen size, in half-points.
    static class XmlMath {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
        /// <summary>
        /// Commands in this list become upright text runs of their own name, such as \sin and \lim.
        /// </summary>
        static readonly string[] Functions = { "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan",
            "sinh", "cosh", "tanh", "log", "ln", "lg", "exp", "lim", "max", "min", "sup", "inf", "det", "gcd", "dim", "ker", "arg", "deg" };
        /// <summary>
        /// Name and character pairs separated by single spaces. The one-character names give
        /// escapes such as \{, \% and spacing commands such as \, and \quad.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> Symbols = Pairs(
            "alpha α beta β gamma γ delta δ epsilon ϵ varepsilon ε zeta ζ eta η theta θ vartheta ϑ iota ι kappa κ lambda λ " +
            "mu μ nu ν xi ξ pi π varpi ϖ rho ρ varrho ϱ sigma σ varsigma ς tau τ upsilon υ phi ϕ varphi φ chi χ psi ψ omega ω " +
            "Gamma Γ Delta Δ Theta Θ Lambda Λ Xi Ξ Pi Π Sigma Σ Upsilon Υ Phi Φ Psi Ψ Omega Ω " +
            "pm ± mp ∓ times × div ÷ cdot ⋅ ast ∗ circ ∘ bullet ∙ cup ∪ cap ∩ wedge ∧ vee ∨ oplus ⊕ otimes ⊗ " +
            "sum ∑ prod ∏ int ∫ iint ∬ oint ∮ partial ∂ nabla ∇ infty ∞ forall ∀ exists ∃ neg ¬ emptyset ∅ angle ∠ " +
            "prime ′ ldots … cdots ⋯ vdots ⋮ ddots ⋱ leq ≤ le ≤ geq ≥ ge ≥ neq ≠ ne ≠ approx ≈ equiv ≡ sim ∼ simeq ≃ " +
            "cong ≅ propto ∝ ll ≪ gg ≫ in ∈ notin ∉ ni ∋ subset ⊂ supset ⊃ subseteq ⊆ supseteq ⊇ perp ⊥ parallel ∥ mid ∣ " +
            "to → rightarrow → leftarrow ← gets ← leftrightarrow ↔ Rightarrow ⇒ Leftarrow ⇐ Leftrightarrow ⇔ iff ⇔ " +
            "implies ⇒ mapsto ↦ uparrow ↑ downarrow ↓ quad \u2003 qquad \u2003\u2003 , \u2009 : \u205F ; \u2005 " +
            "{ { } } % % # # & & _ _ $ $ | ‖");

        static System.Collections.Generic.Dictionary<string, string> Pairs(string text) {
            string[] items = text.Split(' ');
            // Seeded with "\ " as a space and "\!" as nothing, since a space cannot appear as a
            // name in the space-split list.
            var result = new System.Collections.Generic.Dictionary<string, string> { { " ", " " }, { "!", "" } };
            // Items are read in pairs; a trailing unpaired item would be ignored.
            for (int i = 0; i + 1 < items.Length; i += 2) result[items[i]] = items[i + 1];
            return result;
        }

        internal static XElement FromLatex(string latex, decimal size) {
            if (String.IsNullOrWhiteSpace(latex)) throw new InputException("请先输入 LaTeX 公式。");
            int at = 0;
            // Parsing starts at 0. Sequence stops early only at an unmatched '}', which the check
            // below reports.
            XElement math = new XElement(M + "oMath", Sequence(latex, ref at, size, false));
            if (at < latex.Length) throw Unbalanced();
            return math;
        }

        static InputException Unbalanced() { return new InputException("公式中的括号不配对，请检查 { } 与 [ ]。"); }

        /// <summary>
        /// Reads atoms with their scripts until the end, a '}', or a ']' when parsing a root
        /// degree. A ^ or _ with nothing before it gets an empty base.
        /// </summary>
        static System.Collections.Generic.List<XElement> Sequence(string text, ref int at, decimal size, bool bracket) {
            var items = new System.Collections.Generic.List<XElement>();
            while (true) {
                while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
                if (at >= text.Length || text[at] == '}' || (bracket && text[at] == ']')) return items;
                XElement[] body = text[at] == '^' || text[at] == '_' ? new XElement[0] : Atom(text, ref at, size);
                items.AddRange(Scripts(body, text, ref at, size));
            }
        }

        static XElement[] Atom(string text, ref int at, decimal size) {
            // A plain character becomes an italic math run; '{' opens a group; a backslash starts
            // a command.
            char c = text[at++];
            if (c == '{') {
                XElement[] group = Sequence(text, ref at, size, false).ToArray();
                // Sequence stops only at the end or at '}', so at < length here means the closing
                // brace is present.
                if (at >= text.Length) throw Unbalanced();
                at++; return group;
            }
            if (c != '\\') return new[] { Run(c.ToString(), size, false) };
            int start = at;
            while (at < text.Length && text[at] < 128 && char.IsLetter(text[at])) at++;
            if (at == start && at < text.Length) at++;
            string name = text.Substring(start, at - start), symbol;
            // Each part takes one argument, so "\frac12" gives numerator 1 and denominator 2, and
            // braces group longer parts.
            if (name == "frac") return new[] { new XElement(M + "f", new XElement(M + "num", Argument(text, ref at, size, @"\frac")),
                new XElement(M + "den", Argument(text, ref at, size, @"\frac"))) };
            if (name == "sqrt") {
                while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
                XElement[] degree = null;
                // An optional [degree] is parsed with ']' as its end. Without one, degHide hides
                // the empty degree slot.
                if (at < text.Length && text[at] == '[') {
                    at++; degree = Sequence(text, ref at, size, true).ToArray();
                    if (at >= text.Length || text[at] != ']') throw Unbalanced();
                    at++;
                }
                return new[] { new XElement(M + "rad",
                    degree == null ? new XElement(M + "radPr", new XElement(M + "degHide", new XAttribute(M + "val", "1"))) : null,
                    new XElement(M + "deg", degree), new XElement(M + "e", Argument(text, ref at, size, @"\sqrt"))) };
            }
            if (Functions.Contains(name)) return new[] { Run(name, size, true) };
            // An empty symbol, from "\!", adds nothing; names not found here throw a message
            // naming the command.
            if (Symbols.TryGetValue(name, out symbol)) return symbol.Length == 0 ? new XElement[0] : new[] { Run(symbol, size, false) };
            throw new InputException("无法识别 LaTeX 命令 \\" + name + "。");
        }

        /// <summary>
        /// Skips spaces and takes exactly one atom; an argument that is missing or starts with '}',
        /// '^' or '_' is a user error naming the command.
        /// </summary>
        static XElement[] Argument(string text, ref int at, decimal size, string command) {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
            if (at >= text.Length || "}^_".IndexOf(text[at]) >= 0) throw new InputException(command + " 后缺少内容。");
            return Atom(text, ref at, size);
        }

        // Takes the ^ and _ that follow a base, both on one base too.
        static XElement[] Scripts(XElement[] body, string text, ref int at, decimal size) {
            XElement sub = null, sup = null;
            while (true) {
                int next = at;
                while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
                if (next >= text.Length || (text[next] != '^' && text[next] != '_')) break;
                bool upper = text[next] == '^';
                // A second superscript or subscript on the same base is rejected rather than
                // stacked.
                if ((upper ? sup : sub) != null) throw new InputException("同一处只能有一个上标和一个下标，请用 { } 分组。");
                at = next + 1;
                // A script is one atom, so "x^10" puts only 1 in the superscript and 0 follows as
                // a new item.
                XElement script = new XElement(M + (upper ? "sup" : "sub"), Argument(text, ref at, size, text[next].ToString()));
                if (upper) sup = script; else sub = script;
            }
            if (sub == null && sup == null) return body;
            // The element order is base, subscript, superscript, which is what sSubSup expects; an
            // unused script is null and is left out.
            return new[] { new XElement(M + (sub == null ? "sSup" : sup == null ? "sSub" : "sSubSup"), new XElement(M + "e", body), sub, sup) };
        }

        static XElement Run(string text, decimal size, bool upright) {
            // Font sizes are in half-points, so 10.5 pt becomes "21".
            string half = ((int)(size * 2)).ToString(CI.InvariantCulture);
            // Upright runs get the plain math style. Every run uses Cambria Math for ASCII and
            // high-ANSI text at the given size.
            return new XElement(M + "r",
                upright ? new XElement(M + "rPr", new XElement(M + "sty", new XAttribute(M + "val", "p"))) : null,
                new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", "Cambria Math"), new XAttribute(W + "hAnsi", "Cambria Math")),
                    new XElement(W + "sz", new XAttribute(W + "val", half)), new XElement(W + "szCs", new XAttribute(W + "val", half))),
                new XElement(M + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        }
    }
}
