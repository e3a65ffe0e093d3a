/*
 * Supplies a fixed set of demo albums and photos from embedded assets, without touching the disk.
 * Albums keeps the table order. GetPhotos lazily walks the same table and yields each image as a
 * Photo with a generated timestamp and file name, plus whether its image id is in the favourites
 * set.
 */
using Taltelin.Core.Models;

namespace Taltelin.App.Services;

public sealed class DemoLibrary
{
   /// <summary>
   /// Each entry pairs an album with image ids. Each id is both the embedded asset name and the
   /// tail of the generated file name.
   /// </summary>
   private static readonly (Album Album, string[] Images)[] entries =
   [
      CreateAlbum(2026, 7, "Albufeira", "albufeira-01", "albufeira-02", "albufeira-03", "albufeira-04", "albufeira-05", "albufeira-06", "albufeira-07"),
      CreateAlbum(2026, 2, "Wintersport Oostenrijk", "austria-01", "austria-02", "austria-03", "austria-04", "austria-05", "austria-06"),
      CreateAlbum(2025, 5, "Parijs", "paris-01", "paris-02", "paris-03", "paris-04", "paris-05"),
      CreateAlbum(2024, 10, "Herfstwandeling", "autumn-01", "autumn-02", "autumn-03", "autumn-04"),
      CreateAlbum(2023, 8, "Zwitserse Alpen", "swiss-alps-01", "swiss-alps-02", "swiss-alps-03", "swiss-alps-04", "swiss-alps-05", "swiss-alps-06"),
      CreateAlbum(2022, 4, "Amsterdam", "amsterdam-01", "amsterdam-02", "amsterdam-03", "amsterdam-04"),
      CreateAlbum(2019, 6, "Italiaanse kust", "italian-coast-01", "italian-coast-02", "italian-coast-03", "italian-coast-04", "italian-coast-05"),
      CreateAlbum(2018, 7, "Aan de Noordzee", "north-sea-01", "north-sea-02", "north-sea-03"),
      CreateAlbum(2014, 4, "Voorjaarswandeling", "spring-01", "spring-02", "spring-03", "spring-04"),
   ];

   /// <summary>
   /// Looked up by image id, so any listed id that is missing from the table is simply never
   /// matched.
   /// </summary>
   private static readonly HashSet<string> favoriteImages =
   [
      "albufeira-02", "albufeira-05", "austria-03", "austria-05", "paris-04",
      "autumn-02", "swiss-alps-01", "swiss-alps-05", "amsterdam-02",
      "italian-coast-03", "north-sea-01", "spring-03",
   ];

   public IReadOnlyList<Album> Albums { get; } = entries.Select(entry => entry.Album).ToArray();

   public IEnumerable<(Photo Photo, bool IsFavorite)> GetPhotos()
   {
      for (int albumIndex = 0; albumIndex < entries.Length; albumIndex++)
      {
         (Album album, string[] images) = entries[albumIndex];

         for (int imageIndex = 0; imageIndex < images.Length; imageIndex++)
         {
            string image = images[imageIndex];
            // Days advance every third image, hours stay in 9 to 17 and minutes in 0 to 59.
            // Example: the first album's first image is at the album date plus 3 days, 09:17. Its
            // fifth image (index 4) is at plus 4 days, 17:09, since (8+0)%9 is 8 and (17+52)%60 is
            // 9.
            DateTime takenAt = album.Date.AddDays(3 + imageIndex / 3).AddHours(9 + ((imageIndex * 2) + albumIndex) % 9).AddMinutes((17 + imageIndex * 13) % 60);
            // Seconds are always zero, so names read as the yyyyMMdd_HHmmss stamp, an underscore
            // and the image id.
            string name = $"{takenAt:yyyyMMdd_HHmmss}_{image}.jpg";
            string sourceUri = "pack://application:,,,/Assets/Photos/" + image + ".jpg";

            yield return (
               new Photo(album.DirectoryPath + "/" + name, name, album, takenAt, sourceUri),
               favoriteImages.Contains(image));
         }
      }
   }

   private static (Album Album, string[] Images) CreateAlbum(int year, int month, string name, params string[] images)
   {
      var date = new DateTime(year, month, 1);
      // Amsterdam becomes "2022 04 - Amsterdam", and the second Album argument prefixes that with
      // demo/.
      string folderName = $"{date:yyyy MM} - {name}";
      return (new Album(folderName, "demo/" + folderName, date), images);
   }
}
