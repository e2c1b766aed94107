/*
 * Holds table content: column headers, rows as string arrays, a title, measurement records and a
 * total.
 */
using System.Collections.Generic;

namespace CadTools;

public sealed class SheetData
{
    private List<string> columns = new();
    /// <summary>
    /// Nothing ties a row's array length to the column count, and the total is not computed from
    /// the records.
    /// </summary>
    private List<string[]> rows = new();
    private string title = Resources.ResourceStrings.C();
    private List<MeasurementRecord> records = new();
    private double total;

    /// <summary>
    /// The getters hand out the live lists, so changes made through them alter this instance.
    /// </summary>
    public List<string> Headers { get => columns; set => columns = value; }
    public List<string[]> Rows { get => rows; set => rows = value; }
    public string Title { get => title; set => title = value; }
    public List<MeasurementRecord> Records { get => records; set => records = value; }
    public double Total { get => total; set => total = value; }
}
