/*
 * Plain holder for a user's name, email, start-date text, login flag and license type index;
 * strings default to resource C().
 */
namespace TORRINOR
{
    public sealed class DatosCuentaCw
    {
        public string NombreUsuario { get; set; } = Resources.ResourceStrings.C();
        public string CorreoUsuario { get; set; } = Resources.ResourceStrings.C();
        public string FechaInicioIso { get; set; } = Resources.ResourceStrings.C();
        public bool EstaLogueado { get; set; } = false;
        public int IndiceTipoLicencia { get; set; } = 0;
    }
}
