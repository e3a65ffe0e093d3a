/*
 * IOException subtype for library index failures, carrying the underlying cause.
 */
namespace Taltelin.Storage;

public sealed class LibraryIndexException(string message, Exception inner) : IOException(message, inner);
