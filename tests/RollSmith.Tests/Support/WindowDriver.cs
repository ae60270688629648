using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

[assembly: RollSmith.Tests.OnThisThread]

namespace RollSmith.Tests;

/// <summary>
/// Mono's WindowsFormsSynchronizationContext posts to one control made by the first thread that
/// used it; xunit runs test classes on different threads, so before each test that control is
/// swapped for one of the test's thread (whose message loop the test pumps).
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class OnThisThreadAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    [ThreadStatic] private static Control? _threadControl;
    private static readonly FieldInfo? InvokeControlField = typeof(WindowsFormsSynchronizationContext)
        .GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);

    public override void Before(MethodInfo methodUnderTest) => Bind();

    public static void Bind()
    {
        if (InvokeControlField == null) return;
        if (_threadControl == null)
        {
            // Making a control installs Mono's context on this thread; a test that is no window's keeps its own.
            var keep = SynchronizationContext.Current;
            _threadControl = new Control();
            _threadControl.CreateControl();
            SynchronizationContext.SetSynchronizationContext(keep);
        }
        InvokeControlField.SetValue(null, _threadControl);
    }
}

/// <summary>
/// Opens the real main window in the scratch data folder and drives it as a user does: menu
/// items, keys and mouse events, pumping the message loop until a condition holds. Dialogs a
/// test expects are answered by <see cref="OnDialog"/>; any other dialog fails the test.
/// </summary>
internal sealed class WindowDriver : IDisposable
{
    public readonly MainForm Form;
    private readonly SynchronizationContext? _oldContext = SynchronizationContext.Current;
    private readonly List<Exception> _crashes = new();
    private readonly Queue<Func<Form, bool>> _answers = new();
    private readonly System.Windows.Forms.Timer _dialogTimer = new() { Interval = 50 };
    private readonly List<string> _unexpected = new();

    /// <param name="settings">Changes to the settings the window starts with.</param>
    /// <param name="answerFirst">The answer to a dialog the window opens as it starts.</param>
    public WindowDriver(Action<AppSettings>? settings = null, Func<Form, bool>? answerFirst = null)
    {
        // Continuations of the window's async handlers run on this thread, as in the program.
        OnThisThreadAttribute.Bind();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Application.ThreadException += OnCrash;
        var s = new AppSettings { FileAssocAsked = true, CheckUpdatesOnStartup = false, AutoConnect = false };
        s.Protocol!.ScanSeconds = 1;
        settings?.Invoke(s);
        s.Save();
        if (answerFirst != null) _answers.Enqueue(answerFirst);
        _dialogTimer.Tick += (_, _) => AnswerDialogs();
        _dialogTimer.Start();
        Form = new MainForm();
        Form.Show();
        Pump(() => Form.Visible, 2000);
        Pump(() => false, 100);
    }

    private void OnCrash(object? sender, ThreadExceptionEventArgs e) => _crashes.Add(e.Exception);

    /// <summary>The answer to the next dialog that opens: true once it is dealt with.</summary>
    public void OnDialog(Func<Form, bool> answer) => _answers.Enqueue(answer);

    /// <summary>The dialogs still to be answered.</summary>
    public int PendingDialogs => _answers.Count;

    private void AnswerDialogs()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f == Form || !f.Visible || f.IsDisposed) continue;
            if (_answers.Count > 0)
                try { if (_answers.Peek()(f)) _answers.Dequeue(); }
                catch (Exception e) { _crashes.Add(e); _answers.Dequeue(); f.Close(); }
            else { _unexpected.Add(f.GetType().Name + ": " + f.Text + " " + Texts(f)); f.Close(); }
        }
    }

    /// <summary>All texts of a form's controls, e.g. to read a message box.</summary>
    public static string Texts(Control c) => string.Join(" ", c.Controls.Cast<Control>().Select(x => x.Text + " " + Texts(x)));

    /// <summary>The text of a message box (Mono draws it, so it is no control's text).</summary>
    public static string MessageText(Form f) => Texts(f) + string.Concat(f.GetType()
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.FieldType == typeof(string)).Select(x => " " + x.GetValue(f)));

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Presses the button with this text (a message box's "Yes", a dialog's OK).</summary>
    public static bool Press(Form f, string text)
    {
        var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);
        b?.PerformClick();
        return b != null;
    }

    /// <summary>Presses a dialog's OK (its accept button).</summary>
    public static bool Accept(Form f)
    {
        f.AcceptButton.PerformClick();
        return true;
    }

    /// <summary>Types into a dialog's only text box and presses OK.</summary>
    public static Func<Form, bool> Typing(string text) => f =>
    {
        All(f).OfType<TextBox>().Single().Text = text;
        return Accept(f);
    };

    /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> until, int ms = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    private static FieldInfo FieldOf(Type t, string name) =>
        t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        ?? FieldOf(t.BaseType ?? throw new MissingFieldException(name), name);

    public T Get<T>(string field) => Get<T>(Form, field);
    public static T Get<T>(object o, string field) => (T)FieldOf(o.GetType(), field).GetValue(o)!;
    public void Set(string field, object? value) => FieldOf(Form.GetType(), field).SetValue(Form, value);

    /// <summary>Calls a non-public method, e.g. a control's OnMouseDown.</summary>
    public static object? Call(object o, string method, params object[] args)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m != null)
                try { return m.Invoke(o, args); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        }
        throw new MissingMethodException(o.GetType().Name, method);
    }

    public object? Call(string method, params object[] args) => Call(Form, method, args);

    public LabelDocument Doc => Get<LabelDocument>("_doc");
    public LabelCanvas Canvas => Get<LabelCanvas>("_canvas");
    public AppSettings Settings => Get<AppSettings>("_s");
    public string Status => Get<ToolStripStatusLabel>("_stStatus").Text;

    /// <summary>Every item of the menu bar, submenus included.</summary>
    public IEnumerable<ToolStripMenuItem> MenuItems() => Items(Form.MainMenuStrip!.Items);

    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Items(i.DropDownItems)));

    /// <summary>The menu item with this text key, as the user sees it.</summary>
    public ToolStripMenuItem Item(string key) => MenuItems().First(i => i.Text == Loc.T(key));

    /// <summary>Clicks the menu item; submenus are filled first, as opening them does.</summary>
    public void Click(string key)
    {
        var item = Item(key);
        Assert(item.Enabled, key + " is disabled");
        item.PerformClick();
        Pump(() => false, 50);
    }

    /// <summary>Opens a submenu, its parents first (which fills it), and closes them again.</summary>
    public List<ToolStripItem> Open(ToolStripMenuItem menu)
    {
        var chain = new List<ToolStripMenuItem>();
        for (var m = menu; m != null; m = m.OwnerItem as ToolStripMenuItem) chain.Insert(0, m);
        chain.ForEach(m => m.ShowDropDown());
        Pump(() => false, 50);
        var items = menu.DropDownItems.Cast<ToolStripItem>().ToList();
        chain.AsEnumerable().Reverse().ToList().ForEach(m => m.HideDropDown());
        return items;
    }

    /// <summary>A key as the window gets it: menu shortcuts through the form, else the focused control.</summary>
    public void Key(Keys keys, Control? to = null)
    {
        var msg = new Message { HWnd = Form.Handle, Msg = 0x100, WParam = (IntPtr)(int)(keys & Keys.KeyCode) };
        if (to == null) { Assert((bool)Call(Form, "ProcessCmdKey", msg, keys)!, keys + " not handled"); return; }
        Call(to, "OnKeyDown", new KeyEventArgs(keys));
    }

    /// <summary>A left-button press, optional drag and release on a control, in its client pixels.</summary>
    public static void Mouse(Control c, Point down, Point? up = null, MouseButtons button = MouseButtons.Left, int clicks = 1)
    {
        var to = up ?? down;
        Call(c, "OnMouseDown", new MouseEventArgs(button, clicks, down.X, down.Y, 0));
        if (to != down)
            for (int i = 1; i <= 4; i++)
                Call(c, "OnMouseMove", new MouseEventArgs(button, 0, down.X + (to.X - down.X) * i / 4, down.Y + (to.Y - down.Y) * i / 4, 0));
        Call(c, "OnMouseUp", new MouseEventArgs(button, clicks, to.X, to.Y, 0));
        if (clicks == 2) Call(c, "OnMouseDoubleClick", new MouseEventArgs(button, 2, to.X, to.Y, 0));
        Pump(() => false, 30);
    }

    /// <summary>The canvas pixel over a point of the label, in millimetres.</summary>
    public Point OnCanvas(double xMm, double yMm)
    {
        var p = (PointF)Call(Canvas, "MmToScreen", xMm, yMm)!;
        return Point.Round(p);
    }

    /// <summary>The centre of an element on the canvas.</summary>
    public Point OnCanvas(LabelElement e) => OnCanvas(e.X + e.Width / 2, e.Y + e.Height / 2);

    private static void Assert(bool ok, string what) { if (!ok) throw new Xunit.Sdk.XunitException(what); }

    public void Dispose()
    {
        try
        {
            Set("_dirty", false);
            Form.Close();
            Pump(() => false, 50);
            Assert(_answers.Count == 0, "Expected dialog(s) did not open: " + _answers.Count);
            Assert(_unexpected.Count == 0, "Unexpected dialog(s): " + string.Join(" | ", _unexpected));
            Assert(_crashes.Count == 0, "Crash: " + string.Join("\n", _crashes));
        }
        finally
        {
            _dialogTimer.Dispose();
            Form.Dispose();
            Application.ThreadException -= OnCrash;
            SynchronizationContext.SetSynchronizationContext(_oldContext);
        }
    }
}
