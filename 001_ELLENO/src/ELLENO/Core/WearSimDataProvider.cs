/*
 * Wraps an InfoSensorRepository built from a connection string and forwards each lookup by id to
 * it, returning its result (possibly null) unchanged.
 */
using _ELLENO.Data;
using _ELLENO.Data.Models;
using MySql.Data.MySqlClient;

namespace _ELLENO.Core
{
    public class WearSimDataProvider
    {
        private readonly InfoSensorRepository _repo;

        public WearSimDataProvider(string connectionString)
        {
            _repo = new InfoSensorRepository(connectionString);
        }

        public InfoSensor LoadSensorById(int id)
        {
            return _repo.GetById(id);
        }
    }
}
