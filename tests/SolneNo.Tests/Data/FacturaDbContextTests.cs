/*
 * Per-account scope, seeded house account and unique keys of FacturaDbContext. SQL Server can't be
 * had here, so each test opens the model as it is on an in-memory SQLite database.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SolneNo.Data;
using SolneNo.Data.Entidades;

namespace SolneNo.Tests.Data;

public sealed class FacturaDbContextTests : IDisposable
{
    /// <summary>
    /// One record supplies both the filter account and the account to stamp on new rows.
    /// </summary>
    private sealed record Alcance(int? CuentaFiltro, int CuentaId, string Usuario) : IAlcanceCuenta;

    /// <summary>
    /// An in-memory SQLite database lives only while this connection is open. Every context shares
    /// it, so the connection is opened in the constructor and closed only in Dispose.
    /// </summary>
    private readonly SqliteConnection _conexion = new("DataSource=:memory:");

    public FacturaDbContextTests()
    {
        _conexion.Open();
        using var db = Contexto();
        db.Database.EnsureCreated();
        db.Cuentas.Add(new Cuenta { Id = 2, Nombre = "Otra" });
        db.SaveChanges();
    }

    public void Dispose() => _conexion.Dispose();

    /// <summary>Contexto sobre la misma base; con cuenta, bajo el alcance de esa cuenta.</summary>
    private FacturaDbContext Contexto(int? cuenta = null) => new(
        new DbContextOptionsBuilder<FacturaDbContext>().UseSqlite(_conexion).Options,
        cuenta is int c ? new Alcance(c, c, "prueba") : null);

    private static Cliente NuevoCliente(string rfc, int cuentaId = 0) =>
        new() { Rfc = rfc, Nombre = rfc, CuentaId = cuentaId };

    /// <summary>
    /// Both save paths run so that the account assignment is checked on SaveChanges and on
    /// SaveChangesAsync.
    /// </summary>
    private static Task Guardar(FacturaDbContext db, bool asincrono) =>
        asincrono ? db.SaveChangesAsync() : Task.FromResult(db.SaveChanges());

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Guardar_CuentaIdCeroTomaLaDelAlcanceOLaCasa_YUnoExplicitoSeConserva(bool asincrono)
    {
        var enAlcance = NuevoCliente("AAA010101AAA");
        var explicito = NuevoCliente("BBB010101BBB", cuentaId: 1);
        var sinAlcance = NuevoCliente("CCC010101CCC");
        using (var db = Contexto(2)) { db.Clientes.AddRange(enAlcance, explicito); await Guardar(db, asincrono); }
        using (var db = Contexto()) { db.Clientes.Add(sinAlcance); await Guardar(db, asincrono); }

        using var todos = Contexto();
        var cuentas = todos.Clientes.ToDictionary(c => c.Rfc, c => c.CuentaId);
        // A zero CuentaId takes the scope's account, 2, or the house account, 1, when there is no
        // scope. An explicit 1 stays 1 even under scope 2.
        Assert.Equal((2, 1, 1), (cuentas[enAlcance.Rfc], cuentas[explicito.Rfc], cuentas[sinAlcance.Rfc]));
    }

    [Fact]
    public void Consultas_ConAlcanceVenSoloSuCuenta_SinAlcanceVenTodas()
    {
        using (var db = Contexto())
        {
            // These rows are added without a scope and with explicit accounts, so each keeps the
            // account it was given.
            db.Clientes.AddRange(NuevoCliente("AAA010101AAA", 1), NuevoCliente("BBB010101BBB", 2));
            db.SaveChanges();
        }
        using var deDos = Contexto(2);
        using var todos = Contexto();
        Assert.Equal(["BBB010101BBB"], deDos.Clientes.Select(c => c.Rfc).ToArray());
        Assert.Equal(2, todos.Clientes.Count());
    }

    [Fact]
    public void CadaEntidadPorCuentaTieneFiltroDeCuenta()
    {
        using var db = Contexto();
        // Any IPorCuenta entity with no declared query filter would show up here by name.
        var sinFiltro = db.Model.GetEntityTypes()
            .Where(t => typeof(IPorCuenta).IsAssignableFrom(t.ClrType) && t.GetDeclaredQueryFilters().Count == 0)
            .Select(t => t.ClrType.Name);
        Assert.Empty(sinFiltro);
    }

    [Fact]
    public void LaCuentaCasaUnoVieneSembrada()
    {
        using var db = Contexto();
        var casa = db.Cuentas.Single(c => c.Id == 1);
        Assert.True(casa.EsCasa && casa.Activa);
    }

    [Fact]
    public void ClienteConElMismoRfcSeRechazaEnLaMismaCuenta_YSeAceptaEnOtra()
    {
        using (var db = Contexto()) { db.Clientes.Add(NuevoCliente("AAA010101AAA", 1)); db.SaveChanges(); }
        using (var db = Contexto()) { db.Clientes.Add(NuevoCliente("AAA010101AAA", 2)); db.SaveChanges(); }

        using var repetido = Contexto();
        repetido.Clientes.Add(NuevoCliente("AAA010101AAA", 1));
        // RFC uniqueness is per account: the same RFC saved under accounts 1 and 2 is accepted,
        // but a second one under account 1 fails.
        Assert.Throws<DbUpdateException>(() => repetido.SaveChanges());
    }

    [Fact]
    public void UuidRepetidoSeRechaza_YVariasFacturasSinUuidSeAceptan()
    {
        using (var db = Contexto())
        {
            // Two rows with a null Uuid save together, so the unique index ignores nulls. A
            // repeated "U1" fails.
            db.FacturasEmitidas.AddRange(new FacturaEmitida(), new FacturaEmitida(), new FacturaEmitida { Uuid = "U1" });
            db.SaveChanges();
        }
        using var repetida = Contexto();
        repetida.FacturasEmitidas.Add(new FacturaEmitida { Uuid = "U1" });
        Assert.Throws<DbUpdateException>(() => repetida.SaveChanges());
    }
}
