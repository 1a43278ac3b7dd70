-- Base de datos global "facturas": parámetros del envío y DTE recibidos de cada cliente.
CREATE TABLE parametros (
    nombre VARCHAR(50) NOT NULL PRIMARY KEY,
    valor VARCHAR(200) NULL
);

-- '0': envío a esta base de datos; '1': envío JSON a las API.
INSERT INTO parametros (nombre, valor) VALUES ('ENVIO_JSON', '0');

CREATE TABLE contribbydte (
    rut VARCHAR(20) NOT NULL,
    tipo_sii INT NOT NULL,
    numdoc BIGINT NOT NULL,
    estado_sii INT NOT NULL,
    dte_xml VARBINARY(MAX) NULL,
    trackid VARCHAR(50) NULL,
    dte_hash VARCHAR(200) NULL,
    correo_com VARCHAR(200) NULL,
    fecha_emision DATETIME NULL,
    nombre_formato_impresion VARCHAR(200) NULL,
    CONSTRAINT PK_contribbydte PRIMARY KEY (rut, tipo_sii, numdoc)
);
