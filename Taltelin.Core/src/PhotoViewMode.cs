namespace Taltelin.Core.Models;

/// <summary>Gallery presentation mode persisted per view scope.</summary>
public enum PhotoViewMode { Mosaic, Grid, River, OriginalGrid }
/// <summary>Application color scheme; System follows the Windows app color setting.</summary>
public enum AppTheme { System, Light, Dark }
