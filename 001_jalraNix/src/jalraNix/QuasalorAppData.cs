/*
 * Keeps a small settings record (u, p, dbs) in appdata.dat beside the running executable, as XML
 * passed through QuasalorStrCoder's public string encryption under a fixed tag. SaveAppData
 * serializes and writes it, ReadAppData decrypts and parses it, and both find the file through
 * GetAppPath. A separate helper gives lowercase hex MD5 digests.
 */
using valtaLio;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class QuasalorAppData
{
    public string u { get; set; }
    public string p { get; set; }
    public string dbs { get; set; }

    public QuasalorAppData() { }
}

public static class QuasalorUtils
{
    private static byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
    private static byte[] iv = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    public static string GetMd5Hash(string input)
    {
        using (MD5 md5Hash = MD5.Create())
        {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();

            // Each byte becomes two hex characters, so the 16-byte digest yields 32 characters.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }
    }

    // path-related methods
    public static string GetAppPath() { return Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }

    public static QuasalorAppData ReadAppData()
    {
        // --- create object
        QuasalorAppData a = null;

        // --- load local encrypted data
        string strPath = Path.Combine(GetAppPath(), "appdata.dat");
        if (File.Exists(strPath))
        {
            try
            {
                // The tag must match the one SaveAppData encrypts with; any failure here only
                // shows a message and falls through.
                a = QuasalorPublicUtils.DeserializeXmlStringToObject<QuasalorAppData>(valtaLio.QuasalorStrCoder.strDecryptPublic(File.ReadAllText(strPath), "public_app_mgr_app_data"), "");
            }
            catch
            {
                System.Windows.MessageBox.Show("Corrupt 'appdata.dat'");
            }
        }
        // Never returns null: a missing or unreadable file gives an empty record whose properties
        // are null.
        if (a != null)
            return a;
        else
            return new QuasalorAppData();
    }

    public static void SaveAppData(QuasalorAppData _appData)
    {
        // encrypt & save
        string strTmp = valtaLio.QuasalorStrCoder.strEncryptPublic(QuasalorPublicUtils.SerializeObjectToXmlString(_appData), "public_app_mgr_app_data");
        // Overwrites any existing file.
        File.WriteAllText(Path.Combine(GetAppPath(), "appdata.dat"), strTmp);
    }
}
