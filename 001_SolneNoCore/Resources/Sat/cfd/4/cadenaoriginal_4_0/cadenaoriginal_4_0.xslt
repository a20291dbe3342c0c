<?xml version="1.0" encoding="UTF-8"?>
<!--
  SolneNo: cadena original del CFDI 4.0 (Anexo 20) con el complemento Pagos 2.0.
  "||" + los valores de los atributos en el orden del esquema, los opcionales solo cuando existen,
  separados por "|", con los espacios colapsados (normalize-space), + "||".
  El Sello y el Certificado no forman parte de la cadena; el TimbreFiscalDigital tampoco.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:cfdi="http://www.sat.gob.mx/cfd/4"
                xmlns:pago20="http://www.sat.gob.mx/Pagos20">
  <xsl:output method="text" encoding="UTF-8"/>

  <xsl:template match="/">|<xsl:apply-templates select="cfdi:Comprobante"/>||</xsl:template>

  <!-- Cada atributo seleccionado escribe "|" y su valor; uno ausente no escribe nada. -->
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>

  <xsl:template match="cfdi:Comprobante">
    <xsl:apply-templates select="@Version"/>
    <xsl:apply-templates select="@Serie"/>
    <xsl:apply-templates select="@Folio"/>
    <xsl:apply-templates select="@Fecha"/>
    <xsl:apply-templates select="@FormaPago"/>
    <xsl:apply-templates select="@NoCertificado"/>
    <xsl:apply-templates select="@CondicionesDePago"/>
    <xsl:apply-templates select="@SubTotal"/>
    <xsl:apply-templates select="@Descuento"/>
    <xsl:apply-templates select="@Moneda"/>
    <xsl:apply-templates select="@TipoCambio"/>
    <xsl:apply-templates select="@Total"/>
    <xsl:apply-templates select="@TipoDeComprobante"/>
    <xsl:apply-templates select="@Exportacion"/>
    <xsl:apply-templates select="@MetodoPago"/>
    <xsl:apply-templates select="@LugarExpedicion"/>
    <xsl:apply-templates select="cfdi:InformacionGlobal"/>
    <xsl:apply-templates select="cfdi:CfdiRelacionados"/>
    <xsl:apply-templates select="cfdi:Emisor"/>
    <xsl:apply-templates select="cfdi:Receptor"/>
    <xsl:apply-templates select="cfdi:Conceptos/cfdi:Concepto"/>
    <xsl:apply-templates select="cfdi:Impuestos"/>
    <xsl:apply-templates select="cfdi:Complemento/pago20:Pagos"/>
  </xsl:template>

  <xsl:template match="cfdi:InformacionGlobal">
    <xsl:apply-templates select="@Periodicidad"/>
    <xsl:apply-templates select="@Meses"/>
    <xsl:apply-templates select="@Año"/>
  </xsl:template>

  <xsl:template match="cfdi:CfdiRelacionados">
    <xsl:apply-templates select="@TipoRelacion"/>
    <xsl:apply-templates select="cfdi:CfdiRelacionado/@UUID"/>
  </xsl:template>

  <xsl:template match="cfdi:Emisor">
    <xsl:apply-templates select="@Rfc"/>
    <xsl:apply-templates select="@Nombre"/>
    <xsl:apply-templates select="@RegimenFiscal"/>
    <xsl:apply-templates select="@FacAtrAdquirente"/>
  </xsl:template>

  <xsl:template match="cfdi:Receptor">
    <xsl:apply-templates select="@Rfc"/>
    <xsl:apply-templates select="@Nombre"/>
    <xsl:apply-templates select="@DomicilioFiscalReceptor"/>
    <xsl:apply-templates select="@ResidenciaFiscal"/>
    <xsl:apply-templates select="@NumRegIdTrib"/>
    <xsl:apply-templates select="@RegimenFiscalReceptor"/>
    <xsl:apply-templates select="@UsoCFDI"/>
  </xsl:template>

  <xsl:template match="cfdi:Concepto">
    <xsl:apply-templates select="@ClaveProdServ"/>
    <xsl:apply-templates select="@NoIdentificacion"/>
    <xsl:apply-templates select="@Cantidad"/>
    <xsl:apply-templates select="@ClaveUnidad"/>
    <xsl:apply-templates select="@Unidad"/>
    <xsl:apply-templates select="@Descripcion"/>
    <xsl:apply-templates select="@ValorUnitario"/>
    <xsl:apply-templates select="@Importe"/>
    <xsl:apply-templates select="@Descuento"/>
    <xsl:apply-templates select="@ObjetoImp"/>
    <xsl:apply-templates select="cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado"/>
    <xsl:apply-templates select="cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion"/>
    <xsl:apply-templates select="cfdi:ACuentaTerceros"/>
    <xsl:apply-templates select="cfdi:CuentaPredial/@Numero"/>
  </xsl:template>

  <!-- Traslados y retenciones del concepto y del comprobante (la retención del comprobante solo
       lleva Impuesto e Importe). -->
  <xsl:template match="cfdi:Traslado | cfdi:Retencion">
    <xsl:apply-templates select="@Base"/>
    <xsl:apply-templates select="@Impuesto"/>
    <xsl:apply-templates select="@TipoFactor"/>
    <xsl:apply-templates select="@TasaOCuota"/>
    <xsl:apply-templates select="@Importe"/>
  </xsl:template>

  <xsl:template match="cfdi:ACuentaTerceros">
    <xsl:apply-templates select="@RfcACuentaTerceros"/>
    <xsl:apply-templates select="@NombreACuentaTerceros"/>
    <xsl:apply-templates select="@RegimenFiscalACuentaTerceros"/>
    <xsl:apply-templates select="@DomicilioFiscalACuentaTerceros"/>
  </xsl:template>

  <xsl:template match="cfdi:Comprobante/cfdi:Impuestos">
    <xsl:apply-templates select="cfdi:Retenciones/cfdi:Retencion"/>
    <xsl:apply-templates select="@TotalImpuestosRetenidos"/>
    <xsl:apply-templates select="cfdi:Traslados/cfdi:Traslado"/>
    <xsl:apply-templates select="@TotalImpuestosTrasladados"/>
  </xsl:template>

  <!-- Complemento Pagos 2.0 -->
  <xsl:template match="pago20:Pagos">
    <xsl:apply-templates select="@Version"/>
    <xsl:apply-templates select="pago20:Totales"/>
    <xsl:apply-templates select="pago20:Pago"/>
  </xsl:template>

  <xsl:template match="pago20:Totales">
    <xsl:apply-templates select="@TotalRetencionesIVA"/>
    <xsl:apply-templates select="@TotalRetencionesISR"/>
    <xsl:apply-templates select="@TotalRetencionesIEPS"/>
    <xsl:apply-templates select="@TotalTrasladosBaseIVA16"/>
    <xsl:apply-templates select="@TotalTrasladosImpuestoIVA16"/>
    <xsl:apply-templates select="@TotalTrasladosBaseIVA8"/>
    <xsl:apply-templates select="@TotalTrasladosImpuestoIVA8"/>
    <xsl:apply-templates select="@TotalTrasladosBaseIVA0"/>
    <xsl:apply-templates select="@TotalTrasladosImpuestoIVA0"/>
    <xsl:apply-templates select="@TotalTrasladosBaseIVAExento"/>
    <xsl:apply-templates select="@MontoTotalPagos"/>
  </xsl:template>

  <xsl:template match="pago20:Pago">
    <xsl:apply-templates select="@FechaPago"/>
    <xsl:apply-templates select="@FormaDePagoP"/>
    <xsl:apply-templates select="@MonedaP"/>
    <xsl:apply-templates select="@TipoCambioP"/>
    <xsl:apply-templates select="@Monto"/>
    <xsl:apply-templates select="@NumOperacion"/>
    <xsl:apply-templates select="pago20:DoctoRelacionado"/>
    <xsl:apply-templates select="pago20:ImpuestosP/pago20:RetencionesP/pago20:RetencionP"/>
    <xsl:apply-templates select="pago20:ImpuestosP/pago20:TrasladosP/pago20:TrasladoP"/>
  </xsl:template>

  <xsl:template match="pago20:DoctoRelacionado">
    <xsl:apply-templates select="@IdDocumento"/>
    <xsl:apply-templates select="@Serie"/>
    <xsl:apply-templates select="@Folio"/>
    <xsl:apply-templates select="@MonedaDR"/>
    <xsl:apply-templates select="@EquivalenciaDR"/>
    <xsl:apply-templates select="@NumParcialidad"/>
    <xsl:apply-templates select="@ImpSaldoAnt"/>
    <xsl:apply-templates select="@ImpPagado"/>
    <xsl:apply-templates select="@ImpSaldoInsoluto"/>
    <xsl:apply-templates select="@ObjetoImpDR"/>
    <xsl:apply-templates select="pago20:ImpuestosDR/pago20:RetencionesDR/pago20:RetencionDR"/>
    <xsl:apply-templates select="pago20:ImpuestosDR/pago20:TrasladosDR/pago20:TrasladoDR"/>
  </xsl:template>

  <xsl:template match="pago20:RetencionDR | pago20:TrasladoDR">
    <xsl:apply-templates select="@BaseDR"/>
    <xsl:apply-templates select="@ImpuestoDR"/>
    <xsl:apply-templates select="@TipoFactorDR"/>
    <xsl:apply-templates select="@TasaOCuotaDR"/>
    <xsl:apply-templates select="@ImporteDR"/>
  </xsl:template>

  <!-- La retención del pago solo lleva ImpuestoP e ImporteP. -->
  <xsl:template match="pago20:RetencionP | pago20:TrasladoP">
    <xsl:apply-templates select="@BaseP"/>
    <xsl:apply-templates select="@ImpuestoP"/>
    <xsl:apply-templates select="@TipoFactorP"/>
    <xsl:apply-templates select="@TasaOCuotaP"/>
    <xsl:apply-templates select="@ImporteP"/>
  </xsl:template>
</xsl:stylesheet>
