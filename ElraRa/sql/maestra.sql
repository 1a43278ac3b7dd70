-- Base de datos maestra de un cliente: estado SII de sus DTE emitidos.
CREATE TABLE VenDte (
    tipo_dte INT NOT NULL,
    folio BIGINT NOT NULL,
    estado_sii INT NOT NULL,
    CONSTRAINT PK_VenDte PRIMARY KEY (tipo_dte, folio)
);
