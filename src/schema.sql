-- The tables and scripts that domain.files reads and writes, in schema dbo (PostgreSQL standing in for SQL Server).
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path TO dbo;

CREATE TABLE w_formatos (c_formato varchar(20) PRIMARY KEY, codigo varchar(50), contenido text);

CREATE TABLE masivo_detalle (c_masivo varchar(20), nombre_columna varchar(100), ind_estado char(1), nom_script varchar(100), parametros text);
CREATE TABLE masivo_proceso (c_empresa varchar(20), c_masivo_proceso varchar(20), c_masivo varchar(20), ind_estado char(1), fec_ini_proceso timestamp);

CREATE SEQUENCE seq_archivo;
CREATE TABLE w_archivo (c_archivo varchar(20) PRIMARY KEY, nombre_archivo varchar(500), tamanio int, fec_ini_carga timestamp, fec_fin_carga timestamp,
    observaciones text, c_formato varchar(20), ind_temporal char(1), site_ref varchar(200), path_local text, url_blob text, archivo bytea);
CREATE TABLE w_archivo_masivo (c_archivo varchar(20), nombre_archivo varchar(500), archivo bytea, observaciones text);
CREATE TABLE w_archivo_download (c_download varchar(20), c_archivo varchar(20));

CREATE FUNCTION gbl_generar_correlativo_servicio_archivos() RETURNS TABLE (CodigoArchivo varchar) AS
$$ SELECT nextval('dbo.seq_archivo')::varchar $$ LANGUAGE sql;

CREATE FUNCTION gbl_registrar_archivos_masivos() RETURNS TABLE (c_archivo varchar, nombre_archivo varchar) AS $$
    INSERT INTO dbo.w_archivo (c_archivo, nombre_archivo, tamanio, fec_ini_carga, fec_fin_carga, observaciones, ind_temporal, archivo)
    SELECT nextval('dbo.seq_archivo')::varchar, m.nombre_archivo, length(m.archivo), now(), now(), m.observaciones, '&', m.archivo FROM dbo.w_archivo_masivo m
    RETURNING c_archivo, nombre_archivo $$ LANGUAGE sql;

CREATE FUNCTION gbl_obtener_estructura_masivo(masivo varchar) RETURNS SETOF dbo.masivo_detalle AS $$
    SELECT d.* FROM dbo.masivo_detalle d JOIN dbo.masivo_proceso p ON p.c_masivo = d.c_masivo
    WHERE p.c_masivo_proceso = masivo AND d.ind_estado = '*' $$ LANGUAGE sql;
