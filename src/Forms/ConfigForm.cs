/*
 * Lists the certificates that have a private key, as returned by
 * PdfSignerUtil.GetAvailableCertificates, and preselects the row whose thumbprint matches the one
 * saved in config.json. When the user saves, the chosen certificate's subject and thumbprint are
 * written back to config.json and the window closes. GetConfig and SaveConfig are static and read
 * or write the whole file as UTF-8 JSON, so other code can use them without opening the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using DravaTo.Model;

namespace DravaTo.Forms;

/// <summary>
/// Settings window: the default signing certificate, kept in config.json in the application's
/// base directory (the file PdfSignerUtil.LoadCertificateFromConfig reads).
/// </summary>
public sealed class ConfigForm : Form
{
    private static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

    private readonly ListView _certList;
    private readonly List<TortazoCertificateInfo> _certs;

    public ConfigForm()
    {
        Text = "DravaTo — Cấu hình";
        ClientSize = new Size(700, 350);
        MinimumSize = new Size(500, 250);
        StartPosition = FormStartPosition.CenterScreen;

        try
        {
            // If the embedded logo cannot be read as an icon, the exception is swallowed and the
            // form keeps the default icon.
            Icon = new Icon(new MemoryStream(Resource1.logo));
        }
        catch { }

        var label = new Label
        {
            Text = "Chứng thư số mặc định dùng để ký",
            Dock = DockStyle.Top,
            Height = 25,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(5, 5, 0, 0)
        };

        _certList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false
        };
        _certList.Columns.Add("Chủ thể", 300);
        _certList.Columns.Add("Nhà phát hành", 250);
        _certList.Columns.Add("Hiệu lực đến", 100);

        var saveBtn = new Button { Text = "Lưu", Dock = DockStyle.Right, Width = 100 };
        saveBtn.Click += (_, _) => SaveSelected();
        var closeBtn = new Button { Text = "Đóng", Dock = DockStyle.Right, Width = 100 };
        closeBtn.Click += (_, _) => Close();

        var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        bottomPanel.Controls.Add(saveBtn);
        bottomPanel.Controls.Add(closeBtn);

        // The Fill list is added before the label and the panel because WinForms docks controls in
        // reverse order of addition, so the list takes only the space the other two leave.
        Controls.Add(_certList);
        Controls.Add(label);
        Controls.Add(bottomPanel);

        var saved = GetConfig().SavedCertThumbprint;
        // Only keys that can sign are offered, and rows are added in the same order as _certs,
        // which SaveSelected relies on.
        _certs = PdfSignerUtil.GetAvailableCertificates().Where(c => c.HasPrivateKey).ToList();
        foreach (var cert in _certs)
        {
            var item = new ListViewItem(new[] { cert.Subject, cert.Issuer, cert.NotAfter.ToString("dd/MM/yyyy") });
            // The comparison ignores case, so a thumbprint stored in different case still
            // preselects its row.
            item.Selected = string.Equals(cert.Thumbprint, saved, StringComparison.OrdinalIgnoreCase);
            _certList.Items.Add(item);
        }
    }

    public static ConfigModel GetConfig()
    {
        if (!File.Exists(ConfigPath))
            return new ConfigModel();

        // A missing file, or JSON that is the literal null, gives an empty config, but malformed
        // JSON throws.
        return JsonSerializer.Deserialize<ConfigModel>(File.ReadAllText(ConfigPath, Encoding.UTF8)) ?? new ConfigModel();
    }

    public static void SaveConfig(ConfigModel config)
    {
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    private void SaveSelected()
    {
        if (_certList.SelectedIndices.Count == 0)
        {
            MessageBox.Show(this, "Vui lòng chọn một chứng thư số.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The list is never sorted, so a row's index is also its index in _certs.
        var cert = _certs[_certList.SelectedIndices[0]];
        var config = GetConfig();
        config.CertName = cert.Subject;
        config.SavedCertThumbprint = cert.Thumbprint;
        SaveConfig(config);
        Serilog.Log.Information("Đã lưu chứng thư mặc định: {CertName}", cert.Subject);
        Close();
    }
}
