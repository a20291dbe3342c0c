/*
 * Lists the issuing companies returned by the shared ApiClient, wrapping each one in a Fila that
 * resolves its display texts and certificate alert flags for the grid. The single grid selection
 * decides which action buttons are enabled and what the activate button says. Each action opens a
 * modal dialog owned by the hosting window or calls the API, reloads the whole list with
 * RefrescarAsync and then writes the outcome into MensajeText. The constructor loads nothing, so
 * the grid stays empty until RefrescarAsync is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolneNo.Desktop.Servicios;

namespace SolneNo.Desktop.Views
{
    public partial class EmisoresView : UserControl
    {
        /// <summary>
        /// Used only to format the coefficient percentage.
        /// </summary>
        private static readonly System.Globalization.CultureInfo MX =
            new("es-MX");

        public EmisoresView()
        {
            InitializeComponent();
            // The account column is shown only when the client EsCasa, and this is decided once,
            // at construction.
            CuentaCol.Visibility = ApiClient.Instancia.EsCasa
                ? Visibility.Visible
                : Visibility.Collapsed;
            // With no selection yet, this disables every action button and leaves ActivaBtn
            // reading DESACTIVAR.
            ActualizarBotones();
        }

        /// <summary>
        /// A failed listing only shows the error text and leaves the previous rows in place.
        /// </summary>
        public async Task RefrescarAsync()
        {
            try
            {
                var emisores = await ApiClient.Instancia.ListarEmisoresAsync();
                // Rows are rebuilt from scratch, so any selection is lost after each refresh.
                EmisoresGrid.ItemsSource = emisores.Select(e => new Fila(e)).ToList();
                MensajeText.Text = $"{emisores.Count} empresas";
            }
            catch (Exception ex)
            {
                MensajeText.Text = "❌ " + ex.Message;
            }
        }

        /// <summary>
        /// Fila de la grilla. Los textos y las alertas salen ya resueltos aquí
        /// a partir del emisor.
        /// </summary>
        public sealed record Fila(EmisorResumen E)
        {
            public string Rfc => E.Rfc;
            public string Nombre => E.Nombre;
            public string RegimenFiscal => E.RegimenFiscal;
            public string LugarExpedicion => E.LugarExpedicion;
            public string EstadoTexto => E.Activa ? "Activa" : "Desactivada";

            public bool SinCsd => !E.TieneCsd;
            public bool CsdAlerta => E.CsdVencido || E.CsdPorVencer;
            /// <summary>
            /// The expired flag is checked before the expiring one, so a certificate flagged both
            /// ways reads "VENCIDO 2024-01-31" rather than "POR VENCER".
            /// </summary>
            public string CsdTexto => E.TieneCsd
                ? E.CsdVencido
                    ? $"VENCIDO {E.CsdVigenteHasta:yyyy-MM-dd}"
                    : E.CsdPorVencer
                        ? $"POR VENCER {E.CsdVigenteHasta:yyyy-MM-dd}"
                        : $"Vigente hasta {E.CsdVigenteHasta:yyyy-MM-dd}"
                : "Sin CSD — no puede emitir";
            public string CsdNoCertificado => E.CsdNoCertificado;

            public bool SinFiel => !E.TieneFiel;
            public bool FielAlerta => E.FielVencida || E.FielPorVencer;
            public string FielTexto => E.TieneFiel
                ? E.FielVencida
                    ? $"VENCIDA {E.FielVigenteHasta:yyyy-MM-dd}"
                    : E.FielPorVencer
                        ? $"POR VENCER {E.FielVigenteHasta:yyyy-MM-dd}"
                        : $"Vigente hasta {E.FielVigenteHasta:yyyy-MM-dd}"
                : "Sin e.firma — no descarga recibidas";

            /// <summary>
            /// The fraction is shown as a percentage with up to two decimals: 0.1234 gives
            /// "12.34%", 0.5 gives "50%", and a null coefficient shows a dash.
            /// </summary>
            public string CoeficienteTexto => E.CoeficienteUtilidad is { } c
                ? (c * 100m).ToString("0.##", MX) + "%"
                : "—";

            public string CuentaNombre => E.CuentaNombre ?? "";
        }

        /// <summary>
        /// Null when no row is selected.
        /// </summary>
        private Fila? Seleccion => EmisoresGrid.SelectedItem as Fila;

        private void OnSeleccion(object sender, SelectionChangedEventArgs e)
            => ActualizarBotones();

        private void ActualizarBotones()
        {
            var hay = Seleccion != null;
            CsdBtn.IsEnabled = FielBtn.IsEnabled = FiscalBtn.IsEnabled = hay;
            ActivaBtn.IsEnabled = hay;
            // Only a selected, deactivated row yields false here; with no selection the comparison
            // sees null, so the label stays DESACTIVAR.
            ActivaBtn.Content = Seleccion?.E?.Activa == false ? "ACTIVAR" : "DESACTIVAR";
        }

        private async void OnRefrescar(object sender, RoutedEventArgs e)
            => await RefrescarAsync();

        private async void OnNueva(object sender, RoutedEventArgs e)
        {
            // Una casa administra cuentas, así que al crear la empresa le
            // pregunta a cuál pertenece. Una cuenta suelta no pregunta nada.
            List<CuentaResumen>? cuentas;
            try { cuentas = ApiClient.Instancia.EsCasa ? await ApiClient.Instancia.ListarCuentasAsync() : null; }
            catch (Exception ex) { MensajeText.Text = "❌ " + ex.Message; return; }
            var dlg = new NuevaEmpresaDialog(cuentas) { Owner = Window.GetWindow(this) };
            // Cancelling the dialog returns before any API call or refresh.
            if (dlg.ShowDialog() != true) return;

            var (creada, error) = await ApiClient.Instancia.CrearEmisorAsync(dlg.Resultado!);
            // The list is reloaded whether creation succeeded or failed.
            await RefrescarAsync();
            // A null error is taken as success, in which case creada is expected to be non-null.
            MensajeText.Text = error != null
                ? "❌ " + error
                : $"✔ Empresa {creada!.Rfc} creada; súbele su CSD para que pueda emitir.";
        }

        private async void OnSubirCsd(object sender, RoutedEventArgs e)
        {
            var fila = Seleccion;
            if (fila == null) return;

            var dlg = new SubirCsdDialog(fila.Rfc) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            var (actualizada, error) = await ApiClient.Instancia
                .SubirCsdAsync(fila.E.Id, dlg.Resultado!);
            await RefrescarAsync();
            MensajeText.Text = error != null
                ? "❌ " + error
                : $"✔ CSD de {actualizada!.Rfc} cargado; certificado {actualizada.CsdNoCertificado} vigente hasta {actualizada.CsdVigenteHasta:yyyy-MM-dd}.";
        }

        private async void OnSubirFiel(object sender, RoutedEventArgs e)
        {
            var fila = Seleccion;
            if (fila == null) return;

            var dlg = new FielDialog(fila.E.Id, fila.Rfc) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // No API call is made here; a true dialog result is taken to mean the e.firma was
            // already uploaded.
            await RefrescarAsync();
            MensajeText.Text = $"✔ e.firma de {fila.Rfc} cargada; ya puede descargar sus CFDI recibidos.";
        }

        private async void OnConfigFiscal(object sender, RoutedEventArgs e)
        {
            var fila = Seleccion;
            if (fila == null) return;

            // As with e.firma, saving happens outside this view, and a true result is taken as
            // saved.
            var dlg = new ConfigFiscalDialog(fila.E) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            await RefrescarAsync();
            MensajeText.Text = $"✔ Datos fiscales de {fila.Rfc} guardados.";
        }

        private async void OnCambiarActiva(object sender, RoutedEventArgs e)
        {
            var fila = Seleccion;
            if (fila == null) return;

            var (actualizada, error) = await ApiClient.Instancia
                .CambiarActivaEmisorAsync(fila.E.Id, !fila.E.Activa);
            await RefrescarAsync();
            MensajeText.Text = error != null
                ? "❌ " + error
                : $"✔ {actualizada!.Rfc} → {(actualizada.Activa ? "Activa" : "Desactivada")}";
        }
    }
}
