/*
 * Settings that ConfigForm keeps in config.json: the chosen certificate's subject and thumbprint.
 */
namespace DravaTo.Model;

public class ConfigModel
{
    public string CertName { get; set; }
    public string SavedCertThumbprint { get; set; }
}
