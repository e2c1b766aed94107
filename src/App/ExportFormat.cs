/*
 * Export file formats; Text is zero, so it is the default value.
 */
namespace App
{
    public enum ExportFormat
    {
        Text,
        Csv,
        Json,
    }
}
