/*
 * Data holder for one sensor record as filled by InfoSensorRepository.GetById, where the nullable
 * properties come from columns that may hold NULL.
 */
namespace _ELLENO.Data.Models
{
    public class InfoSensor
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string Comentario { get; set; }
        public int? TipoSensor { get; set; }
        public int? ModeloSensor { get; set; }
        public string Token { get; set; }
        public float? DesgasteMM { get; set; }
        public float? DesgastePerc { get; set; }
        public float? BateriaPerc { get; set; }
        public bool Ativo { get; set; }
    }
}
