/*
 * Holds the proportional split positions for one axis of a pane grid, and the records that make up
 * a manifest of categories, pane layouts and keyed recipes. A GridAxis keeps Count+1 fractions
 * running from 0 to 1. Reset spreads them evenly, and Move and Constrain keep the interior splits
 * a minimum fraction apart. Cell turns a pair of fractions into a pixel offset and size, reserving
 * one unit for each gap between cells.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Babe.Models;

public sealed class GridAxis
{
    public int Count { get; private set; } = 1;
    public double[] Splits { get; private set; } = [0, 1];

    public void Reset(int count)
    {
        Count = count;
        Splits = Enumerable.Range(0, count + 1).Select(i => (double)i / count).ToArray();
    }

    public void Move(int index, double fraction, double length)
    {
        double usable = Math.Max(1, length - (Count - 1));
        double minimumFraction = Math.Min(0.5 / Count, 80 / usable);
        Splits[index] = Math.Clamp(fraction, Splits[index - 1] + minimumFraction, Splits[index + 1] - minimumFraction);
    }

    public (double Offset, double Size) Cell(int index, double length)
    {
        double usable = Math.Max(0, length - (Count - 1));
        // Example: with Count 2, length 201 and splits [0, 0.5, 1], usable is 200, so cell 1
        // starts at 0.5*200+1 = 101 with size 100, leaving a one-unit gap at 100.
        return (Splits[index] * usable + index, (Splits[index + 1] - Splits[index]) * usable);
    }

    public void Constrain(double length)
    {
        double minimumFraction = Math.Min(0.5 / Count, 80 / Math.Max(1, length - Count + 1));
        for (int index = 1; index < Count; index++) Splits[index] = Math.Max(Splits[index], Splits[index - 1] + minimumFraction);
        for (int index = Count - 1; index > 0; index--) Splits[index] = Math.Min(Splits[index], Splits[index + 1] - minimumFraction);
    }
}

public sealed record Category(string Id, string Title, string Url);
public sealed record PaneLayout(string Id, int Columns, int Rows)
{
    public int Count => Columns * Rows;
    public override string ToString() => $"{Columns} × {Rows}";
}
public sealed record Recipe(string Phase, string[]? Scripts, string[]? Styles);
public sealed record Manifest(int Version, Category[] Categories, PaneLayout[] Layouts,
    string ManagementURL, string RecordingsBaseURL, Dictionary<string, Recipe>? Recipes);
