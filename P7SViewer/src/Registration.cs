/*
 * Keeps its state in registration.xml in a per-user application data folder named after the
 * product, so each product has its own trial and key. The constructor loads that file or writes a
 * new one. Register saves only pairs that verify, and IsRegistered and RegisteredTo re-run the
 * signature check on every read rather than keeping a flag.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

/// <summary>
/// Registration and trial of P7S Viewer and P7S Signer (one source file for both programs).
/// The trial starts on first use and lasts 30 days. A registration key is the vendor's
/// RSA/SHA-256 signature of "name:product", in Base64; only the vendor's public key is here.
/// </summary>
public class Registration
{
    public static readonly bool _IS_DEFAULT_REGISTERED_ = false;

    private const int TrialDays = 30;
    private const string VendorPublicKeyModulus = "viF6A+dyYjQoSXtIlhJOPcddVCHD4Kl/IKwSaIwK/TqGS/r64zIdp7tKNDrDvHvfbdoLkZSPp+Sl1aZt9J0kKWKRuB+5EYaXxpSKPSLtIkVuqZkIuQAIs5gobODKHmNNpMMkbiLKxnu2gkEla38PblF2P+5R7FgoevjJSOpA0RmYaFg+vQYjfHbyN3rHprQuOVW94sHm5HfMTcspa2f5+m4vkouDj4GMJnSMod9S0MNCFxGSDunnSF7KNCjLbNoF9oVlbFUH554QPJy7RW0nNR2jOyrKwVKwaciQEp2sidRqEwBmcXPUFjXKhChRvt5r9XodgLUiQKvY6CJYP+Ttww==";

    private readonly string productName;
    private readonly string registrationFile;
    private DateTime trialStart;
    private string name = "";
    private string key = "";

    public Registration(string productName, string productVersion)
    {
        this.productName = productName;
        registrationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), productName, "registration.xml");
        if (File.Exists(registrationFile))
        {
            XmlDocument document = new XmlDocument();
            document.Load(registrationFile);
            // The file must hold TrialStart, Name and Key elements; a missing one gives null here
            // and the InnerText access throws. RoundtripKind keeps the DateTimeKind that the "o"
            // format wrote, so a local start time reads back as local.
            trialStart = DateTime.Parse(document.DocumentElement["TrialStart"].InnerText, null, System.Globalization.DateTimeStyles.RoundtripKind);
            name = document.DocumentElement["Name"].InnerText;
            key = document.DocumentElement["Key"].InnerText;
        }
        else
        {
            // Local time, saved at once, so the trial start is fixed when the first Registration
            // is constructed.
            trialStart = DateTime.Now;
            Save();
        }
    }

    public bool IsRegistered
    {
        get { return Verify(name, key); }
    }

    public string RegisteredTo
    {
        get { return IsRegistered ? name : ""; }
    }

    /// <summary>
    /// Adds 30 days to the trial start and keeps its time of day. The date is not compared with now
    /// here; callers do that.
    /// </summary>
    public DateTime GetExpirationDate()
    {
        return trialStart.AddDays(TrialDays);
    }

    /// <summary>
    /// Stores the name and key when the key verifies; returns whether it did.
    /// </summary>
    public bool Register(string registrationName, string registrationKey)
    {
        if (!Verify(registrationName, registrationKey))
            return false;
        name = registrationName;
        key = registrationKey;
        Save();
        return true;
    }

    private bool Verify(string registrationName, string registrationKey)
    {
        // An empty name or key fails at once, so a freshly created file, which stores both as
        // empty, counts as unregistered.
        if (string.IsNullOrEmpty(registrationName) || string.IsNullOrEmpty(registrationKey))
            return false;
        try
        {
            using (RSA rsa = RSA.Create())
            {
                // Builds the public key from the embedded modulus and exponent bytes 01 00 01,
                // which equal 65537.
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(VendorPublicKeyModulus), Exponent = new byte[] { 1, 0, 1 } });
                // Only the key is trimmed here, so the name must match the signed text byte for
                // byte: a name N for product P verifies against the UTF-8 bytes of "N:P".
                // FrmRegistration trims the name before it arrives.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(registrationName + ":" + productName), Convert.FromBase64String(registrationKey.Trim()),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (FormatException)
        {
            // A key that is not valid Base64 counts as unregistered instead of surfacing an
            // exception.
            return false;
        }
    }

    private void Save()
    {
        XmlDocument document = new XmlDocument();
        XmlElement root = (XmlElement)document.AppendChild(document.CreateElement("Registration"));
        // The round-trip "o" format keeps the offset or kind, which the constructor's
        // RoundtripKind parse restores.
        root.AppendChild(document.CreateElement("TrialStart")).InnerText = trialStart.ToString("o");
        root.AppendChild(document.CreateElement("Name")).InnerText = name;
        root.AppendChild(document.CreateElement("Key")).InnerText = key;
        Directory.CreateDirectory(Path.GetDirectoryName(registrationFile));
        document.Save(registrationFile);
    }
}
