namespace Taltelin.Core.Models;

/// <summary>Sort field for {PhotoSortDescriptor}.</summary>
public enum PhotoSortField { Date, FileName }
/// <summary>Direction for {PhotoSortDescriptor}.</summary>
public enum PhotoSortDirection { Ascending, Descending }
