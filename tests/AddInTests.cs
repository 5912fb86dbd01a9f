/*
 * Exercises the equation add-in against the Word stub model. Each test builds its own Application
 * and a Document from plain text, whose \r, \f, \x07 and \x13…\x15 marks stand for paragraph ends,
 * section breaks, cell ends and fields. It then drives the dialog, Equation, Connect, options or
 * XmlMath classes and reads the resulting text, font sizes, section columns, shapes or field
 * results back through the stub's ranges. No state is shared between tests.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using WordEquationTools;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

public class AddInTests {
    /// <summary>
    /// The field code the tests expect around each number the add-in inserts; with a restart the
    /// code gains a \r switch, as in Seq + "\\r 5 ".
    /// </summary>
    const string Seq = " SEQ WordEquationToolsNumber \\* ARABIC ";
    static string Field(string code, string result) { return "\x13" + code + "\x14" + result + "\x15"; }
    /// <summary>
    /// Searches nested controls by Name; Single fails the test unless exactly one control has that
    /// name.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control { return (T)form.Controls.Find(name, true).Single(); }

    [Fact]
    public void DialogInsertsNumberedEquationAndStaysOpenOnMistakes() {
        var word = new Word.Application();
        var doc = new Word.Document(word, "前文\r\r后文");
        // In "前文\r\r后文" positions 0 to 2 hold 前, 文 and the first mark, so position 3 is the empty
        // middle paragraph, where the equation goes.
        using (var dialog = new EquationDialog(word, doc, doc.Range(3, 3), 12, Editor.Word, "({n})", 1)) {
            dialog.Show();
            Find<TextBox>(dialog, "Latex").Text = @"\frac{a}{b} + \sqrt[3]{x} = x_i^2";
            Find<NumericUpDown>(dialog, "EquationFontSize").Value = 14;
            Find<TextBox>(dialog, "NumberFormat").Text = "(x)";
            // The first attempt uses a format without {n}. The status label must name the
            // placeholder and the document must stay as built, with only the final \r the Document
            // constructor appends.
            Find<Button>(dialog, "InsertFormula").PerformClick();
            Assert.Contains("{n}", Find<Label>(dialog, "InputStatus").Text);
            Assert.Equal("前文\r\r后文\r", doc.Content.Text);
            // Because the dialog stays open, the same controls are corrected and the insert is
            // retried, now with a prefix and a restart at 5.
            Find<TextBox>(dialog, "NumberFormat").Text = "(2-{n})";
            Find<TextBox>(dialog, "NumberRestart").Text = "5";
            Find<Button>(dialog, "InsertFormula").PerformClick();
        }
        // The expected line is a tab, the equation in the stub's linear rendering, a tab, then the
        // format split around a SEQ field whose code restarts at 5 and whose result is 5.
        string line = "\t(a)/(b)+√(3&x)=x_(i)^(2)\t(2-" + Field(Seq + "\\r 5 ", "5") + ")";
        Assert.Equal("前文\r" + line + "\r后文\r", doc.Content.Text);
        // The line starts at 3 with its tab, so 4 up to the second tab covers exactly the equation
        // text, which must carry the 14 points set in the dialog.
        Assert.Equal(14, doc.Range(4, 3 + line.IndexOf('\t', 1)).Font.Size);
        // 3 + line.Length is where the new paragraph's mark sits, so the caret is left at the end
        // of the inserted line.
        Assert.Equal(3 + line.Length, word.Selection.Range.Start);
    }

    [Fact]
    public void ExampleFillsAnEmptyBoxAndSnippetsWrapTheSelection() {
        var word = new Word.Application();
        var doc = new Word.Document(word, "");
        using (var dialog = new EquationDialog(word, doc, doc.Range(0, 0), 12, Editor.Word, "({n})", 1)) {
            dialog.Show();
            TextBox latex = Find<TextBox>(dialog, "Latex");
            // An empty box takes the example. A snippet wraps the selected text, and on an empty
            // box it inserts its template with the first placeholder selected.
            Find<Button>(dialog, "LatexExample").PerformClick();
            Assert.Equal(@"\frac{a}{b} + \sqrt{x} = x_i^2", latex.Text);
            latex.Text = "x+y";
            latex.Select(0, 3);
            Find<Button>(dialog, "Latex根号").PerformClick();
            Assert.Equal(@"\sqrt{x+y}", latex.Text);
            latex.Text = "";
            Find<Button>(dialog, "Latex分式").PerformClick();
            Assert.Equal(@"\frac{a}{b}", latex.Text);
            Assert.Equal("a", latex.SelectedText);
        }
    }

    [Fact]
    public void MathTypeObjectIsScaledToTheChosenSize() {
        var word = new Word.Application();
        // Without an installed AddIn named like the MathType template the check throws; adding one
        // also lets the stub's Run insert its object.
        Assert.Throws<InputException>(() => MathTypeEditor.EnsureAvailable(word));
        word.AddIns.Add(new Word.AddIn { Name = "MathType Commands 2016.dotm", Installed = true });
        var doc = new Word.Document(word, "");
        var options = new EquationOptions("", 18, Layout.FollowPosition, "({n})", "", Editor.MathType, false);
        Word.Range line = Equation.Insert(word, doc, doc.Range(0, 0), options, null);
        Assert.StartsWith("\t\x01\t(", line.Text);
        Word.InlineShape shape = line.InlineShapes[1];
        // The stub inserts a 72 by 18 object, so 108 by 27 is that object scaled by 1.5 on both
        // sides for the 18-point option, with its aspect ratio locked.
        Assert.Equal(new[] { 108f, 27f }, new[] { shape.Width, shape.Height });
        Assert.Equal(Microsoft.Office.Core.MsoTriState.msoTrue, shape.LockAspectRatio);
    }

    [Fact]
    public void TwoColumnsGetASectionOfTheirOwn() {
        var word = new Word.Application();
        var doc = new Word.Document(word, "前文\r中后");
        var options = new EquationOptions("x", 12, Layout.TwoColumns, "({n})", "");
        // "前文\r中后" puts 后 at 4, so the insertion falls inside the second paragraph. That paragraph
        // is split, and section breaks before and after the equation line give it a section of its
        // own.
        Word.Range line = Equation.Insert(word, doc, doc.Range(4, 4), options, null);
        Assert.Equal("前文\r中\r\f" + line.Text + "\f后\r", doc.Content.Text);
        // These are the column counts at the start, on the equation line and at the last
        // character; only the middle section has two.
        Assert.Equal(new[] { 1, 2, 1 }, new[] { 0, line.Start, doc.Content.End - 1 }
            .Select(at => doc.Range(at, at).Sections[1].PageSetup.TextColumns.Count));
        // \x07 ends a table cell in the stub, so range 0 to 1 lies in a table, and the other range
        // is marked as a footnote. Both must be refused and the text left as built.
        var table = new Word.Document(word, "格\x07后");
        Word.Range footnote = table.Range(3, 3);
        footnote.StoryType = Word.WdStoryType.wdFootnotesStory;
        foreach (Word.Range outside in new[] { table.Range(0, 1), footnote })
            Assert.Throws<InputException>(() => Equation.Insert(word, table, outside, options, null));
        Assert.Equal("格\x07后\r", table.Content.Text);
    }

    [Fact]
    public void UpdateNumbersRenumbersOnlyTheAddInsUnlockedFields() {
        // Six fields: four add-in numbers (one restarting at 10), a SEQ of another name, and a
        // sixth add-in number that is then locked.
        var doc = new Word.Document(new Word.Application(), Field(Seq, "7") + "\r" + Field(" SEQ Figure \\* ARABIC ", "9") + "\r" +
            Field(Seq, "1") + Field(Seq + "\\r 10 ", "1") + Field(Seq, "1") + Field(Seq, "1"));
        doc.Content.Fields[6].Locked = true;
        Assert.Equal(5, Equation.UpdateNumbers(doc));
        // The add-in's unlocked fields count 1 and 2, then 10 and 11 from the restart. The other
        // SEQ keeps 9 and the locked field keeps 1.
        Assert.Equal(new[] { "1", "9", "2", "10", "11", "1" }, doc.Content.Fields.Select(f => f.Result.Text));
    }

    [Fact]
    public void NumbersFollowSavesAndSelectionMovesOnlyWhileConnected() {
        var word = new Word.Application();
        var doc = new Word.Document(word, Field(Seq, "5"));
        Word.Range result = doc.Content.Fields[1].Result;
        var addIn = new Connect();
        Array custom = new object[0];
        addIn.OnConnection(word, Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
        addIn.OnStartupComplete(ref custom);
        // Once connected, saving renumbers the field from 5 to 1 before the save goes through.
        doc.Save();
        Assert.Equal("1", result.Text);
        result.Text = "5";
        // A selection change also renumbers. Messages are pumped for up to five seconds, so the
        // update may arrive through the message loop rather than during Select.
        doc.Range(0, 0).Select();
        for (DateTime until = DateTime.Now.AddSeconds(5); result.Text != "1" && DateTime.Now < until; ) Application.DoEvents();
        Assert.Equal("1", result.Text);
        addIn.OnBeginShutdown(ref custom);
        addIn.OnDisconnection(Extensibility.ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        // After disconnection the save hook is gone, so the restored 5 stays.
        result.Text = "5";
        doc.Save();
        Assert.Equal("5", result.Text);
    }

    [Fact]
    public void RibbonActionsAreConnectMethods() {
        var connect = new Connect();
        var actions = XDocument.Parse(connect.GetCustomUI("Microsoft.Word.Document")).Descendants().Attributes("onAction").ToList();
        // Each onAction value must name a Connect method taking IRibbonControl, since WordHost
        // invokes callbacks by that name through reflection.
        Assert.Equal(2, actions.Count);
        Assert.All(actions, a => Assert.NotNull(typeof(Connect).GetMethod(a.Value, new[] { typeof(Microsoft.Office.Core.IRibbonControl) })));
        // Ribbon IDs other than a Word document's get no markup.
        Assert.Null(connect.GetCustomUI("Microsoft.Outlook.Mail.Read"));
    }

    [Fact]
    public void OptionsRefuseMistakes() {
        // Refused: sizes 5.5 and 12.25, a format without {n} or with it twice, a format holding a
        // newline, and restarts of 0 and -3.
        foreach (Action bad in new Action[] {
            () => new EquationOptions("x", 5.5m, Layout.FollowPosition, "({n})", ""),
            () => new EquationOptions("x", 12.25m, Layout.FollowPosition, "({n})", ""),
            () => new EquationOptions("x", 12, Layout.FollowPosition, "(n)", ""),
            () => new EquationOptions("x", 12, Layout.FollowPosition, "{n}-{n}", ""),
            () => new EquationOptions("x", 12, Layout.FollowPosition, "({n})\n", ""),
            () => new EquationOptions("x", 12, Layout.FollowPosition, "({n})", "0"),
            () => new EquationOptions("x", 12, Layout.FollowPosition, "({n})", "-3") })
            Assert.Throws<InputException>(bad);
        var options = new EquationOptions("x", 10.5m, Layout.OneColumn, "(A-{n})", "3");
        // 10.5 points is accepted. The format splits around {n} into Before and After, and the
        // restart text becomes the int 3.
        Assert.Equal(new object[] { "(A-", ")", 3 }, new object[] { options.Before, options.After, options.Restart });
    }

    [Fact]
    public void LatexBecomesOfficeMathOrAReadableMistake() {
        XNamespace m = XmlMath.M, w = XmlMath.W;
        XElement math = XmlMath.FromLatex(@"\sin\alpha_1^2 \le \frac ab", 10.5m);
        // w:sz counts half-points, as in WordprocessingML, so 10.5 points is 21 on every run.
        Assert.Equal(new[] { "21" }, math.Descendants(w + "sz").Select(e => e.Attribute(w + "val").Value).Distinct());
        // Exactly one run carries m:sty, and its text is the function name sin.
        Assert.Equal("sin", math.Descendants(m + "sty").Single().Parent.Parent.Value);
        // α with both scripts becomes one m:sSubSup, the third child holds ≤, and \frac ab becomes
        // an m:f whose text is ab.
        Assert.Equal("α12≤ab", math.Element(m + "sSubSup").Value + math.Elements().ElementAt(2).Value + math.Element(m + "f").Value);
        // Blank input, unbalanced braces, an unclosed optional argument, an unknown command, a
        // missing \frac argument and a double superscript are all refused.
        foreach (string bad in new[] { " ", "{x", "x}", @"\sqrt[3{x}", @"\foo", @"\frac{a}", "x^2^3" })
            Assert.Throws<InputException>(() => XmlMath.FromLatex(bad, 12));
    }
}
