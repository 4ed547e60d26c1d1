/*
 * Drives LogForm and ConfigForm on a real message loop, finding controls by walking the whole
 * control tree and pumping events so that work posted to the UI thread has run before each
 * assertion. The log test covers lines logged before and after the form opened, clearing, and the
 * debug checkbox. The config test checks that the certificate saved from the list is the one that
 * later lookups and signing selection return.
 */
using System.Windows.Forms;
using DravaTo.Forms;
using DravaTo.Logging;
using Serilog;
using Xunit;

namespace DravaTo.Tests;

/// <summary>The log and settings windows, under Xvfb.</summary>
[Collection("service")]
public class FormTests
{
    /// <summary>
    /// Depth-first, with each control listed before its children, so controls nested in panels are
    /// found too.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Five rounds of DoEvents with 60 ms sleeps, about 300 ms in all, give queued UI work time to
    /// run.
    /// </summary>
    private static void Pump()
    {
        for (int i = 0; i < 5; i++)
        {
            Application.DoEvents();
            Thread.Sleep(60);
        }
    }

    [Fact]
    public void LogForm_ShowsEarlierAndLiveLines_ClearsAndSwitchesDebug()
    {
        Log.Information("dòng trước khi mở");
        using var form = new LogForm();
        form.Show();
        Pump();
        Log.Information("dòng sau khi mở");
        Pump();
        var box = All(form).OfType<TextBox>().Single();
        Assert.Contains("[INF] dòng trước khi mở", box.Text);
        Assert.Contains("[INF] dòng sau khi mở", box.Text);

        All(form).OfType<Button>().Single(b => b.Text == "Xóa log").PerformClick();
        Log.Debug("gỡ lỗi khi tắt");
        var debug = All(form).OfType<CheckBox>().Single();
        debug.Checked = true;
        Log.Debug("gỡ lỗi khi bật");
        Pump();
        debug.Checked = false;

        Assert.DoesNotContain("trước khi mở", box.Text);
        Assert.DoesNotContain("gỡ lỗi khi tắt", box.Text);
        Assert.Contains("[DBG] gỡ lỗi khi bật", box.Text);
        Assert.False(LoggingSetup.IsDebugEnabled);
        // Subscribe hands back the sink's kept lines. The earlier line must be gone there as well,
        // so clearing empties the sink's history and not only the text box.
        UiLogSink.Instance.Subscribe(_ => { }, out var kept);
        Assert.DoesNotContain(kept, line => line.Contains("trước khi mở"));
    }

    [Fact]
    public void ConfigForm_SavesTheChosenCertificate_ThatSigningThenUses()
    {
        var thumbprint = TestFiles.TokenCertificate().Thumbprint;
        using (var form = new ConfigForm())
        {
            form.Show();
            var list = All(form).OfType<ListView>().Single();
            list.Items.Cast<ListViewItem>().Single(i => i.Text == TestFiles.TokenCertificate().Subject).Selected = true;
            All(form).OfType<Button>().Single(b => b.Text == "Lưu").PerformClick();
        }

        Assert.Equal(thumbprint, ConfigForm.GetConfig().SavedCertThumbprint);
        Assert.Equal(thumbprint, PdfSignerUtil.LoadCertificateFromConfig().Thumbprint);
        Assert.Equal(thumbprint, SignerService.SelectCertificateWithWindowsUI(false).Thumbprint);
        // Removed at the end so that later tests in the collection find no saved thumbprint.
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"));
    }
}
