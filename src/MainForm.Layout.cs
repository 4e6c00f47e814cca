using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    private static readonly Color Panel2 = Color.FromArgb(27, 32, 36);

    /// <summary>
    /// Hosts the HTML page in WebView2. Where the WebView2 runtime cannot start (no runtime, or no
    /// Windows at all) the host shows the classic tabs of BuildLayout instead.
    /// </summary>
    private Control BuildVisualLayout()
    {
        _visualHost = new WinForms.Panel { Dock = DockStyle.Fill, BackColor = Ink };
        try
        {
            // Asking for the runtime version fails at once where WebView2 cannot run, so the
            // window never flashes an empty page before the classic tabs.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            _visualView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Ink };
            _visualHost.Controls.Add(_visualView);
        }
        catch (Exception)
        {
            ShowClassicLayout();
            return _visualHost;
        }
        _visualTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _visualTimer.Tick += async (_, _) => await PushVisualStateAsync();
        Load += async (_, _) => await InitializeVisualAsync();
        FormClosed += (_, _) => _visualTimer?.Stop();
        return _visualHost;
    }

    private async Task InitializeVisualAsync()
    {
        if (_visualReady || _visualInitializing || _visualView == null) return;
        _visualInitializing = true;
        try
        {
            await _visualView.EnsureCoreWebView2Async();
            _visualView.CoreWebView2.WebMessageReceived += async (_, e) => await HandleVisualMessageAsync(e.WebMessageAsJson);
            _visualView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                // State is posted only once the page's script is listening.
                _visualReady = true;
                await PushVisualStateAsync();
                _visualTimer.Start();
            };
            _visualView.NavigateToString(VisualHtml);
        }
        catch (Exception)
        {
            // The continuation runs on the UI thread, so the controls can be swapped here.
            ShowClassicLayout();
        }
        finally { _visualInitializing = false; }
    }

    private void ShowClassicLayout()
    {
        _visualReady = false;
        _visualTimer?.Stop();
        _visualHost.Controls.Clear();
        _visualView?.Dispose();
        _visualView = null;
        _visualHost.Controls.Add(BuildLayout());
    }

    // primary:false marks a card's one main action, which gets the accent style; primary:true is
    // the plain secondary style of every other button.
    private System.Windows.Forms.Button Button(string text, EventHandler handler, bool primary)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            Padding = new Padding(10, 4, 10, 4), Margin = new Padding(0, 4, 8, 4), MinimumSize = new Size(220, 36),
            BackColor = primary ? Panel2 : Accent, ForeColor = primary ? Color.White : Ink,
            Font = new Font("Segoe UI", 10, primary ? FontStyle.Regular : FontStyle.Bold),
        };
        button.FlatAppearance.BorderColor = primary ? Color.FromArgb(52, 67, 76) : Accent;
        button.Click += handler;
        return button;
    }

    private FlowLayoutPanel Buttons(params System.Windows.Forms.Button[] buttons)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        row.Controls.AddRange(buttons);
        return row;
    }

    // Labels wrap at a fixed width so long explanations stay inside their card.
    private static Label Muted(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = MutedColor, Margin = new Padding(0, 3, 0, 6) };

    private static Label Kicker(string text) => new() { Text = text, AutoSize = true, ForeColor = Accent, Font = new Font("Segoe UI", 8, FontStyle.Bold), Margin = new Padding(0, 10, 0, 3) };

    private static Label Heading(string text) => new() { Text = text, AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) };

    private static Control Spacer(int px) => new WinForms.Panel { Width = 1, Height = px, Margin = Padding.Empty };

    private static FlowLayoutPanel Stack(bool vertical) => new()
    {
        Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
        FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight, Padding = new Padding(4), BackColor = Color.Transparent,
    };

    private static WinForms.Panel NewCard(bool padded) => new()
    {
        Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Panel,
        Padding = padded ? new Padding(18) : Padding.Empty, Margin = new Padding(6),
    };

    private static TabPage NewTab(string title) => new(title) { BackColor = Ink, ForeColor = Color.White, Padding = new Padding(8) };

    private static Control InfoLine(string label, string value)
    {
        var line = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        line.Controls.Add(new Label { Text = label, AutoSize = false, Width = 130, ForeColor = MutedColor });
        line.Controls.Add(new Label { Text = value, AutoSize = true, ForeColor = Color.White });
        return line;
    }

    private static Label BigCode(string text) => new() { Text = text, AutoSize = true, ForeColor = MutedColor, Font = new Font("Consolas", 26, FontStyle.Bold), Margin = new Padding(0, 2, 0, 4) };

    private static ProgressBar Progress() => new() { Width = 340, Height = 10, Minimum = 0, Maximum = 100, Margin = new Padding(0, 6, 0, 6) };

    /// <summary>
    /// Two cards side by side at the given percentages, in a panel that scrolls when the cards are
    /// taller than the tab.
    /// </summary>
    private static Control ScrollableTwoColumn(Control left, Control right, int leftPercent, int rightPercent)
    {
        var scroller = new WinForms.Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ink };
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, RowCount = 1, BackColor = Ink };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, leftPercent));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, rightPercent));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(left, 0, 0);
        grid.Controls.Add(right, 1, 0);
        scroller.Controls.Add(grid);
        return scroller;
    }

    private static void DrawTab(TabControl tabs, DrawItemEventArgs e)
    {
        var selected = e.Index == tabs.SelectedIndex;
        var bounds = tabs.GetTabRect(e.Index);
        using (var back = new SolidBrush(selected ? Panel : Ink)) e.Graphics.FillRectangle(back, bounds);
        if (selected) using (var line = new SolidBrush(Accent)) e.Graphics.FillRectangle(line, bounds.X, bounds.Bottom - 3, bounds.Width, 3);
        TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, tabs.Font, bounds, selected ? Color.White : MutedColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void ShowError(Exception ex)
    {
        SetBusy(false);
        // Task and reflection wrappers hide the message the user needs.
        while ((ex is AggregateException || ex is System.Reflection.TargetInvocationException) && ex.InnerException != null) ex = ex.InnerException;
        MessageBox.Show(this, ex.Message, "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void OpenUrl(string url)
    {
        try
        {
            try { using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            // Mono hands a web address to no browser itself; the desktop's opener does.
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { using var _ = Process.Start("xdg-open", "\"" + url + "\""); }
        }
        catch (Exception ex) { ShowError(ex); }
    }
}
