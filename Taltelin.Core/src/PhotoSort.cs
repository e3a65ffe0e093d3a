namespace Taltelin.Core.Models;

/// <summary>The field photos are sorted by.</summary>
public enum PhotoSortField { Date, FileName }
/// <summary>The direction of a sort.</summary>
public enum PhotoSortDirection { Ascending, Descending }
