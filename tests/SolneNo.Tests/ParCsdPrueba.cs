/*
 * Test helper: makes a CSD pair the way the SAT hands it out (the .cer as DER and the .key as
 * password-encrypted PKCS#8 DER), with the RFC in x500UniqueIdentifier (2.5.4.45) and the
 * certificate number written as the ASCII digits of the serial, so CsdCredencial can open it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SolneNo.Core.Cfdi;

namespace SolneNo.Tests;

public sealed record ParCsdPrueba(byte[] Cer, byte[] Key, string Password, string Rfc)
{
    public const string NoCertificado = "30001000000500003416";

    public static ParCsdPrueba Crear(string rfc = "EKU9003173C9", string password = "12345678a")
    {
        using var rsa = RSA.Create(2048);
        var nombre = new X500DistinguishedNameBuilder();
        nombre.AddCommonName("CONTRIBUYENTE DE PRUEBA");
        nombre.Add("2.5.4.45", $"{rfc} / XAXX010101000");
        var solicitud = new CertificateRequest(nombre.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificado = solicitud.Create(nombre.Build(), X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(4), Encoding.ASCII.GetBytes(NoCertificado));
        var llave = rsa.ExportEncryptedPkcs8PrivateKey(password,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
        return new ParCsdPrueba(certificado.RawData, llave, password, rfc);
    }

    public CsdCredencial Abrir() => new(Cer, Key, Password);
}
