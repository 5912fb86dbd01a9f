/*
 * A modal window collects an equation and its layout settings for a Word document, then either
 * inserts the equation or returns the settings for the external editor. The constructor builds
 * every control and wires the events. ShowFor and OnLoad then place and size the window on the
 * owner's screen. Reflow lays the editor card and the settings card out side by side or stacked
 * whenever the workspace changes size. Insert packs the inputs into EquationOptions: in Word mode
 * it calls Equation.Insert, and in Editor.MathType mode it only stores them in PendingMathType.
 * The Last* properties let callers read the chosen settings back after the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace WordEquationTools
{
    internal sealed class EquationDialog : Form
    {
        /// <summary>
        /// In high-contrast mode every themed colour falls back to a system colour; otherwise the
        /// fixed RGB palette is used. The choice is made once, when the class is first used.
        /// </summary>
        private static readonly Color Canvas = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(242, 246, 251);
        private static readonly Color Paper = SystemColors.Window;
        private static readonly Color Ink = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(22, 35, 58);
        private static readonly Color Muted = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(70, 88, 112);
        private static readonly Color Accent = SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(34, 78, 164);
        private static readonly Color Border = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(204, 216, 232);
        private static readonly Color EditorSurface = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(248, 250, 254);
        private static readonly Color ErrorColor = SystemInformation.HighContrast ? SystemColors.WindowText : Color.FromArgb(160, 38, 64);

        private readonly Word.Application word;
        private readonly Word.Document doc;
        /// <summary>
        /// Target range in the document, passed unchanged to Equation.Insert.
        /// </summary>
        private readonly Word.Range location;
        /// <summary>
        /// Column count at the insertion point; it shows up in the first layout choice and drives
        /// the layout hint.
        /// </summary>
        private readonly int currentColumns;
        private readonly TextBox input;
        private readonly TextBox format;
        private readonly TextBox restart;
        private readonly NumericUpDown size;
        private readonly ComboBox mode;
        private readonly RadioButton wordMode;
        private readonly RadioButton mathTypeMode;
        private readonly CheckBox preserve;
        private readonly Label editorTitle;
        private readonly Label mathTypeHelp;
        private readonly Label numberingHint;
        private readonly Label sizeHint;
        private readonly Label layoutHint;
        private readonly Label status;
        private readonly Panel viewport;
        private readonly Panel body;
        private readonly Panel editorCard;
        private readonly Panel settingsCard;
        private readonly Panel editorFrame;
        private readonly Panel mathTypePanel;
        private readonly FlowLayoutPanel snippets;
        private readonly TableLayoutPanel settings;
        private readonly Button example;
        private readonly Button insert;
        private readonly Button fit;
        /// <summary>
        /// Set by ShowFor, so that OnLoad can size the window against the owner's screen rather
        /// than the window's own.
        /// </summary>
        private IWin32Window owner;
        /// <summary>
        /// Re-entry guard for Reflow, since the resizing it does can raise events that call it
        /// again.
        /// </summary>
        private bool reflowing;

        internal decimal LastSize { get { return size.Value; } }
        /// <summary>
        /// If neither radio button is checked (a lastEditor value other than the two known ones),
        /// the result falls back to Editor.Word.
        /// </summary>
        internal Editor LastEditor { get { return mathTypeMode.Checked ? Editor.MathType : Editor.Word; } }
        internal string LastPattern { get { return format.Text; } }
        /// <summary>
        /// Set only on the Editor.MathType path of Insert. In that mode the dialog inserts nothing
        /// itself and exposes the collected options here.
        /// </summary>
        internal EquationOptions PendingMathType { get; private set; }
        /// <summary>
        /// The cast makes the order of the items added to mode a contract: index 0, 1 and 2 must
        /// line up with Layout's values.
        /// </summary>
        private Layout SelectedLayout { get { return (Layout)mode.SelectedIndex; } }

        internal EquationDialog(Word.Application word, Word.Document doc, Word.Range location,
            decimal lastSize, Editor lastEditor, string lastPattern, int currentColumns)
        {
            this.word = word;
            this.doc = doc;
            this.location = location;
            this.currentColumns = currentColumns;

            Text = "公式排版";
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(980, 638);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            BackColor = Canvas;
            ForeColor = Ink;

            // The shell has three rows: header (auto), workspace (takes all leftover height) and
            // footer (auto).
            TableLayoutPanel shell = Table(1);
            shell.Padding = new Padding(24, 17, 24, 14);
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(shell);

            // These buttons and fit are created before BuildHeader because that method places
            // them.
            wordMode = EngineChoice("WordMode", "Word 原生公式");
            mathTypeMode = EngineChoice("MathTypeMode", "MathType 7");
            wordMode.Checked = lastEditor == Editor.Word;
            mathTypeMode.Checked = lastEditor == Editor.MathType;
            fit = ActionButton("FitScreen", "适应屏幕", false, 98);
            fit.Click += delegate { ToggleFitScreen(); };

            shell.Controls.Add(BuildHeader(), 0, 0);
            // The viewport scrolls vertically; body inside it is sized and positioned by hand in
            // Reflow instead of docked.
            viewport = new Panel { Name = "FormulaWorkspace", Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            body = new Panel { Name = "WorkspaceContent" };
            viewport.Controls.Add(body);
            shell.Controls.Add(viewport, 0, 1);

            editorCard = Card("EditorCard", Paper, new Padding(17, 13, 17, 16));
            settingsCard = Card("SettingsCard", Paper, new Padding(16, 13, 16, 13));
            body.Controls.Add(editorCard);
            body.Controls.Add(settingsCard);

            editorTitle = TextLabel("LaTeX 公式", 13.5F, FontStyle.Bold, Ink);
            snippets = new FlowLayoutPanel { Name = "LatexSnippets", Dock = DockStyle.Fill, AutoSize = true,
                WrapContents = true, Margin = new Padding(0, 6, 0, 8) };
            snippets.Controls.Add(Snippet("分式", @"\frac{", "a", "}{b}", 2));
            snippets.Controls.Add(Snippet("根号", @"\sqrt{", "x", "}", -1));
            snippets.Controls.Add(Snippet("上标", "^{", "2", "}", -1));
            snippets.Controls.Add(Snippet("下标", "_{", "i", "}", -1));
            example = ActionButton("LatexExample", "填入示例", false, 76);
            // Fills in the sample only when the box is blank, so existing input is never
            // overwritten.
            example.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(input.Text))
                {
                    input.Text = @"\frac{a}{b} + \sqrt{x} = x_i^2";
                    input.SelectAll();
                    input.Focus();
                }
            };
            snippets.Controls.Add(example);

            input = new TextBox
            {
                Name = "Latex",
                AccessibleName = "LaTeX 公式",
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                Dock = DockStyle.Fill,
                MaxLength = 4096,
                Font = new Font("Consolas", 15F),
                BorderStyle = BorderStyle.None,
                BackColor = EditorSurface,
                ForeColor = Ink
            };
            // The example button is enabled only while the box is blank. Any edit also clears an
            // error left in the status line.
            input.TextChanged += delegate { example.Enabled = string.IsNullOrWhiteSpace(input.Text); ResetStatus(); };
            editorFrame = Card("LatexEditorFrame", EditorSurface, new Padding(11, 11, 8, 9));
            editorFrame.Dock = DockStyle.Fill;
            editorFrame.Controls.Add(input);

            mathTypePanel = Card("MathTypePanel", EditorSurface, new Padding(16));
            mathTypePanel.Dock = DockStyle.Fill;
            TableLayoutPanel mathTypeContent = Table(1);
            mathTypeContent.Controls.Add(TextLabel("在 MathType 中输入", 15F, FontStyle.Bold, Ink), 0, 0);
            // This label gets its wrap width in Reflow, from the editor card's width.
            mathTypeHelp = TextLabel("点击「打开 MathType」。编辑完成后关闭编辑器，公式就会回到 Word。",
                10.5F, FontStyle.Regular, Muted);
            mathTypeContent.Controls.Add(mathTypeHelp, 0, 1);
            mathTypePanel.Controls.Add(mathTypeContent);

            editorCard.Controls.Add(BuildEditor());

            size = new NumericUpDown { Name = "EquationFontSize", AccessibleName = "公式字号（磅）",
                Minimum = 6M, Maximum = 72M, DecimalPlaces = 1, Increment = 0.5M,
                Value = lastSize, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
            mode = new ComboBox { Name = "ColumnMode", AccessibleName = "栏数",
                DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 2) };
            // The item order here must match the Layout enum and the index checks in
            // UpdateLayoutHint. The first item embeds the current column count, for example "(2
            // 栏)".
            mode.Items.AddRange(new object[] { "跟随位置（" + currentColumns + " 栏）", "单栏 · 通栏", "双栏 · 当前栏" });
            mode.SelectedIndex = 0;

            format = new TextBox { Name = "NumberFormat", AccessibleName = "编号格式", Text = lastPattern,
                MaxLength = 36, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
            restart = new TextBox { Name = "NumberRestart", AccessibleName = "起始编号",
                MaxLength = 6, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
            preserve = new CheckBox { Name = "PreserveMathTypeSize", Text = "保留 MathType 字号", AutoSize = true,
                Checked = true, ForeColor = Ink, Margin = new Padding(0, 13, 0, 0) };
            // The three hint labels get their wrap widths from MeasureSettings, so wrapped text
            // counts toward the settings card's height.
            numberingHint = TextLabel("{n} 表示序号。起始编号留空则续编。", 9F, FontStyle.Regular, Muted);
            numberingHint.Margin = new Padding(0, 9, 0, 0);
            sizeHint = TextLabel(string.Empty, 9F, FontStyle.Regular, Muted);
            sizeHint.Margin = new Padding(0, 3, 0, 0);
            layoutHint = TextLabel(string.Empty, 9F, FontStyle.Regular, Muted);
            layoutHint.Margin = new Padding(0, 8, 0, 0);

            // Built only after every control it holds exists.
            settings = BuildSettings();
            settingsCard.Controls.Add(settings);

            status = new Label { Name = "InputStatus", AccessibleName = "输入提示", AutoSize = true,
                Anchor = AnchorStyles.Left, ForeColor = Muted, Margin = new Padding(0, 1, 10, 0) };
            // Insert is both the default button and the Ctrl+Enter target. In MathType mode
            // UpdateEditor relabels it.
            insert = ActionButton("InsertFormula", "插入公式", true, 113);
            insert.Click += delegate { Insert(); };
            Button cancel = ActionButton("CancelFormula", "取消", false, 75);
            cancel.DialogResult = DialogResult.Cancel;
            shell.Controls.Add(BuildFooter(cancel), 0, 2);
            CancelButton = cancel;
            AcceptButton = insert;

            // CheckedChanged fires on the button being unchecked as well as the one being checked,
            // so the guards make UpdateEditor run once per switch.
            wordMode.CheckedChanged += delegate { if (wordMode.Checked) UpdateEditor(); };
            mathTypeMode.CheckedChanged += delegate { if (mathTypeMode.Checked) UpdateEditor(); };
            preserve.CheckedChanged += delegate { UpdateEditor(); };
            mode.SelectedIndexChanged += delegate { UpdateLayoutHint(); };
            viewport.SizeChanged += delegate { Reflow(); };
            Resize += delegate { fit.Text = WindowState == FormWindowState.Maximized ? "还原窗口" : "适应屏幕"; };
            // Word mode starts typing in the formula box. MathType mode focuses the action button,
            // so Enter opens the editor straight away.
            Shown += delegate { if (LastEditor == Editor.Word) input.Focus(); else insert.Focus(); };
            // These run last because they touch insert, status, the settings table and the hint
            // labels, which must all exist first.
            UpdateEditor();
            UpdateLayoutHint();
        }

        /// <summary>
        /// Shows the window modally for the given owner and returns how it was closed.
        /// </summary>
        internal DialogResult ShowFor(IWin32Window parent)
        {
            owner = parent;
            // A null owner or one without a handle skips this step, and OnLoad then uses the
            // window's own screen.
            if (owner != null && owner.Handle != IntPtr.Zero)
            {
                // Starting at the working area's corner puts the window on the owner's monitor.
                // OnLoad then replaces these bounds with centred ones.
                Location = Screen.FromHandle(owner.Handle).WorkingArea.Location;
            }
            return ShowDialog(parent);
        }

        /// <summary>
        /// Fits the window to the screen's working area. The preferred client size is 980×638 at 96
        /// DPI, clamped to the area minus a 16-pixel margin, and the minimum size is clamped the
        /// same way so it never exceeds the screen.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle area = owner == null || owner.Handle == IntPtr.Zero
                ? Screen.FromControl(this).WorkingArea : Screen.FromHandle(owner.Handle).WorkingArea;
            Size preferred = SizeFromClientSize(new Size(Scaled(980), Scaled(638)));
            // At 144 DPI on a 1280×680 working area, Scaled(16) is 24, so the largest height is
            // 656. That is below the scaled preferred client height of 957 plus the frame, so the
            // height becomes 656.
            Size largest = new Size(Math.Max(1, area.Width - Scaled(16)), Math.Max(1, area.Height - Scaled(16)));
            Size minimum = SizeFromClientSize(new Size(Scaled(440), Scaled(372)));
            // Clamping the minimum as well keeps MinimumSize from being larger than the bounds set
            // on the next line.
            MinimumSize = new Size(Math.Min(minimum.Width, largest.Width), Math.Min(minimum.Height, largest.Height));
            Bounds = CenteredBounds(area, new Size(Math.Min(preferred.Width, largest.Width),
                Math.Min(preferred.Height, largest.Height)));
            Reflow();
        }

        /// <summary>
        /// Ctrl+Enter triggers Insert from any control, including the multiline formula box. There
        /// AcceptsReturn makes a plain Enter add a newline instead of pressing the default button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Enter | Keys.Control))
            {
                Insert();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ToggleFitScreen()
        {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>
        /// Converts a 96-DPI pixel value to the form's current scale. For example, at 144 DPI the
        /// factor is 1.5, so Scaled(980) is 1470.
        /// </summary>
        private int Scaled(int value)
        {
            return (int)Math.Round(value * CurrentAutoScaleDimensions.Width / 96F);
        }

        private static Rectangle CenteredBounds(Rectangle area, Size size)
        {
            // If size is larger than area, the offsets go negative and the window overhangs both
            // edges equally.
            return new Rectangle(area.Left + (area.Width - size.Width) / 2,
                area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);
        }

        /// <summary>
        /// Lays out body, editorCard and settingsCard inside the viewport. The cards sit side by
        /// side when the viewport is wide enough and are stacked otherwise, and the scroll extent
        /// is set to the content height.
        /// </summary>
        private void Reflow()
        {
            // Skips re-entrant calls and calls made while the viewport has no area to lay out
            // into.
            if (reflowing || viewport.Width <= 0 || viewport.Height <= 0) return;
            reflowing = true;
            try
            {
                int gap = Scaled(14);
                int scrollbar = SystemInformation.VerticalScrollBarWidth;
                int availableWidth = Math.Max(1, viewport.Width);
                // The scrollbar width is subtracted before the test, so a scrollbar appearing
                // later cannot flip the layout. At 96 DPI with a 932-pixel viewport and a 17-pixel
                // bar, 915 ≥ 710 gives side by side.
                bool sideBySide = availableWidth - scrollbar >= Scaled(710);
                // Side by side, the settings width is a third of the width clamped to 276–334. In
                // the example above, 932/3 = 310 stays as it is.
                int settingsWidth = sideBySide
                    ? Math.Min(Scaled(334), Math.Max(Scaled(276), availableWidth / 3))
                    : availableWidth;
                int settingsHeight = MeasureSettings(settingsWidth);
                // The editor card is never shorter than 242 scaled pixels. When stacked, the
                // content is the editor plus the gap plus the settings height.
                int minimumHeight = Scaled(242);
                int contentHeight = sideBySide
                    ? Math.Max(minimumHeight, settingsHeight) : minimumHeight + gap + settingsHeight;
                // When content overflows, a vertical scrollbar will take space, so the width
                // shrinks by its size. When stacked, the settings card shrinks too and is
                // re-measured, because narrower hints may wrap onto more lines.
                if (contentHeight > viewport.Height)
                {
                    availableWidth = Math.Max(1, availableWidth - scrollbar);
                    if (!sideBySide)
                    {
                        settingsWidth = availableWidth;
                        settingsHeight = MeasureSettings(settingsWidth);
                        contentHeight = minimumHeight + gap + settingsHeight;
                    }
                }
                int contentWidth = availableWidth;
                // The body always fills at least the visible height, so the editor card stretches
                // into any spare space.
                int fillHeight = Math.Max(viewport.Height, contentHeight);
                int editorWidth = sideBySide ? Math.Max(1, availableWidth - settingsWidth - gap) : contentWidth;
                // When stacked, the editor takes whatever height the settings card leaves, which
                // is at least minimumHeight because fillHeight ≥ contentHeight.
                int editorHeight = sideBySide ? fillHeight : fillHeight - settingsHeight - gap;

                body.Size = new Size(contentWidth, fillHeight);
                editorCard.SetBounds(0, 0, editorWidth, editorHeight);
                settingsCard.SetBounds(sideBySide ? editorWidth + gap : 0,
                    sideBySide ? 0 : editorHeight + gap, settingsWidth, settingsHeight);
                // The help text wraps inside the editor card, leaving 72 scaled pixels for the
                // card and panel padding around it.
                mathTypeHelp.MaximumSize = new Size(Math.Max(1, editorWidth - Scaled(72)), 0);

                // A zero width means only vertical scrolling is requested.
                viewport.AutoScrollMinSize = new Size(0, contentHeight);
                viewport.PerformLayout();
            }
            finally { reflowing = false; }
        }

        /// <summary>
        /// Returns the settings card height needed at the given outer width. It first gives the
        /// auto-sized hint labels a maximum width so they wrap, then asks the table for its
        /// preferred height and adds the card padding plus 2 scaled pixels.
        /// </summary>
        private int MeasureSettings(int width)
        {
            int controlWidth = Math.Max(1, width - settingsCard.Padding.Horizontal);
            numberingHint.MaximumSize = new Size(controlWidth, 0);
            sizeHint.MaximumSize = new Size(controlWidth, 0);
            layoutHint.MaximumSize = new Size(controlWidth, 0);
            return settings.GetPreferredSize(new Size(controlWidth, 0)).Height
                + settingsCard.Padding.Vertical + Scaled(2);
        }

        /// <summary>
        /// Switches the window between LaTeX input and the MathType panel, updates the size
        /// controls and labels to match, and then re-lays out, since the visible controls change
        /// the settings height.
        /// </summary>
        private void UpdateEditor()
        {
            bool mathType = LastEditor == Editor.MathType;
            input.Visible = !mathType;
            editorFrame.Visible = !mathType;
            mathTypePanel.Visible = mathType;
            snippets.Visible = !mathType;
            preserve.Visible = mathType;
            sizeHint.Visible = mathType;
            // The hint text depends on preserve but is shown only in MathType mode.
            sizeHint.Text = preserve.Checked
                ? "在 MathType 的「大小 → 定义」中设字号。"
                : "按指定字号等比缩放 Word 中的公式。";
            // The font size box is disabled only when MathType mode keeps the sizes already set in
            // MathType.
            size.Enabled = !mathType || !preserve.Checked;
            editorTitle.Text = mathType ? "MathType 公式" : "LaTeX 公式";
            insert.Text = mathType ? "打开 MathType" : "插入公式";
            StyleChoice(wordMode);
            StyleChoice(mathTypeMode);
            ResetStatus();
            Reflow();
        }

        /// <summary>
        /// A hint appears only for an explicit choice that differs from the current column count.
        /// With currentColumns 2, index 1 (single column) shows it, while index 2, or index 0
        /// (follow the insertion point), hides it.
        /// </summary>
        private void UpdateLayoutHint()
        {
            layoutHint.Text = mode.SelectedIndex > 0 && mode.SelectedIndex != currentColumns
                ? "将为公式所在区域切换栏数。" : string.Empty;
            layoutHint.Visible = layoutHint.Text.Length > 0;
            Reflow();
        }

        /// <summary>
        /// The null check covers calls made before the footer label exists during construction. The
        /// method restores the muted colour and the Ctrl+Enter prompt for the current mode.
        /// </summary>
        private void ResetStatus()
        {
            if (status == null) return;
            status.ForeColor = Muted;
            status.Text = LastEditor == Editor.MathType ? "Ctrl + Enter 打开 MathType" : "Ctrl + Enter 插入公式";
        }

        /// <summary>
        /// Validation and insertion failures stay inside the dialog as a status message, and the
        /// window closes with OK only on success.
        /// </summary>
        private void Insert()
        {
            ResetStatus();
            try
            {
                // The restart text is trimmed, so a value made only of spaces arrives empty.
                EquationOptions options = new EquationOptions(input.Text, size.Value, SelectedLayout,
                    format.Text, restart.Text.Trim(), LastEditor, preserve.Checked);
                if (LastEditor == Editor.MathType)
                {
                    // In MathType mode nothing is inserted here. Any exception from this check is
                    // caught below and keeps the dialog open.
                    MathTypeEditor.EnsureAvailable(word);
                    PendingMathType = options;
                    DialogResult = DialogResult.OK;
                    return;
                }

                Word.Range inserted = Equation.Insert(word, doc, location, options, null);
                // Puts the caret one position before the end of the inserted range. It is clamped
                // to one before the end of the document content, so it never lands past the
                // document's final paragraph mark.
                int cursor = Math.Min(inserted.End - 1, doc.Content.End - 1);
                doc.Range(cursor, cursor).Select();
                DialogResult = DialogResult.OK;
            }
            catch (InputException error)
            {
                ShowError(error.Message);
            }
            catch (Exception)
            {
                ShowError("未能插入公式。请确认文档可编辑，并检查公式后重试。");
            }
        }

        private void ShowError(string message)
        {
            status.ForeColor = ErrorColor;
            status.Text = message;
        }

        /// <summary>
        /// Header layout: the title with the fit button aligned right in row 0, then the two engine
        /// buttons spanning both columns in row 1.
        /// </summary>
        private TableLayoutPanel BuildHeader()
        {
            TableLayoutPanel panel = Table(2);
            panel.Margin = new Padding(0, 0, 0, 13);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.Controls.Add(TextLabel("插入带编号公式", 22F, FontStyle.Bold, Ink), 0, 0);
            fit.Anchor = AnchorStyles.Right;
            panel.Controls.Add(fit, 1, 0);
            FlowLayoutPanel engines = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0, 7, 0, 0) };
            engines.Controls.Add(wordMode);
            engines.Controls.Add(mathTypeMode);
            panel.Controls.Add(engines, 0, 1);
            panel.SetColumnSpan(engines, 2);
            return panel;
        }

        private TableLayoutPanel BuildEditor()
        {
            TableLayoutPanel panel = Table(1);
            panel.AutoSize = false;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            panel.Controls.Add(editorTitle, 0, 0);
            panel.Controls.Add(snippets, 0, 1);
            // The LaTeX frame and the MathType panel share this stack, both docked to fill.
            // UpdateEditor keeps only one of them visible.
            Panel stack = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 0) };
            stack.Controls.Add(editorFrame);
            stack.Controls.Add(mathTypePanel);
            panel.Controls.Add(stack, 0, 2);
            return panel;
        }

        /// <summary>
        /// Two columns at 44/56 percent. The size and format fields go on the left, and the column
        /// and restart fields on the right. The heading and all hints span both columns, in rows 0
        /// and 3–6.
        /// </summary>
        private TableLayoutPanel BuildSettings()
        {
            TableLayoutPanel panel = Table(2);
            panel.Dock = DockStyle.Top;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            SettingsSpan(panel, TextLabel("排版设置", 13.5F, FontStyle.Bold, Ink), 0);
            panel.Controls.Add(Field("公式字号（磅）", size, true), 0, 1);
            panel.Controls.Add(Field("栏数", mode, false), 1, 1);
            panel.Controls.Add(Field("编号格式", format, true), 0, 2);
            panel.Controls.Add(Field("起始编号", restart, false), 1, 2);
            SettingsSpan(panel, numberingHint, 3);
            SettingsSpan(panel, preserve, 4);
            SettingsSpan(panel, sizeHint, 5);
            SettingsSpan(panel, layoutHint, 6);
            return panel;
        }

        private TableLayoutPanel BuildFooter(Button cancel)
        {
            TableLayoutPanel footer = Table(2);
            footer.Margin = new Padding(0, 12, 0, 0);
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(status, 0, 0);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = Padding.Empty };
            actions.Controls.Add(cancel);
            actions.Controls.Add(insert);
            footer.Controls.Add(actions, 1, 0);
            // Limits the status label's width to what the buttons leave, but never less than 75
            // scaled pixels, so long errors wrap instead of overlapping the buttons. The width is
            // reassigned only when it changes, to avoid extra layout passes.
            footer.SizeChanged += delegate
            {
                int maximum = Math.Max(Scaled(75), footer.Width - actions.GetPreferredSize(Size.Empty).Width - status.Margin.Horizontal);
                if (status.MaximumSize.Width != maximum) status.MaximumSize = new Size(maximum, 0);
            };
            return footer;
        }

        /// <summary>
        /// A nextField of -1 leaves the caret after the inserted text when wrapping a selection.
        /// Otherwise it is an offset past the wrapped text that selects one character.
        /// </summary>
        private Button Snippet(string label, string opening, string placeholder, string closing, int nextField)
        {
            Button button = ActionButton("Latex" + label, label, false, 54);
            button.Click += delegate
            {
                int start = input.SelectionStart;
                string selected = input.SelectedText;
                string replacement = selected.Length == 0 ? placeholder : selected;
                string snippet = opening + replacement + closing;
                // Checks the length the box would have after replacing the selection, and refuses
                // an insertion that would go past MaxLength.
                if (input.TextLength - input.SelectionLength + snippet.Length > input.MaxLength)
                {
                    ShowError("公式已达到输入长度上限。");
                    return;
                }
                input.SelectedText = snippet;
                // With no selection the placeholder is selected, ready to overtype. For the
                // fraction with "xy" selected at 0, the result "\frac{xy}{b}" selects index 6+2+2
                // = 10, which is "b".
                if (selected.Length == 0)
                    input.Select(start + opening.Length, placeholder.Length);
                else if (nextField >= 0)
                    input.Select(start + opening.Length + replacement.Length + nextField, 1);
                input.Focus();
            };
            return button;
        }

        private static TableLayoutPanel Field(string label, Control control, bool left)
        {
            TableLayoutPanel panel = Table(1);
            panel.Margin = new Padding(0, 11, left ? 12 : 0, 0);
            panel.Controls.Add(TextLabel(label, 9.5F, FontStyle.Regular, Ink), 0, 0);
            panel.Controls.Add(control, 0, 1);
            return panel;
        }

        private static void SettingsSpan(TableLayoutPanel panel, Control item, int row)
        {
            panel.Controls.Add(item, 0, row);
            panel.SetColumnSpan(item, 2);
        }

        private static Label TextLabel(string text, float points, FontStyle style, Color color)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = color,
                Font = new Font("Microsoft YaHei UI", points, style), Margin = new Padding(0, 0, 0, 3) };
        }

        /// <summary>
        /// All layout tables auto-size to their content, and GrowStyle AddRows adds a new row for
        /// any control placed beyond the existing rows.
        /// </summary>
        private static TableLayoutPanel Table(int columns)
        {
            return new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = columns,
                Margin = Padding.Empty, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        }

        /// <summary>
        /// Panels that paint a one-pixel border in the Border colour. The rectangle is drawn one
        /// pixel smaller than the panel because DrawRectangle covers width+1 by height+1 pixels.
        /// </summary>
        private static Panel Card(string name, Color color, Padding padding)
        {
            Panel panel = new Panel { Name = name, BackColor = color, Padding = padding };
            panel.Paint += delegate(object sender, PaintEventArgs args)
            {
                if (panel.Width <= 0 || panel.Height <= 0) return;
                using (Pen pen = new Pen(Border)) args.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };
            return panel;
        }

        /// <summary>
        /// Primary buttons are 37 pixels high with an Accent fill. Other buttons are 34 pixels high
        /// with the Paper fill and the Border outline.
        /// </summary>
        private static Button ActionButton(string name, string text, bool primary, int width)
        {
            Button button = new Button { Name = name, Text = text, MinimumSize = new Size(width, primary ? 37 : 34),
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Paper, ForeColor = primary
                    ? (SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White) : Ink,
                Margin = new Padding(0, 0, 6, 2), UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = primary ? Accent : Border;
            return button;
        }

        /// <summary>
        /// Radio buttons drawn as toggle buttons. Their colours come from StyleChoice.
        /// </summary>
        private static RadioButton EngineChoice(string name, string text)
        {
            return new RadioButton { Name = name, Text = text, Appearance = Appearance.Button,
                TextAlign = ContentAlignment.MiddleCenter, AutoSize = true,
                MinimumSize = new Size(124, 35), Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        }

        /// <summary>
        /// Recolours a toggle to show whether it is checked. CheckedBackColor is also set to Accent
        /// so the flat style's own checked colour matches.
        /// </summary>
        private static void StyleChoice(RadioButton button)
        {
            button.BackColor = button.Checked ? Accent : Paper;
            button.ForeColor = button.Checked
                ? (SystemInformation.HighContrast ? SystemColors.HighlightText : Color.White) : Ink;
            button.FlatAppearance.BorderColor = button.Checked ? Accent : Border;
            button.FlatAppearance.CheckedBackColor = Accent;
        }
    }
}
