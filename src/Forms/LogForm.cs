/*
 * Shows log lines from UiLogSink in a read-only text box. The sink callback only adds lines to a
 * concurrent queue, and a WinForms timer drains that queue on the UI thread every 100 ms. The
 * first time the form is shown it subscribes and receives a snapshot of lines the sink already
 * holds, which go through the same queue. Closing or disposing the form stops the timer and
 * unsubscribes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DravaTo.Forms;

public sealed class LogForm : Form
{
    private const int FlushIntervalMs = 100;

    private readonly TextBox _logTextBox;
    private readonly System.Windows.Forms.Timer _flushTimer;
    /// <summary>
    /// The same delegate instance is given to Subscribe and to Unsubscribe.
    /// </summary>
    private readonly Action<string> _onLineAppended;
    private readonly ConcurrentQueue<string> _pending = new();
    /// <summary>
    /// True while subscribed to the sink. It prevents a second subscription if the form is shown
    /// again, and lets Detach act once even though OnFormClosed and Dispose both call it.
    /// </summary>
    private bool _attached;

    public LogForm()
    {
        Text = "DravaTo — Nhật ký";
        ClientSize = new Size(800, 500);
        MinimumSize = new Size(500, 300);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;

        try
        {
            Icon = new Icon(new MemoryStream(Resource1.logo));
        }
        catch { }

        var label = new Label
        {
            Text = "Nhật ký Signing Service",
            Dock = DockStyle.Top,
            Height = 25,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(5, 5, 0, 0)
        };

        _logTextBox = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9),
            BackColor = Color.FromArgb(30, 30, 30),
            ForeColor = Color.LightGreen
        };

        var clearBtn = new Button
        {
            Text = "Xóa log",
            Dock = DockStyle.Right,
            Width = 100
        };
        clearBtn.Click += (_, _) =>
        {
            // The queue is cleared too, so lines received but not yet flushed do not reappear on
            // the next tick.
            _pending.Clear();
            _logTextBox.Clear();
            DravaTo.Logging.UiLogSink.Instance.Clear();
        };

        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 30
        };

        var debugCheck = new CheckBox
        {
            Text = "Hiện log debug",
            AutoSize = true,
            Checked = DravaTo.Logging.LoggingSetup.IsDebugEnabled,
            ForeColor = Color.LightGray,
            Location = new Point(8, 6)
        };
        debugCheck.CheckedChanged += (_, _) =>
        {
            DravaTo.Logging.LoggingSetup.SetDebug(debugCheck.Checked);
            Serilog.Log.Information(debugCheck.Checked ? "Đã bật log debug" : "Đã tắt log debug");
        };

        bottomPanel.Controls.Add(clearBtn);
        bottomPanel.Controls.Add(debugCheck);

        Controls.Add(_logTextBox);
        Controls.Add(label);
        Controls.Add(bottomPanel);

        _onLineAppended = OnLineAppended;

        _flushTimer = new System.Windows.Forms.Timer { Interval = FlushIntervalMs };
        _flushTimer.Tick += (_, _) => FlushPending();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (!_attached)
        {
            _attached = true;
            // Earlier lines come back in the snapshot and are queued like live lines.
            DravaTo.Logging.UiLogSink.Instance.Subscribe(_onLineAppended, out var snapshot);
            foreach (var line in snapshot)
                _pending.Enqueue(line);
        }

        // Flushes immediately so the snapshot appears without waiting for the first tick.
        FlushPending();
        _flushTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Detach();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Detach();
            _flushTimer?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Detach()
    {
        if (!_attached)
            return;

        _attached = false;
        _flushTimer?.Stop();
        DravaTo.Logging.UiLogSink.Instance.Unsubscribe(_onLineAppended);
    }

    private void OnLineAppended(string line)
    {
        _pending.Enqueue(line);
    }

    private void FlushPending()
    {
        // When the form or box is disposed, this returns without draining, and queued lines stay
        // where they are.
        if (IsDisposed || _logTextBox.IsDisposed)
            return;

        // All queued lines are joined into one AppendText, so a burst of 50 lines updates the box
        // once per tick rather than 50 times.
        var sb = new StringBuilder();
        while (_pending.TryDequeue(out var line))
            sb.Append(line).Append(Environment.NewLine);

        if (sb.Length == 0)
            return;

        _logTextBox.AppendText(sb.ToString());
        // Moving the caret to the end before scrolling keeps the newest line visible.
        _logTextBox.SelectionStart = _logTextBox.Text.Length;
        _logTextBox.ScrollToCaret();
    }
}
