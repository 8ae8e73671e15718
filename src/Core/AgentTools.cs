/*
 * Exposes the app's catalog operations to an agent over MCP. ToolList describes six tools with
 * localized texts and JSON schemas, and Call dispatches a tool name plus arguments to the shared
 * Controller. Status and open run without an access code. The other tools need one: they first
 * refresh a catalog that is ten minutes old via Freshen, then turn access errors or a missing
 * catalog into error answers. Replies are anonymous objects that Ok serializes into compact
 * camelCase JSON with nulls left out. Install and Update snapshot installed revisions before
 * acting so that Report can compare them afterwards.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stencil.Core;

/// <summary>Инструменты для агента (MCP): каталог, сведения о пункте, состояние, установка, обновление
/// и открытие окна - через тот же Controller, что и у пользователя, на том же языке.</summary>
internal class AgentTools(Controller ctl, Action<string?> open)
{
    /// <summary>
    /// Age limit for the catalog: Freshen refreshes a catalog at least this old, and the same limit
    /// sets the stale flag behind the offline warning.
    /// </summary>
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);
    /// <summary>
    /// camelCase turns "ClaudeReady" into "claudeReady". Ignoring nulls makes every field set to
    /// null below vanish from the reply instead of appearing as null.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        //кириллица - русскими буквами, а не \u0421 (агент читает это напрямую)
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Instruction text for the agent, localized like every other string here.
    /// </summary>
    public static string Instructions => L.T("mcp.instructions");

    /// <summary>Описание инструментов (MCP <c>tools/list</c>). Тексты берутся из L.T: агент читает этот
    /// словарь так же, как пользователь.</summary>
    public static JsonArray ToolList()
    {
        // Builds a string property schema that carries a localized description.
        JsonObject Str(string desc) => new() { ["type"] = "string", ["description"] = desc };
        // Only info and install declare required arguments. Open's id is optional, so an open call
        // without one passes null to the open callback.
        JsonArray tools =
        [
            Tool("stencil_catalog",
                L.T("mcp.catalog.title"), L.T("mcp.catalog.desc"),
                Schema(null),
                readOnly: true),
            Tool("stencil_info",
                L.T("mcp.info.title"), L.T("mcp.info.desc"),
                Schema(new JsonObject { ["id"] = Str(L.T("mcp.arg.id")) }, "id"),
                readOnly: true),
            Tool("stencil_status",
                L.T("mcp.status.title"), L.T("mcp.status.desc"),
                Schema(null),
                readOnly: true),
            Tool("stencil_install",
                L.T("mcp.install.title"), L.T("mcp.install.desc"),
                Schema(new JsonObject
                {
                    ["ids"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["minItems"] = 1,
                        ["description"] = L.T("mcp.arg.ids"),
                    },
                }, "ids"),
                readOnly: false),
            Tool("stencil_update",
                L.T("mcp.update.title"), L.T("mcp.update.desc"),
                Schema(null),
                readOnly: false),
            Tool("stencil_open",
                L.T("mcp.open.title"), L.T("mcp.open.desc"),
                Schema(new JsonObject { ["id"] = Str(L.T("mcp.arg.openId")) }),
                readOnly: true),
        ];
        return tools;
    }

    /// <summary>Вызов инструмента → ответ агенту. Любой сбой вызова - ответ с признаком ошибки,
    /// а не исключение.</summary>
    public async Task<AgentResult> Call(string tool, JsonObject? args)
    {
        // A missing arguments object becomes empty, so args["id"] yields null instead of throwing.
        args ??= [];
        try
        {
            //status и open работают и без кода доступа; остальное - только с кодом
            switch (tool)
            {
                case "stencil_status":
                    return Ok(await Status());
                case "stencil_open":
                {
                    // A non-string id makes this cast throw, and the outer catch returns that as
                    // an error answer.
                    var id = (string?)args["id"];
                    // A missing or empty id skips the lookup and reaches open unchanged. Only a
                    // non-empty id has to name an item the controller knows.
                    if (!string.IsNullOrEmpty(id) && ctl.Item(id) == null)
                        return Err(L.T("mcp.unknown", id));
                    open(id);
                    return Ok(new { opened = true, id });
                }
                default:
                    // Every other tool name, unknown ones included, needs an access code. With a
                    // code, an unknown name falls through to the second switch's default.
                    if (!ctl.HasCode) return Err(L.T("mcp.no_key"));
                    break;
            }
            // stale is true when the catalog is still ten minutes old or more after the refresh
            // attempt. Only the catalog view uses it.
            var stale = await Freshen();
            // Code errors are checked before device errors, so an expired code is reported even
            // when a device limit also applies. Each answer appends a hint that tells the agent
            // what to do next.
            bool invalid = ctl.ErrorKind is "code_expired" or "code_invalid";
            if (invalid)
                return Err(ctl.Error + " " + L.T("mcp.key_hint"));
            //устройство не пускают - говорим причину, иначе агент решит, что сервер лежит
            bool device = ctl.ErrorKind is "device_limit" or "move_too_soon";
            if (device)
                return Err(ctl.Error + " " + L.T("mcp.device_hint"));
            // Still no catalog after Freshen means the refresh produced none. The controller's
            // error is appended when one exists.
            if (ctl.Catalog == null)
                return Err(L.T("mcp.no_catalog") + (ctl.Error != null ? " " + ctl.Error : ""));
            switch (tool)
            {
                case "stencil_catalog":
                    return Ok(CatalogView(stale));
                case "stencil_info":
                {
                    // A missing id becomes "" so Item gets a non-null key. Hidden items get the
                    // same message as unknown ids.
                    var item = ctl.Item((string?)args["id"] ?? "");
                    if (item == null || item.Hidden)
                        return Err(L.T("mcp.unknown", (string?)args["id"]));
                    return Ok(Info(item));
                }
                case "stencil_install":
                    return await Install(args["ids"] as JsonArray);
                case "stencil_update":
                    return await Update();
                default:
                    return Err("unknown tool: " + tool);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The log gets the full exception with its stack, while the agent gets only the
            // message. OutOfMemoryException is not caught and propagates.
            Log.Write($"mcp {tool}: {ex}");
            return Err(ex.Message);
        }
    }

    //ответ - JSON обычным текстом
    static AgentResult Ok(object o) => new(JsonSerializer.Serialize(o, Json));
    /// <summary>
    /// The true flag marks an error answer. Its text is plain, not JSON.
    /// </summary>
    static AgentResult Err(string text) => new(text, true);

    /// <summary>Синхронизация кэша с сервером: каталог старше 10 минут - тихое обновление, ждём до
    /// 30 секунд, пока оно закончится. true - каталог так и остался несвежим.</summary>
    async Task<bool> Freshen()
    {
        // A non-null catalog younger than ten minutes returns false immediately, without a
        // refresh.
        if (ctl.Catalog != null && DateTime.UtcNow - ctl.CatalogAt < Fresh) return false;
        // A refresh that is already running is not started again. The loop below waits for it in
        // either case.
        if (!ctl.Refreshing) await ctl.Refresh(interactive: false);
        // 120 polls of 250 ms cap the wait at 30 seconds. After that the method returns even if
        // the refresh is still running.
        for (int i = 0; i < 120 && ctl.Refreshing; i++) await Task.Delay(250);
        // Judged by CatalogAt, so a refresh that failed leaves the old timestamp and reports true.
        return DateTime.UtcNow - ctl.CatalogAt >= Fresh;
    }

    /// <summary>
    /// The non-null assertion holds because Call rejects a null catalog before catalog, info,
    /// install and update can run.
    /// </summary>
    IEnumerable<CatalogItem> Visible => ctl.Catalog!.Items.Where(i => !i.Hidden);

    object ItemLine(CatalogItem i)
    {
        // inst stays null for items that are not installed, which drops the installed field.
        ctl.State.Installed.TryGetValue(i.Id, out var inst);
        // Because nulls are omitted, ClaudeReady appears only when false and update appears only
        // when true.
        return new
        {
            id = i.Id,
            title = i.LocalTitle,
            kind = KindName(i.Kind),
            group = GroupTitle(i),
            summary = i.LocalSummary,
            ClaudeReady = i.Claude ? null : (bool?)false,
            requires = VisibleRequires(i),
            installed = inst != null ? new { rev = inst.Rev } : null,
            update = ctl.NeedsUpdate(i) ? true : (bool?)null,
            rev = i.Rev,
        };
    }

    /// <summary>
    /// warning is present only when Freshen reported the catalog as still stale.
    /// </summary>
    object CatalogView(bool stale) => new
    {
        warning = stale ? L.T("mcp.offline") : null,
        lang = L.Lang,
        items = Visible.Select(ItemLine).ToList(),
        hint = L.T("mcp.catalog.hint"),
    };

    object Info(CatalogItem i)
    {
        ctl.State.Installed.TryGetValue(i.Id, out var inst);
        // Skill returns null when the pult file is missing, unreadable or lacks this id; desc and
        // files are then omitted.
        var skill = Pult.Skill(i.Id);
        // Lists the dependencies that installing this item would add, leaving out the item itself,
        // hidden items and any id already recorded as installed.
        var alsoInstalled = ctl.WithRequirements(i.Id)
            .Where(d => d.Id != i.Id && !d.Hidden && !ctl.State.Installed.ContainsKey(d.Id))
            .Select(d => new { id = d.Id, title = d.LocalTitle })
            .ToList();
        // requiredBy falls back to the raw id when it has no catalog item. History keeps the first
        // five entries and uses NotesEn only when the language is English and that text is
        // non-empty.
        return new
        {
            id = i.Id,
            title = i.LocalTitle,
            subtitle = i.LocalSubtitle,
            kind = KindName(i.Kind),
            group = GroupTitle(i),
            summary = i.LocalSummary,
            details = i.LocalDetails,
            desc = skill?.Desc,
            files = skill?.Files,
            ClaudeReady = i.Claude,
            requires = VisibleRequires(i),
            willAlsoInstall = alsoInstalled.Count > 0 ? alsoInstalled : null,
            requiredBy = ctl.RequiredBy(i.Id).Select(x => ctl.Item(x)?.LocalTitle ?? x).ToList(),
            installed = inst == null ? null : new { rev = inst.Rev, path = Env.DisplayPath(inst.Path), at = inst.At },
            path = Env.DisplayPath(i.TargetDir),
            latest = new { rev = i.Rev, date = i.Date, notes = i.LocalNotes, size = i.LangSize },
            update = ctl.NeedsUpdate(i),
            history = (i.History ?? []).Take(5)
                .Select(h => new { rev = h.Rev, date = h.Date, notes = L.En && !string.IsNullOrEmpty(h.NotesEn) ? h.NotesEn : h.Notes }),
        };
    }

    async Task<object> Status()
    {
        // With a code but no catalog, status attempts a refresh so the installed list can be
        // filled. Without a code it stays offline.
        if (ctl.HasCode && ctl.Catalog == null) await Freshen();
        var cat = ctl.Catalog;
        // "none" without a code, "invalid" for an expired or rejected code, otherwise "ok". The
        // code hint is omitted only for "ok".
        var state = ctl.HasCode
            ? (ctl.ErrorKind is "code_expired" or "code_invalid" ? "invalid" : "ok")
            : "none";
        return new
        {
            version = Env.AppVersion.ToString(),
            state,
            code = state == "ok" ? null : L.T("mcp.key_hint"),
            online = ctl.Online,
            error = ctl.Error,
            lang = L.Lang,
            where = new
            {
                // A remote target shows its own display root, and anything else shows the local
                // skills folder.
                ClaudeReady = Env.ClaudeCodeFound,
                code = ctl.WhereKey,
                skills = SkillTarget.IsRemote(ctl.WhereKey)
                    ? ctl.CurrentTarget.DisplayRoot
                    : Env.DisplayPath(Env.SkillsDir),
                root = Env.DisplayPath(Env.FilesDir),
                pyRevit = Env.PyRevitFound,
                revitRunning = Env.RevitRunning,
            },
            installed = cat == null ? null : ctl.State.Installed.Keys
                .Select(id => ctl.Item(id))
                .Where(i => i is { Hidden: false } && ctl.InstalledHere(i))
                .Select(i => new { id = i!.Id, title = i.LocalTitle, rev = ctl.State.Installed[i.Id].Rev, update = ctl.NeedsUpdate(i!) })
                .ToList(),
            busy = ctl.Busy.Count > 0 ? ctl.Busy.Keys.ToList() : null,
        };
    }

    async Task<AgentResult> Install(JsonArray? idsNode)
    {
        // Blank entries are dropped and duplicates removed. For example, ["a", " ", "a"] becomes
        // ["a"]. A non-string element makes the cast throw, which Call's catch reports.
        var ids = (idsNode ?? []).Select(n => (string?)n)
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        // An empty list is answered with the argument's description as the error text.
        if (ids.Count == 0) return Err(L.T("mcp.arg.ids"));
        // Missing and hidden ids both count as unknown. They are reported together, and then
        // nothing is installed.
        var unknown = ids.Where(id => ctl.Item(id) is not { Hidden: false }).ToList();
        if (unknown.Count > 0) return Err(L.T("mcp.unknown", string.Join(", ", unknown)));
        // Revisions before the install, which Report uses to tell what changed.
        var before = ctl.State.Installed.ToDictionary(kv => kv.Key, kv => kv.Value.Rev);
        // The plan expands each id with its requirements and keeps items not installed here or
        // with an update. InstallMany still receives the requested ids; the plan only decides
        // whether to call it and what Report checks.
        var plan = ids.SelectMany(ctl.WithRequirements).Distinct()
            .Where(i => !ctl.InstalledHere(i) || ctl.HasUpdate(i)).ToList();
        if (plan.Count > 0)
        {
            Log.Write($"claude ставит: {string.Join(", ", plan.Select(p => p.Id))}");
            await ctl.InstallMany(ids);
        }
        return Ok(Report(plan, before, ids));
    }

    async Task<AgentResult> Update()
    {
        // Same revision snapshot as Install, taken before updating.
        var before = ctl.State.Installed.ToDictionary(kv => kv.Key, kv => kv.Value.Rev);
        // Covers every catalog item with an update, hidden ones included; Report marks those as
        // hidden.
        var plan = ctl.Catalog!.Items.Where(ctl.HasUpdate).ToList();
        if (plan.Count > 0)
        {
            Log.Write($"claude обновляет: {string.Join(", ", plan.Select(p => p.Id))}");
            await ctl.UpdateAll();
        }
        return Ok(Report(plan, before, null));
    }

    /// <summary>Что реально сделано: пункт установлен, ошибки нет, и ревизия сменилась либо обновление
    /// больше не нужно; остальное из плана - в failed.</summary>
    object Report(List<CatalogItem> plan, Dictionary<string, int> before, List<string>? asked)
    {
        var changed = new List<object>();
        var failed = new List<object>();
        // Each planned item ends up in exactly one of changed or failed.
        foreach (var i in plan)
        {
            ctl.State.Installed.TryGetValue(i.Id, out var inst);
            // Counts as done when the item is installed and has no error entry, and it was newly
            // installed, its revision changed, or it needs no update. Example: rev 3 before and 4
            // after gives changed. Rev 3 before and still 3 with an update pending gives failed,
            // with the message from ItemErrors or "?".
            bool moved = inst != null && (!before.TryGetValue(i.Id, out var b) || inst.Rev != b || !ctl.HasUpdate(i)) && !ctl.ItemErrors.ContainsKey(i.Id);
            if (moved)
                changed.Add(new { id = i.Id, title = i.LocalTitle, rev = inst!.Rev, path = Env.DisplayPath(inst.Path), hidden = i.Hidden ? (bool?)true : null });
            else
                failed.Add(new { id = i.Id, title = i.LocalTitle, error = ctl.ItemErrors.GetValueOrDefault(i.Id) ?? "?" });
        }
        //запрошенное, но не попавшее в план: уже стоит и не требует обновления
        var skipped = asked?.Where(id => plan.All(p => p.Id != id)).ToList();
        //что сделать после установки - подсказки по видам поставленного
        var next = new List<string>();
        // Follow-up hints come from the kinds in the plan, so they also appear for items that
        // failed.
        if (plan.Any(p => p.Kind == "claude-skill")) next.Add(L.T("mcp.next.skills"));
        if (plan.Any(p => p.Kind == "pyrevit-extension")) next.Add(L.T("mcp.next.pyrevit"));
        if (plan.Any(p => p.Kind == "cep-extension")) next.Add(L.T("mcp.next.cep"));
        return new
        {
            installed = changed,
            failed = failed.Count > 0 ? failed : null,
            skipped = skipped is { Count: > 0 } ? skipped : null,
            next = next.Count > 0 ? next : null,
        };
    }

    /// <summary>Только видимые зависимости: info по спрятанному id отвечает ошибкой.</summary>
    List<string>? VisibleRequires(CatalogItem i)
    {
        // Example: requires ["x","y"] with y hidden gives ["x"]. An empty result becomes null so
        // the field is omitted.
        var req = (i.Requires ?? []).Where(r => ctl.Item(r) is { Hidden: false }).ToList();
        return req.Count > 0 ? req : null;
    }

    /// <summary>
    /// null when there is no catalog or no group matches the item's group id.
    /// </summary>
    string? GroupTitle(CatalogItem i) =>
        ctl.Catalog?.Groups.FirstOrDefault(g => g.Id == i.Group)?.LocalTitle;

    /// <summary>Тип элемента на языке пользователя; без перевода - сам тип.</summary>
    internal static string KindName(string kind)
    {
        // A translation equal to the key itself is treated as missing, so the raw kind is
        // returned.
        var name = L.T("kind." + kind);
        return name != "kind." + kind ? name : kind;
    }

    internal static JsonObject Schema(JsonObject? props = null, params string[] required)
    {
        // Null props still yields an empty properties object, and "required" is added only when
        // names are given.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = props ?? new JsonObject() };
        if (required.Length != 0)
            schema["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        return schema;
    }

    /// <summary>
    /// destructiveHint is always false and openWorldHint always true. idempotent defaults to true,
    /// and no call here overrides it.
    /// </summary>
    internal static JsonObject Tool(string name, string title, string desc, JsonObject schema, bool readOnly, bool idempotent = true) => new()
    {
        ["name"] = name,
        ["title"] = title,
        ["description"] = desc,
        ["inputSchema"] = schema,
        ["annotations"] = new JsonObject
        {
            ["readOnlyHint"] = readOnly,
            ["destructiveHint"] = false,
            ["idempotentHint"] = idempotent,
            ["openWorldHint"] = true,
        },
    };

    /// <summary>Описания скиллов из файла пульта; файл перечитывается, только когда сменилось время записи.</summary>
    static class Pult
    {
        /// <summary>
        /// Write-time ticks of the last fully parsed file. They are null until the first successful
        /// parse, so the first call always reads the file.
        /// </summary>
        static string? _stamp;
        static Dictionary<string, SkillDoc> _skills = new();

        public record SkillDoc(string? Desc, List<string> Files);

        public static SkillDoc? Skill(string id)
        {
            try
            {
                // A missing file returns null and leaves the cache as it was.
                if (!File.Exists(Env.PultFile)) return null;
                var stamp = File.GetLastWriteTimeUtc(Env.PultFile).Ticks.ToString();
                // The file is parsed again only when its write-time string differs from the stored
                // one.
                if (stamp != _stamp)
                {
                    var skills = new Dictionary<string, SkillDoc>();
                    using (var doc = JsonDocument.Parse(File.ReadAllBytes(Env.PultFile)))
                    {
                        // A missing "skills" property throws KeyNotFoundException, which the catch
                        // below handles. Each skill lists its "files" paths first, then its
                        // "scripts" paths.
                        foreach (var s in doc.RootElement.GetProperty("skills").EnumerateArray())
                        {
                            var files = new List<string>();
                            if (s.TryGetProperty("files", out var f))
                                foreach (var x in f.EnumerateArray())
                                    files.Add(x.GetProperty("path").GetString()!);
                            if (s.TryGetProperty("scripts", out var sc))
                                foreach (var x in sc.EnumerateArray())
                                    files.Add(x.GetProperty("path").GetString()!);
                            // For duplicate ids, the later entry overwrites the earlier one.
                            skills[s.GetProperty("id").GetString()!] =
                                new SkillDoc(s.TryGetProperty("desc", out var d) ? d.GetString() : null, files);
                        }
                    }
                    // Cache and stamp are replaced only after a full parse. A failed parse keeps
                    // the previous data, and the next call tries again.
                    _skills = skills;
                    _stamp = stamp;
                }
                return _skills.GetValueOrDefault(id);
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // The listed exception types are logged and yield null, so info simply lacks desc
                // and files. Other exceptions reach Call's catch.
                Log.Write("mcp pult: " + ex.Message);
                return null;
            }
        }
    }
}
