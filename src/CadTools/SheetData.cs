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
    public List<string> Columns() => columns;
    public void SetColumns(List<string> value) => columns = value;
    public List<string[]> Rows() => rows;
    public void SetRows(List<string[]> value) => rows = value;
    public string Title() => title;
    public void SetTitle(string value) => title = value;
    public List<MeasurementRecord> Records() => records;
    public void SetRecords(List<MeasurementRecord> value) => records = value;
    public double Total() => total;
    public void SetTotal(double value) => total = value;
}
