namespace BranoRel.Application.Features.Designer.Layouts;

// What the two save commands share above the usual. An existing file is not changed when
// the thing being saved differs from it, unless that is asked for: a different layout is
// filed under a name you choose (Save as new), and the original stays as it is.
public static class DesignerSaveRules
{
    public const string LayoutNotOverwritten =
        "Saved layouts are never overwritten - use \"Save as new\" and give your changed "
        + "layout a new name. The original stays as it is.";

    public const string ReportNotOverwritten =
        "Saved reports are never overwritten - use \"Save as new\" and give your changed "
        + "report a new name. The original stays as it is.";

    // A name made up of the one that was wanted and one that wasn't already taken: "Name",
    // "Name (2)", "Name (3)" ... - never longer than the column it is saved into.
    public static string NextFreeName(string name, IEnumerable<string> used, int maxLength = 120)
    {
        // Taken names are compared ignoring case, so "Label" being used also rules out "label".
        var taken = new HashSet<string>(used, StringComparer.OrdinalIgnoreCase);

        // A name coming off a list already carrying a suffix should start again at (2), not
        // stack another suffix on top.
        var root = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s*\(\d+\)$", string.Empty);
        // A name that was blank, or only a suffix such as "(3)", falls back to "Copy".
        if (root.Length == 0) root = "Copy";

        if (!taken.Contains(root))
            return root.Length <= maxLength ? root : root[..maxLength];

        // The loop ends because the used list is finite, so some number is always free.
        for (var n = 2; ; n++)
        {
            var suffix = $" ({n})";
            // The root is cut instead of the suffix, so "(n)" is kept; with maxLength 10 and root
            // "Invoices A4", "(2)" gives "Invoic (2)".
            var head = root.Length + suffix.Length > maxLength ? root[..(maxLength - suffix.Length)] : root;
            var candidate = head + suffix;
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
