/*
 * Integration tests that insert rows into the live info_sensor table and read them back through
 * WearSimDataProvider.LoadSensorById and InfoSensorRepository.GetById. They check that each column
 * reaches its property, that columns left unset come back as null, and that an id with no row
 * gives null. Each insert makes a new auto-increment row, and each test reads back only the id its
 * own insert produced.
 */
using System;
using _ELLENO.Core;
using _ELLENO.Data;
using MySql.Data.MySqlClient;
using Xunit;

namespace ELLENO.Tests
{
    /// <summary>
    /// Camada de dados do editor contra o MariaDB que `.ci/run` sobe, com `info_sensor.sql` carregado.
    /// A string de conexão vem de `ELLENO_TEST_DB`.
    /// </summary>
    public class InfoSensorRepositoryTests
    {
        /// <summary>
        /// The variable is read on every access. If it is unset, each test fails at its first
        /// database call with this message.
        /// </summary>
        private static string ConnectionString =>
            Environment.GetEnvironmentVariable("ELLENO_TEST_DB")
            ?? throw new InvalidOperationException("ELLENO_TEST_DB nao definida (ver .ci/run).");

        private static int InserirSensor(string sql, params object[] valores)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql + "; SELECT LAST_INSERT_ID();", conn);
                for (int i = 0; i < valores.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                // The INSERT yields no result set, so ExecuteScalar reads the SELECT.
                // Convert.ToInt32 turns the driver's integer type into an int.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void LoadSensorById_CarregaOSensorQueOSiaAbre()
        {
            // 1.25, 12.5 and 87.5 are exact in binary floating point, so the float asserts below
            // can use plain equality with no tolerance.
            int id = InserirSensor(
                "INSERT INTO info_sensor (is_nome, is_comentario, is_tipo_sensor, is_modelo_sensor, is_token, " +
                "is_desgaste_mm, is_desgaste_perc, is_bateria_perc, is_ativo) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                "Sensor Chute 3", "lado esquerdo", 2, 7, "tok-42", 1.25f, 12.5f, 87.5f, true);

            var sensor = new WearSimDataProvider(ConnectionString).LoadSensorById(id);

            Assert.Equal(id, sensor.Id);
            Assert.Equal("Sensor Chute 3", sensor.Nome);
            Assert.Equal("lado esquerdo", sensor.Comentario);
            Assert.Equal(2, sensor.TipoSensor);
            Assert.Equal(7, sensor.ModeloSensor);
            Assert.Equal("tok-42", sensor.Token);
            Assert.Equal(1.25f, sensor.DesgasteMM);
            Assert.Equal(12.5f, sensor.DesgastePerc);
            Assert.Equal(87.5f, sensor.BateriaPerc);
            Assert.True(sensor.Ativo);
        }

        [Fact]
        public void GetById_ColunasOpcionaisNulas_VoltamNulas()
        {
            // Only is_nome and is_ativo are given. The asserts expect every other column to
            // default to NULL and map to a null property.
            int id = InserirSensor("INSERT INTO info_sensor (is_nome, is_ativo) VALUES (@p0, @p1)", "Sensor sem dados", false);

            var sensor = new InfoSensorRepository(ConnectionString).GetById(id);

            Assert.Equal("Sensor sem dados", sensor.Nome);
            Assert.Null(sensor.Comentario);
            Assert.Null(sensor.TipoSensor);
            Assert.Null(sensor.ModeloSensor);
            Assert.Null(sensor.Token);
            Assert.Null(sensor.DesgasteMM);
            Assert.Null(sensor.DesgastePerc);
            Assert.Null(sensor.BateriaPerc);
            Assert.False(sensor.Ativo);
        }

        [Fact]
        public void GetById_IdInexistente_DevolveNulo()
        {
            // int.MaxValue serves as an id the inserts are not expected to reach.
            Assert.Null(new InfoSensorRepository(ConnectionString).GetById(int.MaxValue));
        }
    }
}
