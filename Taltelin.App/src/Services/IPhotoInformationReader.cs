/*
 * Asynchronously reads a photo's information, can be cancelled by token, and may return null.
 */
using Taltelin.Core.Models;
using Taltelin.App.ViewModels;

namespace Taltelin.App.Services;

internal interface IPhotoInformationReader
{
    Task<PhotoInformation?> ReadAsync(Photo photo, CancellationToken token);
}
