/*
 * Parte del stand-in del web API de facturación: catálogos SAT, clientes y conceptos frecuentes.
 * Los catálogos se llenan al arrancar desde Datos/catalogos.json (las claves más comunes).
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SolneNo.Data;
using SolneNo.Data.Entidades;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Api.Rutas;

public static class CatalogosRutas
{
    public static void MapCatalogos(this WebApplication app)
    {
        app.MapGroup("/api/catalogos").ConSesion().MapGet("/{tipo}", async (string tipo, FacturaDbContext db, int top = 20, string? q = null) =>
        {
            var consulta = db.CatalogosSat.Where(c => c.Tipo == tipo);
            if (!string.IsNullOrWhiteSpace(q))
            {
                var texto = q.Trim();
                consulta = consulta.Where(c => EF.Functions.Like(c.Clave, texto + "%") || EF.Functions.Like(c.Descripcion, "%" + texto + "%"));
            }
            return await consulta.OrderBy(c => c.Clave).Take(top).Select(c => new CatalogoItem(c.Clave, c.Descripcion)).ToListAsync();
        });

        var clientes = app.MapGroup("/api/clientes").ConSesion();

        // Con q busca entre los activos (para elegir al emitir o enviar); sin q lista todos.
        clientes.MapGet("", async (FacturaDbContext db, string? q = null, int top = 15) =>
        {
            var consulta = db.Clientes.AsQueryable();
            var texto = q?.Trim() ?? "";
            if (texto.Length > 0)
            {
                var patron = $"%{texto}%";
                consulta = consulta.Where(c => c.Activo && (EF.Functions.Like(c.Rfc, patron) || EF.Functions.Like(c.Nombre, patron) || EF.Functions.Like(c.Email!, patron)));
            }
            // El RFC exacto va primero (el diálogo de envío toma el primero).
            var rfc = texto.ToUpperInvariant();
            var lista = await consulta.OrderByDescending(c => c.Rfc == rfc).ThenBy(c => c.Nombre).Take(top).ToListAsync();
            return lista.Select(Resumen);
        });

        // El RFC identifica al cliente dentro de la cuenta: con uno ya guardado se actualizan sus datos.
        clientes.MapPost("", async (GuardarClienteRequest req, FacturaDbContext db) =>
        {
            var rfc = req.Rfc.Trim().ToUpperInvariant();
            if (rfc.Length is < 12 or > 13) return Respuestas.Error("El RFC es de 12 o 13 caracteres.");
            if (string.IsNullOrWhiteSpace(req.Nombre)) return Respuestas.Error("Falta el nombre.");
            if (req.CodigoPostal.Trim() is not { Length: 5 } cp || !cp.All(char.IsAsciiDigit)) return Respuestas.Error("El C.P. fiscal es de 5 dígitos.");
            var cliente = await db.Clientes.FirstOrDefaultAsync(c => c.CuentaId == db.CuentaActual && c.Rfc == rfc);
            if (cliente is null) db.Clientes.Add(cliente = new Cliente { Rfc = rfc });
            cliente.Nombre = req.Nombre.Trim();
            cliente.CodigoPostal = cp;
            cliente.RegimenFiscal = req.RegimenFiscal;
            cliente.UsoCfdiDefault = req.UsoCfdiDefault;
            cliente.Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim();
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(cliente));
        });

        clientes.MapPost("/{id:int}/activo", async (int id, bool activo, FacturaDbContext db) =>
        {
            if (await db.Clientes.FirstOrDefaultAsync(c => c.Id == id) is not { } cliente) return Respuestas.Error("Cliente no encontrado.", 404);
            cliente.Activo = activo;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(cliente));
        });

        var conceptos = app.MapGroup("/api/conceptos").ConSesion();

        // Búsqueda al emitir: activos, por descripción, SKU o clave SAT (prefijo); los más usados primero.
        conceptos.MapGet("", async (FacturaDbContext db, string? q = null, int top = 15) =>
        {
            var texto = q?.Trim() ?? "";
            var lista = await db.ConceptosFrecuentes
                .Where(c => c.Activo && (EF.Functions.Like(c.Descripcion, $"%{texto}%") || EF.Functions.Like(c.NoIdentificacion!, $"%{texto}%")
                    || EF.Functions.Like(c.ClaveProdServ, texto + "%")))
                .OrderByDescending(c => c.VecesUsado).ThenBy(c => c.Descripcion).Take(top).ToListAsync();
            return lista.Select(Resumen);
        });

        conceptos.MapGet("/todos", async (FacturaDbContext db) =>
            (await db.ConceptosFrecuentes.OrderBy(c => c.Descripcion).ToListAsync()).Select(Resumen));

        // Id 0 crea; otro Id edita ese concepto. La descripción no se repite dentro de la cuenta.
        conceptos.MapPost("", async (GuardarConceptoRequest req, FacturaDbContext db) =>
        {
            var descripcion = req.Descripcion.Trim();
            if (descripcion.Length == 0) return Respuestas.Error("Falta la descripción.");
            if (req.ClaveProdServ.Trim().Length != 8) return Respuestas.Error("La clave de producto/servicio del SAT es de 8 dígitos.");
            if (req.Iva is not ("16" or "8" or "0" or "EX" or "Exento" or "NO")) return Respuestas.Error($"IVA inválido '{req.Iva}': usa 16, 8, 0, EX o NO.");
            ConceptoFrecuente? concepto;
            if (req.Id == 0) db.ConceptosFrecuentes.Add(concepto = new ConceptoFrecuente());
            else if ((concepto = await db.ConceptosFrecuentes.FirstOrDefaultAsync(c => c.Id == req.Id)) is null) return Respuestas.Error("Concepto no encontrado.", 404);
            var cuenta = req.Id == 0 ? db.CuentaActual : concepto.CuentaId;
            if (await db.ConceptosFrecuentes.AnyAsync(c => c.CuentaId == cuenta && c.Descripcion == descripcion && c.Id != req.Id))
                return Respuestas.Error("Ya hay un concepto con esa descripción.");
            concepto.ClaveProdServ = req.ClaveProdServ.Trim();
            concepto.ClaveUnidad = req.ClaveUnidad.Trim().ToUpperInvariant();
            concepto.Descripcion = descripcion;
            concepto.ValorUnitario = req.ValorUnitario;
            // "Exento" (como lo manda el diálogo) se guarda con la clave EX de la emisión.
            concepto.Iva = req.Iva == "Exento" ? "EX" : req.Iva;
            concepto.RetIsrTasa = req.RetIsrTasa;
            concepto.RetIvaTasa = req.RetIvaTasa;
            concepto.IepsTasa = req.IepsTasa;
            concepto.IepsCuota = req.IepsCuota;
            concepto.NoIdentificacion = req.NoIdentificacion;
            concepto.Unidad = req.Unidad;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(concepto));
        });

        conceptos.MapPost("/{id:int}/activo", async (int id, bool activo, FacturaDbContext db) =>
        {
            if (await db.ConceptosFrecuentes.FirstOrDefaultAsync(c => c.Id == id) is not { } concepto) return Respuestas.Error("Concepto no encontrado.", 404);
            concepto.Activo = activo;
            await db.SaveChangesAsync();
            return Results.Ok(Resumen(concepto));
        });
    }

    /// <summary>Con la tabla vacía carga Datos/catalogos.json: { tipo: [[clave, descripción], …] }.</summary>
    public static void CargarCatalogos(FacturaDbContext db)
    {
        if (db.CatalogosSat.Any()) return;
        var ruta = Path.Combine(AppContext.BaseDirectory, "Datos", "catalogos.json");
        var datos = JsonSerializer.Deserialize<Dictionary<string, string[][]>>(File.ReadAllText(ruta),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!;
        foreach (var (tipo, claves) in datos)
            db.CatalogosSat.AddRange(claves.Select(c => new CatalogoSat { Tipo = tipo, Clave = c[0], Descripcion = c[1] }));
        db.SaveChanges();
    }

    private static ClienteResumen Resumen(Cliente c) =>
        new(c.Id, c.Rfc, c.Nombre, c.CodigoPostal, c.RegimenFiscal, c.UsoCfdiDefault, c.Email, c.Activo);

    private static ConceptoFrecuenteResumen Resumen(ConceptoFrecuente c) =>
        new(c.Id, c.ClaveProdServ, c.ClaveUnidad, c.Descripcion, c.ValorUnitario, c.Iva, c.RetIsrTasa, c.RetIvaTasa,
            c.IepsTasa, c.IepsCuota, c.NoIdentificacion, c.Unidad, c.VecesUsado, c.Activo);
}
