using System.IO;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Storage;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Saving/loading whole-script block sequences as reusable templates
/// (<c>%APPDATA%\AutoFlowMacro\Templates\&lt;name&gt;.json</c>). Reuses
/// <see cref="MacroSerializer"/>'s format unchanged, so a template is just a
/// normal script file kept in a dedicated folder.
/// </summary>
public static class TemplateService
{
    public static string TemplateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro", "Templates");

    /// <summary>One saved template: its display name (file name without extension) and full path.</summary>
    public sealed record TemplateEntry(string Name, string Path);

    public static IReadOnlyList<TemplateEntry> ListTemplates()
    {
        // Listing never creates the folder; only SaveTemplateAsync does.
        if (!Directory.Exists(TemplateDirectory))
        {
            return Array.Empty<TemplateEntry>();
        }
        try
        {
            // The display name comes from the sanitized file name, so it can differ from the Name
            // stored inside the file.
            return Directory.GetFiles(TemplateDirectory, "*.json")
                .Select(p => new TemplateEntry(System.IO.Path.GetFileNameWithoutExtension(p), p))
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<TemplateEntry>();
        }
    }

    /// <summary>The block sequence a template holds, ready to insert into an existing script.</summary>
    public static async Task<IReadOnlyList<MacroBlock>> LoadTemplateAsync(string path)
    {
        var script = await MacroSerializer.LoadAsync(path).ConfigureAwait(false);
        // A new list holding the loaded block objects. Callers can change the list without
        // touching the script.
        return script.Blocks.ToList();
    }

    /// <summary>Saves <paramref name="blocks"/> as a new template under the template directory; returns the written path.</summary>
    public static async Task<string> SaveTemplateAsync(string name, IReadOnlyList<MacroBlock> blocks)
    {
        // Must exist before MacroSerializer writes into it.
        Directory.CreateDirectory(TemplateDirectory);
        // Names that differ only in invalid characters map to one file: "a/b" and "a:b" both
        // become "a_b.json".
        var safeName = SanitizeFileName(name);
        var path = System.IO.Path.Combine(TemplateDirectory, safeName + ".json");
        // The script keeps the name as typed, not the sanitized one.
        var script = new MacroScript { Name = name, Blocks = blocks.ToArray() };
        await MacroSerializer.SaveAsync(script, path).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Returns false both when the file is absent and when deletion throws, so callers cannot tell
    /// the two apart.
    /// </summary>
    public static bool DeleteTemplate(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Trim runs after replacement, e.g. " My: copy " becomes "My_ copy". A name of only spaces
        // falls back to "template".
        var cleaned = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(cleaned) ? "template" : cleaned;
    }
}
