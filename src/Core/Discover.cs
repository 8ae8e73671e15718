/*
 * Finds catalog skills that already exist on disk, in the user skills folder or in any project
 * folder listed in the Claude Code config. Scan reads the project list once, then checks each
 * visible claude-skill item against every location by looking for its SKILL.md file.
 */
using System.Text.Json.Nodes;

namespace Stencil.Core;

/// <summary>
/// Поиск уже стоящих у пользователя навыков — в том числе в папках проектов Claude Code.
/// </summary>
internal static class Discover
{
    /// <summary>
    /// Adoptable is true only for user-folder copies whose id is not yet in the installed state;
    /// project copies always get false and the project folder name as Where.
    /// </summary>
    public record Found(string Id, string Where, string Path, bool Adoptable);

    public static List<Found> Scan(Catalog? catalog, AppState state)
    {
        var list = new List<Found>();
        if (catalog == null) return list;
        var projects = ClaudeProjects();
        foreach (var item in catalog.Items.Where(i => i.Kind == "claude-skill" && !i.Hidden))
        {
            var folder = item.Target;
            if (string.IsNullOrEmpty(folder)) continue;
            var userPath = Path.Combine(Env.SkillsDir, folder);
            if (!state.Installed.ContainsKey(item.Id) && File.Exists(Path.Combine(userPath, "SKILL.md")))
                list.Add(new Found(item.Id, L.T("found.user"), userPath, true));
            foreach (var project in projects)
            {
                var p = Path.Combine(project, ".claude", "skills", folder);
                if (File.Exists(Path.Combine(p, "SKILL.md")))
                    list.Add(new Found(item.Id, Path.GetFileName(project.TrimEnd('\\', '/')), p, false));
            }
        }
        return list;
    }

    /// <summary>Пути проектов из ~/.claude.json (там секции проектов). Нет/плохо — пусто.</summary>
    private static List<string> ClaudeProjects()
    {
        try
        {
            var file = Path.Combine(Env.Home, ".claude.json");
            if (!File.Exists(file)) return new List<string>();
            var root = JsonNode.Parse(File.ReadAllText(file));
            if (root?["projects"] is not JsonObject obj) return new List<string>();
            // Project keys become native paths, are kept only if the folder exists, and are
            // deduplicated case-insensitively, so a project listed twice yields one entry.
            return obj.Select(kv => kv.Key.Replace('/', Path.DirectorySeparatorChar)).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Log.Write("проекты Claude: " + ex.Message); return new List<string>();
        }
    }
}
