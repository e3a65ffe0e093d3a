/*
 * Decides which folder and file names a scan skips, using case-insensitive patterns in which each
 * '*' matches any run of characters. By default it skips ".picasaoriginals" and every folder or
 * file name starting with a dot.
 */
namespace Taltelin.Storage;

public sealed class LibraryScanExclusions
{
    private readonly NamePatterns folders;
    private readonly NamePatterns files;

    public LibraryScanExclusions(IEnumerable<string> excludedFolders, IEnumerable<string> excludedFiles)
    {
        folders = new NamePatterns(excludedFolders);
        files = new NamePatterns(excludedFiles);
    }

    public static LibraryScanExclusions Default { get; } = new(
        [".picasaoriginals", ".*"], [".*"]);

    public bool ExcludesFolder(string name) => folders.Matches(name);

    public bool ExcludesFile(string name) => files.Matches(name);

    /// <summary>
    /// Patterns without '*' go into a case-insensitive set. Patterns with '*' are split into the
    /// fixed pieces between the stars.
    /// </summary>
    private sealed class NamePatterns
    {
        private readonly HashSet<string> exact = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> wildcards = [];

        public NamePatterns(IEnumerable<string> patterns)
        {
            foreach (string pattern in patterns)
            {
                if (pattern.Contains('*'))
                {
                    // Splitting "a*b*c" gives ["a","b","c"], ".*" gives [".",""], and "*" gives
                    // ["",""], which matches every name.
                    wildcards.Add(pattern.Split('*'));
                }
                else
                {
                    exact.Add(pattern);
                }
            }
        }

        public bool Matches(string name)
        {
            if (exact.Contains(name))
            {
                return true;
            }

            foreach (string[] parts in wildcards)
            {
                string prefix = parts[0];
                string suffix = parts[^1];
                // The first piece must be a prefix and the last a suffix. The length check stops
                // them from overlapping; for example, "ab*ba" does not match "aba".
                if (name.Length < prefix.Length + suffix.Length ||
                    !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int position = prefix.Length;
                int end = name.Length - suffix.Length;
                bool matched = true;
                // Middle pieces are searched left to right between the prefix and suffix, each
                // taking its earliest match, which leaves the most room for later pieces. For
                // example, "a*b*c" against "axbyc" finds "b" at 2 and matches.
                for (int index = 1; index < parts.Length - 1; index++)
                {
                    // The search is bounded by end, so a middle piece cannot overlap the suffix.
                    int found = name.IndexOf(parts[index], position, end - position,
                        StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        matched = false;
                        break;
                    }

                    position = found + parts[index].Length;
                }

                if (matched)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
