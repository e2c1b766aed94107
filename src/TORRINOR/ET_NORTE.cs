/*
 * The north-arrow block (ET_NORTE): the role value its link XDATA carries at index 1, beside
 * VinculoNorteGrilla.GridViewportTag on the linked viewport.
 */
namespace TORRINOR
{
    public static class ET_NORTE
    {
        public const string Modo3DestinoGrilla = "CYLAVEL_NORTE_GRILLA";
    }
}
