using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using W = Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;
using CI = System.Globalization.CultureInfo;
using Globalization = System.Globalization;

namespace WordEquationTools {
    [ComVisible(true), Guid("846B61EB-DF9D-4E60-BDB9-4D57AF1B4E18"),
     ProgId("WordEquationTools.Connect"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed partial class Connect : Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility {
        W.Application word;
        W.ApplicationEvents4_Event events;
        Timer numberRefresh;
        bool updating;
        decimal size = 12;
        string pattern = "({n})";
        Editor editor = Editor.Word;
        public void OnConnection(object application, Extensibility.ext_ConnectMode mode,
            object addIn, ref Array custom) { word = (W.Application)application; AttachEvents(); }
        public void OnDisconnection(Extensibility.ext_DisconnectMode mode, ref Array custom) {
            DetachEvents(); word = null;
        }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { if (word != null) AttachEvents(); }
        public void OnBeginShutdown(ref Array custom) { DetachEvents(); }

        public string GetCustomUI(string ribbonId) {
            if (ribbonId != "Microsoft.Word.Document") return null;
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">\n  <ribbon><tabs><tab id=\"wfeTab\" label=\"公式排版\">\n    <group id=\"wfeGroup\" label=\"带编号公式\">\n      <button id=\"wfeInsert\" label=\"插入公式\" size=\"large\"\n        imageMso=\"EquationInsertNew\" onAction=\"InsertEquation\"\n        screentip=\"插入 Word 或 MathType 公式\" supertip=\"设置栏数、字号和自动编号格式。\"/>\n      <button id=\"wfeUpdate\" label=\"更新公式编号\" imageMso=\"RefreshAll\"\n        onAction=\"RefreshNumbers\" screentip=\"更新本文档中由此插件插入的公式编号\"/>\n    </group>\n  </tab></tabs></ribbon>\n</customUI>";
        }

        public void InsertEquation(Microsoft.Office.Core.IRibbonControl control) {
            try {
                W.Document doc = ActiveDocument();
                W.Range location = word.Selection.Range.Duplicate;
                W.Range target = Equation.ValidateSelection(doc, location);
                EquationOptions options = null;
                using (var dlg = new EquationDialog(word, doc, location, size, editor, pattern,
                    target.Sections[1].PageSetup.TextColumns.Count)) {
                    if (dlg.ShowFor(Owner()) == DialogResult.OK) {
                        size = dlg.LastSize; editor = dlg.LastEditor; pattern = dlg.LastPattern;
                        options = dlg.PendingMathType;
                    }
                }
                if (options != null) Equation.Insert(word, doc, location, options, null);
            } catch (InputException ex) { ShowMessage(ex.Message); }
            catch (COMException) { ShowMessage("Word 当前无法插入公式。请在正文中重新定位光标后再试。"); }
            catch (InvalidOperationException) { ShowMessage("未能创建公式段落。请移到一个空白正文段落后重试。"); }
        }

        public void RefreshNumbers(Microsoft.Office.Core.IRibbonControl control) {
            try {
                int count = Equation.UpdateNumbers(ActiveDocument());
                MessageBox.Show(Owner(), "已检查 " + count + " 个插件公式编号。", "公式排版",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (InputException ex) { ShowMessage(ex.Message); }
            catch (COMException) { ShowMessage("Word 当前无法刷新公式编号。"); }
        }

        W.Document ActiveDocument() {
            if (word == null || word.Documents.Count == 0) throw new InputException("请先打开一个可编辑的 Word 文档。");
            return word.ActiveDocument;
        }
        WordWindow Owner() { return new WordWindow(word == null ? IntPtr.Zero : new IntPtr(word.ActiveWindow.Hwnd)); }
        void ShowMessage(string text) {
            IWin32Window owner = (word != null && word.Documents.Count > 0) ? Owner() : null;
            MessageBox.Show(owner, text, "公式排版", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        void BeforeSave(W.Document doc, ref bool saveAsUI, ref bool cancel) {
            if (updating) return; updating = true;
            try { try { Equation.UpdateNumbers(doc); } catch (COMException) { } } finally { updating = false; }
        }
        void SelectionChanged(W.Selection selection) {
            if (numberRefresh == null || updating) return;
            numberRefresh.Stop(); numberRefresh.Start();
        }
        void RefreshAfterSelectionChange(object sender, EventArgs args) {
            if (numberRefresh != null) numberRefresh.Stop();
            if (updating || word == null) return;
            updating = true;
            try {
                if (word.Documents.Count > 0) {
                    W.Document doc = word.ActiveDocument;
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

    // Equation options, validated when constructed.
    sealed class EquationOptions {
        internal readonly string Latex, Before, After;
        internal readonly decimal Size;
        internal readonly int? Restart;
        internal readonly Layout Layout;
        internal readonly Editor Editor;
        internal readonly bool PreserveMathTypeSize;
        internal EquationOptions(string latex, decimal size, Layout layout, string pattern, string restart,
            Editor editor = Editor.Word, bool preserveMathTypeSize = true) {
            if (size < 6 || size > 72 || size * 2 != decimal.Truncate(size * 2))
                throw new InputException("公式字号须为 6 到 72 磅，按 0.5 磅递增。");
            if (pattern == null || pattern.Length > 36 || pattern.Any(c => char.IsControl(c) ||
                char.GetUnicodeCategory(c) == Globalization.UnicodeCategory.Format))
                throw new InputException("编号格式最多 36 个字符，须写在一行。");
            try { XmlConvert.VerifyXmlChars(pattern); }
            catch (XmlException) { throw new InputException("编号格式包含 Word 无法保存的字符。"); }
            int token = pattern.IndexOf("{n}", StringComparison.Ordinal);
            if (token < 0 || pattern.IndexOf("{n}", token + 3, StringComparison.Ordinal) >= 0)
                throw new InputException("编号格式请保留一个 {n}，如 ({n}) 或 (A-{n})。");
            Before = pattern.Substring(0, token); After = pattern.Substring(token + 3);
            Layout = layout; Editor = editor; PreserveMathTypeSize = preserveMathTypeSize;
            Latex = latex; Size = size;
            if (!String.IsNullOrWhiteSpace(restart)) {
                int value;
                if (!Int32.TryParse(restart, Globalization.NumberStyles.None, CI.InvariantCulture, out value) || value < 1 || value > 999999)
                    throw new InputException("起始编号请留空，或填写 1 到 999999 的整数。");
                Restart = value;
            }
        }
    }

    static partial class Equation {
        internal const string Sequence = "WordEquationToolsNumber";
        static readonly XNamespace W = XmlMath.W;
        static readonly XNamespace Package = "http://schemas.microsoft.com/office/2006/xmlPackage";
        static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";

        internal static Word.Range ValidateSelection(Word.Document doc, Word.Range location) {
            if (doc.ReadOnly || doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
                throw new InputException("请打开可编辑的 Word 文档。");
            if (location.Start == location.End && location.StoryType == Word.WdStoryType.wdMainTextStory &&
                 (bool)location.Information[Word.WdInformation.wdWithInTable])
                throw new InputException("请把光标放在正文的独立段落里。" );
            if ((bool)location.Information[Word.WdInformation.wdInContentControl])
                throw new InputException("请把光标移到内容控件外的正文段落。");
            return location.Paragraphs[1].Range;
        }

        internal static int UpdateNumbers(Word.Document doc) {
            if (doc.ReadOnly || doc.ProtectionType != Word.WdProtectionType.wdNoProtection) return 0;
            int count = 0, next = 0;
            foreach (Word.Field field in doc.Content.Fields) {
                if (field.Type != Word.WdFieldType.wdFieldSequence || field.Code.Fields.Count != 0) continue;
                string[] tokens = field.Code.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int? restart;
                if (!IsOurCode(tokens, out restart)) continue;
                next = restart ?? next + 1;
                string value = next.ToString(CI.InvariantCulture);
                if (!field.Locked && field.Result.Text != value) field.Result.Text = value;
                count++;
            }
            return count;
        }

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

        static string NewToken() { return "WordEq" + Guid.NewGuid().ToString("N"); }

        static Word.Range FindToken(Word.Document doc, string token, int near) {
            Word.Range range = doc.Range(Math.Max(0, near - 2), Math.Min(doc.Content.End, near + token.Length + 8));
            Word.Find find = range.Find;
            object needle = token, yes = true, no = false, @stop = Word.WdFindWrap.wdFindStop,
                missing = System.Reflection.Missing.Value;
            if (!find.Execute(ref needle, ref yes, ref no, ref no, ref no, ref no,
                              ref yes, ref @stop, ref no, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing))
                throw new InvalidOperationException("The equation insertion position could not be recovered.");
            return range;
        }

        internal static string BuildFragment(XElement equation, EquationOptions options) {
            string instruction = " SEQ " + Sequence + " \\* ARABIC ";
            if (options.Restart != null) instruction += @"\r " + options.Restart.Value.ToString(CI.InvariantCulture) + " ";
            XElement paragraph = new XElement(W + "p", AlignmentTab("center"), equation, AlignmentTab("right"),
                TextRun(options.Before),
                new XElement(W + "fldSimple", new XAttribute(W + "instr", instruction), TextRun((options.Restart ?? 1).ToString(CI.InvariantCulture))),
                TextRun(options.After));
            XElement root = new XElement(Relationships + "Relationships",
                new XElement(Relationships + "Relationship", new XAttribute("Id", "rId1"),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"),
                    new XAttribute("Target", "word/document.xml")));
            return new XElement(Package + "package", new XAttribute(XNamespace.Xmlns + "pkg", Package),
                Part("/_rels/.rels", "application/vnd.openxmlformats-package.relationships+xml", root),
                Part("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
                     new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "m", XmlMath.M),
                         new XElement(W + "body", paragraph)))).ToString(SaveOptions.DisableFormatting);
        }

        static XElement Part(string name, string type, XElement body) {
            return new XElement(Package + "part", new XAttribute(Package + "name", name), new XAttribute(Package + "contentType", type),
                new XElement(Package + "xmlData", body));
        }

        static XElement TextRun(string text) {
            return new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text));
        }

        static XElement AlignmentTab(string alignment) {
            return new XElement(W + "r", new XElement(W + "ptab",
                new XAttribute(W + "alignment", alignment),
                new XAttribute(W + "relativeTo", "margin"),
                new XAttribute(W + "leader", "none")));
        }
    }

    static class MathTypeEditor {
        const string Template = "MathType Commands 2016.dotm";
        const string InlineCommand = "'" + Template + "'!MTCommand_InsertInlineEqn";

        internal static void EnsureAvailable(W.Application app) {
            foreach (W.AddIn addIn in app.AddIns)
                if (addIn.Installed && String.Equals(addIn.Name, Template, StringComparison.OrdinalIgnoreCase) &&
                    Type.GetTypeFromProgID("Equation.DSMT4", false) != null) return;
            throw new InputException("请先在 Word 中启用可用的 MathType 7 桌面版加载项。");
        }

        internal static void Open(W.Application app, W.Range at) {
            at.Select();
            try {
                app.Run(InlineCommand);
            } catch (COMException) {
                throw new InputException("无法打开 MathType 编辑器。请先试用 Word 的 MathType → 内联。");
            }
        }

        internal static bool IsEmbeddedEquation(W.InlineShape shape) {
            return shape.Type == W.WdInlineShapeType.wdInlineShapeEmbeddedOLEObject &&
                   String.Equals(shape.OLEFormat.ProgID, "Equation.DSMT4", StringComparison.OrdinalIgnoreCase);
        }

        internal static float DisplayScale(decimal points) {
            decimal full = 12;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Design Science\DSMT7\Sizes"))
            {
                string raw = (key != null ? key.GetValue("Full", "") as string : null) ?? "";
                if (raw.EndsWith(" pt", StringComparison.OrdinalIgnoreCase)) {
                    decimal parsed;
                    string number = raw.Substring(0, raw.Length - 3);
                    if ((decimal.TryParse(number, Globalization.NumberStyles.AllowDecimalPoint, CI.InvariantCulture, out parsed) ||
                         decimal.TryParse(number, Globalization.NumberStyles.AllowDecimalPoint, CI.CurrentCulture, out parsed)) &&
                        parsed >= 4 && parsed <= 144) full = parsed;
                }
            }
            return (float)(points / full);
        }

        // Unlock the aspect ratio so that setting one dimension does not drag the other.
        internal static void SetDisplayedSize(W.InlineShape shape, decimal points) {
            float scale = DisplayScale(points);
            float width = shape.Width * scale, height = shape.Height * scale;
            Microsoft.Office.Core.MsoTriState lock0 = shape.LockAspectRatio;
            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
            try { shape.Width = width; shape.Height = height; } finally { shape.LockAspectRatio = lock0; }
        }
    }
}
