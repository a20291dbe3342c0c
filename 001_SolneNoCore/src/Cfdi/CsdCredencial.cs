/*
 * Loads a CSD certificate and its encrypted PKCS#8 private key and checks that they belong to the
 * same pair. It then exposes the certificate number, the base64 DER, the RFC and the validity
 * dates. All checks run in the constructor, and any failure disposes both the RSA key and the
 * certificate before throwing, so a built instance always holds a matching pair. Sellar signs with
 * the private key and VerificarSello checks with the certificate's public key, both over the UTF-8
 * bytes of the same string with SHA-256 and PKCS#1 v1.5. The instance owns both objects and
 * releases them in Dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolneNo.Core.Cfdi;

/// <summary>
/// Credencial de sellado CFDI (CSD): el .cer que el SAT emite y la llave privada .key
/// (PKCS#8 DER cifrado) cuya contraseña resguarda el contribuyente.
/// </summary>
public sealed class CsdCredencial : IDisposable
{
    /// <summary>
    /// Used only by Sellar and the pair check, and never handed out.
    /// </summary>
    private readonly RSA _llavePrivada;

    /// <summary>
    /// Recibe los bytes ya cargados del .cer y .key (DER).
    /// </summary>
    public CsdCredencial(byte[] cerDer, byte[] keyDer, string password)
    {
        Certificado = X509CertificateLoader.LoadCertificate(cerDer);

        _llavePrivada = RSA.Create();
        try
        {
            // The byte count from the out parameter is discarded. A wrong password or a file that
            // is not PKCS#8 surfaces as a CryptographicException.
            _llavePrivada.ImportEncryptedPkcs8PrivateKey(password, keyDer, out _);
        }
        catch (CryptographicException ex)
        {
            _llavePrivada.Dispose();
            Certificado.Dispose();
            throw new InvalidOperationException(
                "No se pudo abrir la llave privada del CSD: contraseña incorrecta o formato no válido (se espera el .key PKCS#8 DER tal como lo entrega el SAT).",
                ex);
        }

        // Runs after the import because it compares the modulus of the key just imported.
        if (!LlaveCorrespondeAlCertificado())
        {
            _llavePrivada.Dispose();
            Certificado.Dispose();
            throw new InvalidOperationException(
                "La llave privada (.key) no corresponde al certificado (.cer): son de pares distintos.");
        }

        NoCertificado = DecodificarNoCertificado(Certificado.SerialNumber);
        CertificadoBase64 = Convert.ToBase64String(Certificado.RawData);
        Rfc = ExtraerRfc(Certificado);
    }

    public X509Certificate2 Certificado { get; }

    public string Rfc { get; }

    public string NoCertificado { get; }

    /// <summary>
    /// DER completo en base64, exactamente el atributo <c>Certificado</c> que debe
    /// llevar el comprobante para sellar.
    /// </summary>
    public string CertificadoBase64 { get; }

    public DateTime ValidoDesde => Certificado.NotBefore;

    public DateTime ValidoHasta => Certificado.NotAfter;

    public static CsdCredencial DesdeArchivos(string cerPath, string keyPath, string password) =>
        new(File.ReadAllBytes(cerPath), File.ReadAllBytes(keyPath), password);

    /// <summary>Sella la cadena original con RSA SHA-256 (PKCS#1 v1.5, base64).</summary>
    public string Sellar(string cadenaOriginal)
    {
        // The UTF-8 bytes of the text are hashed, so VerificarSello must receive exactly the same
        // string.
        var firma = _llavePrivada.SignData(Encoding.UTF8.GetBytes(cadenaOriginal), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(firma);
    }

    /// <summary>Verifica un sello con la llave pública del certificado.</summary>
    public bool VerificarSello(string cadenaOriginal, string selloBase64)
    {
        using var publica = Certificado.GetRSAPublicKey();
        // A certificate without an RSA public key yields false instead of throwing. A sello that
        // is not valid base64 makes FromBase64String throw.
        return publica is not null && publica.VerifyData(Encoding.UTF8.GetBytes(cadenaOriginal), Convert.FromBase64String(selloBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Compara el módulo de la llave pública del certificado con el de la llave privada.
    /// Un .cer sin llave pública RSA se rechaza.
    /// </summary>
    private bool LlaveCorrespondeAlCertificado()
    {
        using var publica = Certificado.GetRSAPublicKey();
        if (publica is null)
        {
            return false;
        }
        // ExportParameters(false) returns only public values, so the private key's modulus is read
        // without exporting private material.
        var modulusCertificado = publica.ExportParameters(false).Modulus;
        var modulusPrivada = _llavePrivada.ExportParameters(false).Modulus;
        return modulusCertificado is not null && modulusPrivada is not null && modulusCertificado.AsSpan().SequenceEqual(modulusPrivada);
    }

    /// <summary>
    /// El serial del certificado viene en hexadecimal y cada par es un carácter del
    /// número de certificado.
    /// </summary>
    private static string DecodificarNoCertificado(string serialHex)
    {
        var sb = new StringBuilder(serialHex.Length / 2);
        // Takes two hex digits at a time and turns each byte into one character, so "3132" becomes
        // "12". An odd trailing digit is ignored.
        for (var i = 0; i + 1 < serialHex.Length; i += 2)
        {
            sb.Append((char)Convert.ToByte(serialHex.Substring(i, 2), 16));
        }
        return sb.ToString();
    }

    /// <summary>
    /// El RFC vive en el OID 2.5.4.45 (x500UniqueIdentifier) del subject con la forma
    /// <c>RFC/CURP</c>; se usa el primer campo.
    /// </summary>
    private static string ExtraerRfc(X509Certificate2 certificado)
    {
        foreach (var rdn in certificado.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (rdn.GetSingleElementType().Value == "2.5.4.45")
            {
                // Only the first RDN with that OID is used, and "ABC/XYZ" yields "ABC".
                return (rdn.GetSingleElementValue() ?? string.Empty).Split('/')[0].Trim();
            }
        }
        // Without that OID, Rfc is an empty string rather than null.
        return string.Empty;
    }

    public void Dispose()
    {
        _llavePrivada.Dispose();
        Certificado.Dispose();
    }
}
