-- Tabela lida por InfoSensorRepository.GetById (sensor aberto pelo SIA no editor).
CREATE TABLE IF NOT EXISTS info_sensor (
    id_info_sensor   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    is_nome          VARCHAR(255) NOT NULL,
    is_comentario    VARCHAR(255) NULL,
    is_tipo_sensor   INT          NULL,
    is_modelo_sensor INT          NULL,
    is_token         VARCHAR(255) NULL,
    is_desgaste_mm   FLOAT        NULL,
    is_desgaste_perc FLOAT        NULL,
    is_bateria_perc  FLOAT        NULL,
    is_ativo         TINYINT(1)   NOT NULL DEFAULT 1
);
