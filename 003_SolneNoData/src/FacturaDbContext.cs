/*
 * Maps the invoicing entities to SQL Server and keeps each account's data separate. The optional
 * IAlcanceCuenta passed to the constructor drives three things: the account filter added to
 * queries on per-account entities, the CuentaId written into new per-account rows when they are
 * saved, and the user name exposed for audit columns. OnModelCreating sets column lengths, decimal
 * precision, indexes, uniqueness and account foreign keys, and seeds account 1. CuentaActual falls
 * back to that seeded account when no scope is supplied.
 */
using Microsoft.EntityFrameworkCore;
using SolneNo.Data.Entidades;

namespace SolneNo.Data;

/// <summary>
/// Contexto de base de datos del sistema de facturación multi-empresa.
/// </summary>
public class FacturaDbContext : DbContext
{
    /// <summary>
    /// Alcance de la solicitud en curso. Su <see cref="IAlcanceCuenta.CuentaFiltro"/>
    /// activa el filtro global por <c>CuentaId</c>; null (sin HttpContext) no
    /// filtra, que es el modo que usa el worker.
    /// </summary>
    private readonly IAlcanceCuenta? _alcance;

    /// <summary>
    /// The scope is optional so the context can also be built where no request exists. Without it
    /// nothing is filtered, new rows go to account 1, and UsuarioActual reports "sistema".
    /// </summary>
    public FacturaDbContext(DbContextOptions<FacturaDbContext> options,
        IAlcanceCuenta? alcance = null)
        : base(options)
    {
        _alcance = alcance;
    }

    /// <summary>CuentaId activo para controllers; null en el worker.</summary>
    public int? CuentaFiltro => _alcance?.CuentaFiltro;

    /// <summary>CuentaId con el que se sembraran los PorCuenta nuevos.</summary>
    public int CuentaActual => _alcance?.CuentaId ?? 1;

    /// <summary>Usuario activo para marcar CreadaPor, CanceladaPor y CobradaPor; "sistema" sin contexto.</summary>
    public string UsuarioActual => _alcance?.Usuario ?? "sistema";

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access. Cuenta, SerieFolio, AplicacionAnticipo,
    /// CatalogoSat, ConfiguracionTimbrado, PerfilTimbrado and MovimientoTimbres get no query filter
    /// below, so every account sees all of their rows.
    /// </summary>
    public DbSet<Cuenta> Cuentas => Set<Cuenta>();

    public DbSet<EmpresaEmisora> EmpresasEmisoras => Set<EmpresaEmisora>();

    public DbSet<FacturaEmitida> FacturasEmitidas => Set<FacturaEmitida>();

    public DbSet<SerieFolio> SerieFolios => Set<SerieFolio>();

    public DbSet<Usuario> Usuarios => Set<Usuario>();

    /// <summary>Aplicaciones de un anticipo contra sus facturas destino.</summary>
    public DbSet<AplicacionAnticipo> AplicacionesAnticipo => Set<AplicacionAnticipo>();

    /// <summary>Catálogos del SAT sincronizados.</summary>
    public DbSet<CatalogoSat> CatalogosSat => Set<CatalogoSat>();

    public DbSet<ConfiguracionTimbrado> ConfiguracionesTimbrado => Set<ConfiguracionTimbrado>();

    /// <summary>Catálogo maestro de clientes.</summary>
    public DbSet<Cliente> Clientes => Set<Cliente>();

    /// <summary>Catálogo de conceptos frecuentes para reutilizar en prefacturas.</summary>
    public DbSet<ConceptoFrecuente> ConceptosFrecuentes => Set<ConceptoFrecuente>();

    /// <summary>Prefacturas reutilizables como base para facturar o cotizar.</summary>
    public DbSet<Prefactura> Prefacturas => Set<Prefactura>();

    /// <summary>CFDI descargados del SAT y guardados localmente.</summary>
    public DbSet<FacturaRecibida> FacturasRecibidas => Set<FacturaRecibida>();

    /// <summary>Solicitudes de descarga asíncrona enviadas al SAT.</summary>
    public DbSet<SolicitudDescargaSat> SolicitudesDescargaSat => Set<SolicitudDescargaSat>();

    /// <summary>Configuración del scheduler del Worker.</summary>
    public DbSet<ConfiguracionRecibidas> ConfiguracionesRecibidas => Set<ConfiguracionRecibidas>();

    /// <summary>Movimientos de timbres prepagados (bolsa).</summary>
    public DbSet<MovimientoTimbres> MovimientosTimbres => Set<MovimientoTimbres>();

    /// <summary>Perfiles de timbrado por ambiente (Pruebas/Produccion).</summary>
    public DbSet<PerfilTimbrado> PerfilesTimbrado => Set<PerfilTimbrado>();

    /// <summary>
    /// Asigna automáticamente CuentaId a las entidades por-cuenta nuevas
    /// que llegaron con el valor por defecto. Sin contexto de cuenta (worker)
    /// se usa la cuenta 1.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Entries<IPorCuenta>() returns only tracked entities that implement IPorCuenta, so other
        // entity types pass through unchanged.
        foreach (var e in ChangeTracker.Entries<IPorCuenta>())
        {
            // Zero marks a CuentaId that was never set, so a value the caller sets explicitly is
            // kept. For example, a Cliente added with CuentaId 0 in a request scoped to account 7
            // is saved with 7. In a context without a scope it is saved with 1. Modified or
            // deleted rows are never reassigned.
            if (e.State == EntityState.Added && e.Entity.CuentaId == 0)
                e.Entity.CuentaId = CuentaActual;
        }
        // The stamping runs before the base save so the assigned CuentaId is part of the INSERT
        // and meets the Restrict foreign key to Cuenta.
        return base.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc cref="SaveChangesAsync(CancellationToken)"/>
    public override int SaveChanges()
    {
        // This loop repeats the async override exactly, so the synchronous and asynchronous save
        // paths assign accounts the same way. A change to one must be made to the other.
        foreach (var e in ChangeTracker.Entries<IPorCuenta>())
        {
            if (e.State == EntityState.Added && e.Entity.CuentaId == 0)
                e.Entity.CuentaId = CuentaActual;
        }
        return base.SaveChanges();
    }

    /// <summary>
    /// Relationships to Cuenta have no navigation properties, using
    /// HasOne&lt;Cuenta&gt;().WithMany(). Restrict means a Cuenta row cannot be deleted while any
    /// dependent row still points to it.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Cuenta>(e =>
        {
            e.Property(x => x.Nombre).HasMaxLength(200);
            e.Property(x => x.Origen).HasMaxLength(20);
            // Account names must be unique across the whole table, so creating a second account
            // with an existing Nombre fails in the database.
            e.HasIndex(x => x.Nombre).IsUnique();

            // Siembra de la cuenta Casa (Id 1). Fecha fija para
            // que la migración genere DML determinista.
            e.HasData(new Cuenta
            {
                Id = 1,
                Nombre = "MelteRia",
                EsCasa = true,
                Activa = true,
                Origen = "Casa",
                CreadaUtc = new DateTime(2026, 10, 23, 0, 0, 0, DateTimeKind.Utc)
            });
        });

        // Filtro global por cuenta para todas las entidades que llevan
        // CuentaId. Sin contexto (worker) CuentaFiltro es null y no filtra.
        modelBuilder.Entity<EmpresaEmisora>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        // EF Core reads CuentaFiltro from the context instance that runs the query, not from the
        // model. One cached model therefore serves every account. When the value is null, the
        // first half of the condition lets every row through.
        modelBuilder.Entity<Usuario>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        modelBuilder.Entity<Cliente>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        modelBuilder.Entity<ConceptoFrecuente>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        modelBuilder.Entity<FacturaEmitida>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        modelBuilder.Entity<Prefactura>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        modelBuilder.Entity<FacturaRecibida>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);
        // Only the eight entities listed here are filtered. An entity that later gets a CuentaId
        // needs its own HasQueryFilter line, or its rows stay visible to every account.
        modelBuilder.Entity<SolicitudDescargaSat>()
            .HasQueryFilter(x => CuentaFiltro == null || x.CuentaId == CuentaFiltro);

        modelBuilder.Entity<EmpresaEmisora>(e =>
        {
            // Restrict stops a delete of the referenced Cuenta from cascading to the emitters. The
            // delete fails instead.
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
            e.Property(x => x.Rfc).HasMaxLength(13);
            e.Property(x => x.Nombre).HasMaxLength(300);
            e.Property(x => x.RegimenFiscal).HasMaxLength(3);
            e.Property(x => x.LugarExpedicion).HasMaxLength(5);
            e.Property(x => x.CsdNoCertificado).HasMaxLength(20);
            e.Property(x => x.FielNombre).HasMaxLength(300);
            // Precision (9, 6) allows three integer digits and six decimals, so the largest value
            // is 999.999999. Amounts use (18, 2), which rounds to cents.
            e.Property(x => x.CoeficienteUtilidad).HasPrecision(9, 6);
            e.Property(x => x.PerdidasFiscalesPendientes).HasPrecision(18, 2);
            e.Property(x => x.PtuPagada).HasPrecision(18, 2);
            e.Property(x => x.PredialAnual).HasPrecision(18, 2);
            // The RFC index covers the whole table, not each account, so the same emitter RFC
            // cannot be registered under two accounts.
            e.HasIndex(x => x.Rfc).IsUnique();
        });

        modelBuilder.Entity<SerieFolio>(e =>
        {
            e.Property(x => x.EmisorRfc).HasMaxLength(13);
            e.Property(x => x.Serie).HasMaxLength(25);
            // Each emitter RFC can have one row per series, no matter which account it belongs to.
            e.HasIndex(x => new { x.EmisorRfc, x.Serie }).IsUnique();
        });

        modelBuilder.Entity<Prefactura>(e =>
        {
            e.Property(x => x.EmisorRfc).HasMaxLength(13);
            e.Property(x => x.ReceptorRfc).HasMaxLength(13);
            e.Property(x => x.ReceptorNombre).HasMaxLength(300);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.Total).HasPrecision(18, 2);
            // The enum is stored as its member name, up to 20 characters. Renaming a member leaves
            // existing rows holding a name that no longer converts.
            e.Property(x => x.Estado).HasConversion<string>().HasMaxLength(20);
            // Folio global consumido por Alta. Una sola secuencia SQL Server:
            // las prefacturas son pre-borrador, no CFDI, así que este folio no
            // participa en la unicidad EmisorRfc+Serie+Folio del CFDI.
            e.Property(x => x.Folio).UseSequence("PrefacturaFolios");
            e.Property(x => x.CreadaPor).HasMaxLength(200);
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
        });

        modelBuilder.Entity<ConceptoFrecuente>(e =>
        {
            e.Property(x => x.ClaveProdServ).HasMaxLength(8);
            e.Property(x => x.ClaveUnidad).HasMaxLength(3);
            e.Property(x => x.Descripcion).HasMaxLength(500);
            // Six decimals are kept for unit values so they are not rounded to cents before line
            // totals are calculated.
            e.Property(x => x.ValorUnitario).HasPrecision(18, 6);
            e.Property(x => x.Iva).HasMaxLength(2);
            e.Property(x => x.RetIsrTasa).HasPrecision(9, 6);
            e.Property(x => x.RetIvaTasa).HasPrecision(9, 6);
            e.Property(x => x.IepsTasa).HasPrecision(9, 6);
            e.Property(x => x.IepsCuota).HasPrecision(18, 6);
            e.Property(x => x.NoIdentificacion).HasMaxLength(100);
            e.Property(x => x.Unidad).HasMaxLength(20);
            // The unique key starts with CuentaId. Two accounts may each have a concept with the
            // same Descripcion, but one account cannot repeat it. The index also serves lookups by
            // account alone.
            e.HasIndex(x => new { x.CuentaId, x.Descripcion }).IsUnique();
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Cliente>(e =>
        {
            e.Property(x => x.Rfc).HasMaxLength(13);
            e.Property(x => x.Nombre).HasMaxLength(300);
            e.Property(x => x.CodigoPostal).HasMaxLength(5);
            e.Property(x => x.RegimenFiscal).HasMaxLength(3);
            e.Property(x => x.UsoCfdiDefault).HasMaxLength(4);
            e.Property(x => x.Email).HasMaxLength(200);
            // The same customer RFC can exist once in each account. The separate Nombre index is
            // not unique and serves lookups by name.
            e.HasIndex(x => new { x.CuentaId, x.Rfc }).IsUnique();
            e.HasIndex(x => x.Nombre);
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ConfiguracionTimbrado>(e =>
        {
            e.Property(x => x.ProveedorActivo).HasMaxLength(30);
            e.Property(x => x.UrlBase).HasMaxLength(300);
            e.Property(x => x.Usuario).HasMaxLength(200);
            e.Property(x => x.PasswordCifrada).HasMaxLength(1000);
        });

        modelBuilder.Entity<PerfilTimbrado>(e =>
        {
            e.Property(x => x.Ambiente).HasMaxLength(12);
            e.Property(x => x.ProveedorActivo).HasMaxLength(30);
            e.Property(x => x.UrlBase).HasMaxLength(300);
            e.Property(x => x.Usuario).HasMaxLength(200);
            e.Property(x => x.PasswordCifrada).HasMaxLength(1000);
            // There can be at most one profile per environment value, so saving a second profile
            // for the same Ambiente fails.
            e.HasIndex(x => x.Ambiente).IsUnique();
        });

        modelBuilder.Entity<CatalogoSat>(e =>
        {
            e.Property(x => x.Tipo).HasMaxLength(20);
            e.Property(x => x.Clave).HasMaxLength(10);
            e.Property(x => x.Descripcion).HasMaxLength(600);
            e.Property(x => x.Extra).HasMaxLength(600);
            // A code is unique only within its catalogue type, so the same Clave may appear under
            // different Tipo values.
            e.HasIndex(x => new { x.Tipo, x.Clave }).IsUnique();
        });

        modelBuilder.Entity<AplicacionAnticipo>(e =>
        {
            e.Property(x => x.Monto).HasPrecision(18, 2);
            // Both foreign-key columns are indexed, so applications can be found from either the
            // advance invoice or the income invoice.
            e.HasIndex(x => x.AnticipoFacturaId);
            e.HasIndex(x => x.FacturaIngresoId);
        });

        modelBuilder.Entity<Usuario>(e =>
        {
            e.Property(x => x.Email).HasMaxLength(200);
            e.Property(x => x.NombreCompleto).HasMaxLength(200);
            e.Property(x => x.PasswordHash).HasMaxLength(100);
            e.Property(x => x.Rol).HasMaxLength(20);
            // Token hasheado de recuperación y su propósito.
            e.Property(x => x.CodigoHash).HasMaxLength(64);
            e.Property(x => x.CodigoProposito).HasMaxLength(20);
            // Email is unique across all accounts, so one address can belong to only one user in
            // the whole system.
            e.HasIndex(x => x.Email).IsUnique();
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
        });

        modelBuilder.Entity<FacturaRecibida>(e =>
        {
            e.Property(x => x.Uuid).HasMaxLength(36);
            e.Property(x => x.EmisorRfc).HasMaxLength(13);
            e.Property(x => x.EmisorNombre).HasMaxLength(300);
            e.Property(x => x.ReceptorRfc).HasMaxLength(13);
            e.Property(x => x.Tipo).HasMaxLength(1);
            e.Property(x => x.Version).HasMaxLength(4);
            e.Property(x => x.SubTotal).HasPrecision(18, 2);
            e.Property(x => x.Total).HasPrecision(18, 2);
            e.Property(x => x.IvaTrasladado).HasPrecision(18, 2);
            e.Property(x => x.IvaRetenido).HasPrecision(18, 2);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.MetodoPago).HasMaxLength(3);
            e.Property(x => x.FormaPago).HasMaxLength(2);
            e.Property(x => x.UsoCfdi).HasMaxLength(4);
            e.Property(x => x.PrimerConcepto).HasMaxLength(500);
            e.Property(x => x.EstadoSat).HasMaxLength(30);
            // Unlike the issued-invoice index, this unique index has no filter, so every received
            // invoice must carry a Uuid and a UUID can be stored only once, across all accounts.
            e.HasIndex(x => x.Uuid).IsUnique();
            e.HasIndex(x => x.EmisorRfc);
            e.HasIndex(x => x.Fecha);
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
        });

        modelBuilder.Entity<SolicitudDescargaSat>(e =>
        {
            e.Property(x => x.IdSolicitudSat).HasMaxLength(60);
            e.Property(x => x.RfcSolicitante).HasMaxLength(13);
            e.Property(x => x.Estado).HasMaxLength(20);
            e.Property(x => x.MensajeError).HasMaxLength(600);
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
        });

        modelBuilder.Entity<MovimientoTimbres>(e =>
        {
            e.Property(x => x.Tipo).HasMaxLength(10);
            e.Property(x => x.Nota).HasMaxLength(300);
            // Movements are indexed by creation time to support queries ordered or ranged by when
            // they were recorded.
            e.HasIndex(x => x.CreadoUtc);
        });

        modelBuilder.Entity<FacturaEmitida>(e =>
        {
            e.Property(x => x.Tipo).HasMaxLength(1);
            e.Property(x => x.MetodoPago).HasMaxLength(3);
            e.Property(x => x.MontoPago).HasPrecision(18, 2);
            e.HasIndex(x => x.FacturaRelacionadaId);
            e.Property(x => x.EmisorRfc).HasMaxLength(13);
            e.Property(x => x.ReceptorRfc).HasMaxLength(13);
            e.Property(x => x.ReceptorNombre).HasMaxLength(300);
            e.Property(x => x.Serie).HasMaxLength(25);
            e.Property(x => x.Folio).HasMaxLength(40);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.SubTotal).HasPrecision(18, 2);
            e.Property(x => x.Total).HasPrecision(18, 2);
            e.Property(x => x.Descuento).HasPrecision(18, 2);
            e.Property(x => x.ImpuestosTrasladados).HasPrecision(18, 2);
            e.Property(x => x.ImpuestosRetenidos).HasPrecision(18, 2);
            e.Property(x => x.RetenidoIsr).HasPrecision(18, 2);
            e.Property(x => x.RetenidoIva).HasPrecision(18, 2);
            e.Property(x => x.Uuid).HasMaxLength(36);
            e.Property(x => x.MotivoCancelacion).HasMaxLength(2);
            e.Property(x => x.FolioSustitucion).HasMaxLength(36);
            e.Property(x => x.FormaPagoCobro).HasMaxLength(2);
            e.Property(x => x.ReferenciaCobro).HasMaxLength(100);
            // Status is stored by enum name, the same way as in Prefactura.
            e.Property(x => x.Estado).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.CreadaPor).HasMaxLength(200);
            e.Property(x => x.CanceladaPor).HasMaxLength(200);
            e.Property(x => x.CobradaPor).HasMaxLength(200);
            // SQL Server treats NULL values as equal in a unique index. The IS NOT NULL filter
            // lets many invoices without a Uuid coexist while still rejecting duplicate UUIDs.
            e.HasIndex(x => x.Uuid).IsUnique().HasFilter("[Uuid] IS NOT NULL");
            // This index on emitter, series and folio is not unique. It speeds up searches but
            // does not stop a folio from being repeated.
            e.HasIndex(x => new { x.EmisorRfc, x.Serie, x.Folio });
            e.HasOne<Cuenta>().WithMany().HasForeignKey(x => x.CuentaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.CuentaId);
        });
    }
}
