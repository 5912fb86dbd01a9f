// Stands in for Microsoft Word: a small window that plays Word's part for the add-in, on the document
// model of stubs/Word. It opens a text file as its document (one paragraph a line), loads the add-ins
// registered for Word under HKEY_CURRENT_USER as Word does, shows their ribbon as a row of buttons,
// saves, and unhooks the add-ins when it closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost {
    sealed class RibbonControl : Microsoft.Office.Core.IRibbonControl {
        internal RibbonControl(string id) { Id = id; }
        public string Id { get; private set; }
    }

    sealed class HostWindow : Form {
        const string Marks = "\x13\x14\x15\t\f\x01", MarkSigns = "{|}→§▣";
        readonly Word.Application word = new Word.Application();
        readonly Word.Document doc;
        readonly string path;
        readonly List<Extensibility.IDTExtensibility2> addIns = new List<Extensibility.IDTExtensibility2>();
        readonly FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        readonly TextBox view = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            HideSelection = false, Font = new System.Drawing.Font("Noto Sans Mono CJK SC", 12F) };
        readonly Label status = new Label { Dock = DockStyle.Bottom, AutoSize = true };
        readonly Timer refresh = new Timer { Interval = 300 };
        string notice = "";

        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.Run(new HostWindow(args.Length > 0 ? args[0] : null));
        }

        HostWindow(string path) {
            this.path = path;
            doc = new Word.Document(word, path == null ? "" : File.ReadAllText(path).Replace("\r\n", "\r").Replace('\n', '\r'));
            Text = (path == null ? "文档1" : Path.GetFileName(path)) + " - Word（替身）";
            Width = 900; Height = 600;
            Controls.Add(view); Controls.Add(ribbon); Controls.Add(status);
            var save = new Button { Text = "保存", AutoSize = true };
            save.Click += delegate {
                doc.Save();
                if (path != null) File.WriteAllText(path, doc.Content.Text.Replace('\r', '\n'));
            };
            ribbon.Controls.Add(save);
            view.MouseUp += delegate { Follow(); };
            view.KeyUp += delegate { Follow(); };
            refresh.Tick += delegate { Show(false); };
            Load += delegate { word.ActiveWindow.Hwnd = (int)Handle.ToInt64(); Connect(); Show(true); refresh.Start(); };
            FormClosed += delegate {
                refresh.Stop();
                Array custom = new object[0];
                foreach (var addIn in addIns) {
                    addIn.OnBeginShutdown(ref custom);
                    addIn.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                }
            };
        }

        // As Word: Addins\<ProgID> with LoadBehavior 3, then the ProgID's CLSID, then its InprocServer32.
        void Connect() {
            Array custom = new object[0];
            // Only HKEY_CURRENT_USER is read here; Word also loads add-ins registered under
            // HKEY_LOCAL_MACHINE.
            using (RegistryKey list = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Word\Addins"))
                foreach (string progId in list == null ? new string[0] : list.GetSubKeyNames())
                    using (RegistryKey entry = list.OpenSubKey(progId))
                    using (RegistryKey clsid = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId + @"\CLSID")) {
                        // Only LoadBehavior 3 loads an add-in; Word also acts on other values,
                        // such as loading on demand.
                        if (!Equals(entry.GetValue("LoadBehavior"), 3) || clsid == null) continue;
                        using (RegistryKey server = Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + clsid.GetValue("") + @"\InprocServer32")) {
                            if (server == null) continue;
                            Assembly assembly = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath);
                            var addIn = (Extensibility.IDTExtensibility2)Activator.CreateInstance(assembly.GetType((string)server.GetValue("Class"), true));
                            // AddInInst is passed as null, where Word passes the add-in's COMAddIn
                            // object.
                            addIn.OnConnection(word, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
                            addIns.Add(addIn);
                        }
                    }
            foreach (var addIn in addIns) addIn.OnStartupComplete(ref custom);
            foreach (var ui in addIns.OfType<Microsoft.Office.Core.IRibbonExtensibility>()) {
                string xml = ui.GetCustomUI("Microsoft.Word.Document");
                if (xml == null) continue;
                foreach (XElement item in XDocument.Parse(xml).Descendants())
                    if (item.Name.LocalName == "tab") ribbon.Controls.Add(new Label { Text = (string)item.Attribute("label") + "：", AutoSize = true, Padding = new Padding(12, 8, 0, 0) });
                    else if (item.Name.LocalName == "button") ribbon.Controls.Add(RibbonButton(ui, item));
            }
            if (addIns.Count == 0) notice = "没有为 Word 安装的加载项。请先运行 Setup.exe --install。 ";
        }

        Button RibbonButton(object addIn, XElement item) {
            var button = new Button { Text = (string)item.Attribute("label"), AutoSize = true };
            button.Click += delegate {
                try { addIn.GetType().GetMethod((string)item.Attribute("onAction")).Invoke(addIn, new object[] { new RibbonControl((string)item.Attribute("id")) }); }
                catch (TargetInvocationException ex) { MessageBox.Show(this, ex.InnerException.Message, "Word"); }
                Show(true);
            };
            return button;
        }

        // The text shows a paragraph a line, a field as {code|result}, a tab as →, a section break as §, an inline shape as ▣.
        static string Mapped(char c) { return c == '\r' ? "\r\n" : c == '\f' ? "§\r\n" : Marks.IndexOf(c) >= 0 ? MarkSigns[Marks.IndexOf(c)].ToString() : c.ToString(); }
        static int Display(string text, int position) { return text.Take(position).Sum(c => Mapped(c).Length); }
        static int Position(string text, int display) {
            int position = 0;
            for (int shown = 0; position < text.Length && (shown += Mapped(text[position]).Length) <= display; ) position++;
            return position;
        }

        void Show(bool caret) {
            string text = doc.Content.Text, shown = String.Concat(text.Select(Mapped));
            Word.Range selection = word.Selection.Range;
            if (view.Text != shown) { view.Text = shown; caret = true; }
            if (caret) view.Select(Display(text, selection.Start), Display(text, selection.End) - Display(text, selection.Start));
            status.Text = notice + "本节 " + selection.Sections[1].PageSetup.TextColumns.Count + " 栏" + (doc.Saved ? "" : " · 未保存");
        }

        void Follow() {
            string text = doc.Content.Text;
            int start = Position(text, view.SelectionStart), end = Position(text, view.SelectionStart + view.SelectionLength);
            Word.Range selection = word.Selection.Range;
            if (start != selection.Start || end != selection.End) doc.Range(start, end).Select();
        }
    }
}
