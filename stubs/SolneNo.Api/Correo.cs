/*
 * Stand-in del correo: no hay servidor de correo aquí, así que cada mensaje se escribe como un
 * archivo .eml (MIME, adjuntos en base64) en la carpeta de la configuración Correo:Carpeta.
 */
using System.Text;

namespace SolneNo.Api;

public sealed class Correo(string carpeta)
{
    public string Carpeta { get; } = Path.GetFullPath(carpeta);

    /// <summary>Escribe el mensaje y devuelve la ruta del .eml.</summary>
    public string Enviar(string para, string asunto, string cuerpo, params (string Nombre, byte[] Datos)[] adjuntos)
    {
        Directory.CreateDirectory(Carpeta);
        var frontera = "solneno-" + Guid.NewGuid().ToString("N");
        var sb = new StringBuilder();
        sb.Append($"From: facturacion@solneno.local\r\nTo: {para}\r\nSubject: =?utf-8?B?{B64(asunto)}?=\r\n");
        sb.Append($"Date: {DateTime.UtcNow:R}\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"{frontera}\"\r\n\r\n");
        sb.Append($"--{frontera}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(cuerpo)}\r\n");
        foreach (var (nombre, datos) in adjuntos)
        {
            sb.Append($"--{frontera}\r\nContent-Type: application/octet-stream; name=\"{nombre}\"\r\n");
            sb.Append($"Content-Disposition: attachment; filename=\"{nombre}\"\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            sb.Append(Convert.ToBase64String(datos, Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        }
        sb.Append($"--{frontera}--\r\n");
        var ruta = Path.Combine(Carpeta, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml");
        File.WriteAllText(ruta, sb.ToString());
        return ruta;
    }

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
}
