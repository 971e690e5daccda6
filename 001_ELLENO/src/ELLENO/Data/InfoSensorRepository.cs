/*
 * Reads one info_sensor row from MySQL by id and maps its columns onto an InfoSensor, or returns
 * null when no row matches. Each call opens and disposes its own connection, so the class keeps
 * only the connection string between calls.
 */
using MySql.Data.MySqlClient;
using _ELLENO.Data.Models;

namespace _ELLENO.Data
{
    public class InfoSensorRepository
    {
        private readonly string _connectionString;

        public InfoSensorRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        public InfoSensor GetById(int id)
        {
            using (var conn = new MySqlConnection(_connectionString))
            {
                conn.Open();

                var cmd = new MySqlCommand(
                    "SELECT * FROM info_sensor WHERE id_info_sensor = @id",
                    conn);
                cmd.Parameters.AddWithValue("@id", id);

                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first row returned is read; any further rows with the same id are
                    // ignored.
                    if (reader.Read())
                    {
                        return new InfoSensor
                        {
                            Id = reader.GetInt32("id_info_sensor"),
                            Nome = reader.GetString("is_nome"),
                            Comentario = reader["is_comentario"] as string,
                            TipoSensor = reader["is_tipo_sensor"] as int?,
                            ModeloSensor = reader["is_modelo_sensor"] as int?,
                            Token = reader["is_token"] as string,
                            DesgasteMM = reader["is_desgaste_mm"] as float?,
                            DesgastePerc = reader["is_desgaste_perc"] as float?,
                            BateriaPerc = reader["is_bateria_perc"] as float?,
                            Ativo = reader.GetBoolean("is_ativo")
                        };
                    }
                }
            }

            // Reached when the reader returns no row, so callers must be ready for null.
            return null;
        }
    }
}
