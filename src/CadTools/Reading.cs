/*
 * Immutable positional record: the twelve leading values are required and IsActive defaults to
 * false.
 */
namespace CadTools
{
    public sealed record Reading(string Name, string Code, string Unit, SortOrder Origin, double Width, double Height, double Depth, double Weight, double Cost, double Rate, double Margin, string Notes, bool IsActive = false);
}
