/*
 * Reads the stash inventories out of a running game process, prices every item and writes the
 * result out as JSON, a SQLite database and a single offline HTML viewer. Read does the memory
 * work: it attaches a reader, resolves the server-data anchor, checks the offset canary, reads the
 * inventories, then hands per-item stack and rarity readers to BuildTabs and prices the tabs with
 * Valuate. It returns either a snapshot or a short note saying why there is none. Capture and
 * Export both start from Read. Export then writes the three files, sharing one timestamp taken
 * from the snapshot's capture time.
 */
using System.Linq;
using TorraLix.Core.Sorting;
using TorraLix.Memory.Processes;
using TorraLix.Memory.Reading;
using TorraLix.Offsets.Reading;
using TorraLix.Offsets.Scanning;
using TorraLix.Offsets.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TorraLix.Runtime;

/// <summary>Captures every stash tab (items only) and exports it as JSON, SQLite and a standalone HTML viewer.</summary>
public static class StashExport
{
    /// <summary>
    /// A failed read gives back an empty snapshot with no tabs and no valuation, and the failure
    /// note is dropped; callers who need the reason should use Export.
    /// </summary>
    public static StashSnapshot Capture(ProcessInfo process)
        => Read(process).Snap ?? new StashSnapshot(DateTimeOffset.Now, Array.Empty<ExportedTab>(), null);

    /// <summary>Attach → all loaded stash tabs (active + previously opened) → full item inventory, as a snapshot.</summary>
    private static (StashSnapshot? Snap, string Note) Read(ProcessInfo process)
    {
        // The reader opened here is released in the finally block, so everything that reads memory
        // through it must finish before Read returns.
        var reader = ProcessMemoryReader.Attach(process);
        try
        {
            var anchors = AnchorScanRunner.Run(process);
            // Only the first anchor with this exact name is used; a missing anchor and an
            // unresolved pointer both end up as 0 on the next line.
            var inventoryAnchor = anchors.Anchors.FirstOrDefault(a => a.Name == "IngameState.Data.ServerData");
            var serverData = inventoryAnchor?.ResolvedPointer ?? 0;
            if (serverData == 0)
            {
                return (null, "inventory anchor unresolved — the game paths may have changed");
            }

            // A blocked canary / unreported status means our chain starting point can't
            // be trusted — see ShouldBlockInventoryRead.
            var module = OffsetCanaryScanner.FindGameModule(process.ProcessId);
            // When the game module can't be found no canary scan runs, and
            // ShouldBlockInventoryRead receives null.
            var canaryReport = module is null ? null : OffsetCanaryScanner.Scan(reader, module);
            if (LiveStashScanner.ShouldBlockInventoryRead(canaryReport))
            {
                return (null, LiveStashScanner.InventoryCanaryBlockSummary(canaryReport) + " Update offsets before exporting.");
            }

            // A null report means the inventories could not be read from the server-data pointer,
            // so no snapshot is built.
            var inventory = ServerInventoryReader.TryRead(reader, serverData);
            if (inventory is null)
            {
                return (null, "no inventories data");
            }

            // Stack/rarity component addresses: resolved from the game module, falling back to
            // the built-in values when they can't be resolved.
            var stackComponentVtable = ComponentVtableResolver.ResolveOrFallback(
                reader, module, GameHelperInventoryOffsets.StackComponentTypeName, GameHelperInventoryOffsets.StackComponentVtableRva).Address;
            // The module may be null here; ResolveOrFallback is still called, and only the
            // resolved Address is kept.
            var modsComponentVtable = ComponentVtableResolver.ResolveOrFallback(
                reader, module, GameHelperInventoryOffsets.ModsComponentTypeName, GameHelperInventoryOffsets.ModsComponentVtableRva).Address;

            // The two lambdas capture the live reader. BuildTabs materialises every tab and item
            // array with ToArray, so all stack and rarity reads happen now, before the finally
            // disposes the reader.
            var tabs = BuildTabs(inventory,
                item => ServerInventoryReader.ReadStackSize(reader, item.ItemEntityPointer, stackComponentVtable),
                item => ServerInventoryReader.ReadRarity(reader, item.ItemEntityPointer, modsComponentVtable) ?? ItemRarity.None);
            // Value everything now so the snapshot carries its prices.
            var valuation = Valuate(tabs, PriceCatalog.Default.League, PriceCatalog.Default.DivinePrice);
            // An empty note marks success.
            return (new StashSnapshot(DateTimeOffset.Now, tabs, valuation), "");
        }
        finally
        {
            // The null-conditional is a guard only; Attach is called outside the try, so reader is
            // set by the time this runs.
            reader?.Dispose();
        }
    }

    /// <summary>Turns the recently-loaded stash tab list into the exported folder/tab/item tree.
    /// Unnamed special tabs (currency, essences, gems…) get a name from their contents before falling back to the at-index guess.</summary>
    internal static IReadOnlyList<ExportedTab> BuildTabs(
        ServerInventoryReadReport inventory,
        Func<ServerInventoryItemEntry, int?> readStackSize,
        Func<ServerInventoryItemEntry, ItemRarity?> readRarity)
        => StashScanTargetSelector.RecentlyLoadedStashTabs(inventory.Inventories)
            .OrderBy(i => i.VectorIndex)
            .Select(inv => new ExportedTab(
                InferExportTabName(inv), inv.InventoryId, inv.Width, inv.Height,
                inv.Items.Select(item =>
                {
                    // A null stack size is stored as null on the item but priced as a single unit
                    // on the line after next.
                    var stack = readStackSize(item);
                    // A null rarity becomes default(ItemRarity) and is stored as that member's
                    // name, so Rarity is never null.
                    var rarity = readRarity(item).GetValueOrDefault().ToString();
                    // An item the catalog can't price gets a value of 0, which Valuate counts as
                    // unpriced.
                    var price = PriceCatalog.Default.Value(item.DisplayName, stack ?? 1);
                    // The footprint is clamped to at least 1×1, so a reported width or height of 0
                    // still covers one cell.
                    return new ExportedItem(
                        item.DisplayName,
                        ItemCategoryClassifier.Classify(item.MetadataPath).ToString(),
                        item.MetadataPath, item.StartX, item.StartY,
                        Math.Max(1, item.Width), Math.Max(1, item.Height), stack, rarity,
                        ExplicitIconUrl(item.MetadataPath), price?.Exalted ?? 0d);
                }).ToArray()))
            .ToArray();

    /// <summary>Embedded artwork as a data URL (so the file is self-contained), falling back to the
    /// catalog's URL for anything we don't have a local icon for.</summary>
    private static string ExplicitIconUrl(string metadataPath)
    {
        // A local PNG is inlined as base64 behind the data-URL prefix. Without one, the catalog's
        // URL is used, and the viewer then needs network access to show that icon.
        var png = IconStore.Default.GetPngForItem(metadataPath);
        return png is null
            ? IconCatalog.Default.IconUrl(metadataPath)
            : ViewerDataUrlPrefix + Convert.ToBase64String(png);
    }

    /// <summary>Names a tab by its box size: 53x4 = currency, 88x4 = essence, 250x2 = divination cards,
    /// 12x12 = maps. Other sizes are named from their contents, else by inventory id.</summary>
    private static string InferExportTabName(ServerInventoryEntry inv)
    {
        // Width and height must match together. For example, 53×4 gives "Currency", while 53×5
        // falls through to null. A 12×12 tab with inventory id 7 gives "Maps #7".
        var bySize = inv.Width switch
        {
            53 when inv.Height == 4 => "Currency",
            88 when inv.Height == 4 => "Essence",
            250 when inv.Height == 2 => "Divination cards",
            12 when inv.Height == 12 => $"Maps #{inv.InventoryId}",
            _ => null,
        };
        // Order of precedence: the size match, then a name inferred from the tab's contents, then
        // "Special tab #" followed by the inventory id.
        return bySize
            ?? StashScanTargetSelector.TryInferSpecialTabNameFromContents(inv)
            ?? $"Special tab #{inv.InventoryId}";
    }

    /// <summary>Prices an export once — the figures every renderer needs: total value, the value
    /// of each tab, and the fifteen most valuable items. Pure over the exported tabs so it's
    /// unit-testable without a game client attached.</summary>
    public static StashValuation Valuate(IReadOnlyList<ExportedTab> tabs, string league, double divinePrice)
    {
        // Each item is paired with its tab's name so the top-item list can say where it sits; tabs
        // with the same name can't be told apart there.
        var flat = tabs.SelectMany(tab => tab.Items.Select(item => (Tab: tab.Name, Item: item))).ToArray();
        // Unpriced items add 0, so the total is the sum of priced items only.
        var total = flat.Sum(x => x.Item.ValueExalted);
        var priced = flat.Count(x => x.Item.ValueExalted > 0);
        // Only items with a positive value qualify, and at most 15 are kept. OrderByDescending is
        // stable, so equal values keep their tab and item order.
        var top = flat.Where(x => x.Item.ValueExalted > 0)
            .OrderByDescending(x => x.Item.ValueExalted)
            .Take(15)
            .Select(x => new ValuedItemRef(x.Item.Name, x.Tab, x.Item.StackSize, x.Item.ValueExalted, x.Item.IconUrl))
            .ToArray();
        // This gives the total in divines. For example, 300 ex at a divine price of 150 gives 2. A
        // price of 0 or less yields 0 instead of dividing by it.
        var divine = divinePrice > 0 ? total / divinePrice : 0;
        // Every tab gets a row, including tabs worth 0, sorted from most to least valuable.
        // WriteHtml drops the zero rows for the viewer.
        var tabValues = tabs
            .Select(tab => new TabValue(tab.Name, tab.Items.Sum(i => i.ValueExalted), tab.Items.Count, tab.Items.Count(i => i.ValueExalted > 0)))
            .OrderByDescending(x => x.ValueExalted)
            .ToArray();
        return new StashValuation(league, divinePrice, total, divine, priced, top, tabValues);
    }

    /// <summary>Captures the whole stash and writes it as JSON, SQLite and HTML files in <paramref name="folder"/>.</summary>
    public static StashExportResult Export(ProcessInfo process, string folder)
    {
        var (snap, note) = Read(process);
        if (snap == null)
        {
            // On a read failure the note from Read is passed through, with no snapshot and empty
            // paths.
            return new StashExportResult(false, note, null, "", "", "");
        }
        // When nothing was found, no files are written, but the snapshot is still returned to the
        // caller.
        if (snap.Tabs.Count == 0)
        {
            return new StashExportResult(false,
                "No loaded stash tabs found — make sure your stash is open in-game (all tabs are pulled from it).",
                snap, "", "", "");
        }

        // This is a no-op when the folder already exists.
        Directory.CreateDirectory(folder);
        // The stamp has one-second resolution. Two exports in the same second reuse the same three
        // names: the JSON and HTML files are overwritten, and the SQLite file is deleted and
        // rebuilt.
        var stamp = snap.CapturedAt.ToString("yyyyMMdd-HHmmss");
        var sqlitePath = Path.Combine(folder, "torralix-stash-" + stamp + ".sqlite");
        var jsonPath = Path.Combine(folder, "torralix-stash-" + stamp + ".json");
        var htmlPath = Path.Combine(folder, "torralix-stash-" + stamp + ".html");

        // The files are written one after another without rollback, so an exception from a later
        // writer leaves the earlier files on disk.
        WriteJson(snap, jsonPath);       // exact, scriptable
        WriteSqlite(snap, sqlitePath);   // real relational tables (tab → items)
        WriteHtml(snap, htmlPath);       // standalone searchable viewer

        return new StashExportResult(true, "", snap, sqlitePath, jsonPath, htmlPath);
    }

    /// <summary>
    /// The ampersand is replaced first so that the ampersands introduced by &amp;lt; and &amp;gt;
    /// are not escaped a second time; quotes are left as they are.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Single self-contained offline viewer: this snapshot's items with a search filter.</summary>
    private const string ViewerTemplate = @"<!doctype html><html><head><meta charset=""utf-8""><title>TorraLix export</title>
<style>
:root{--gold:#c8a24b;--goldb:#e8c874;--bg:#07060a;--panel:#14110b;--border:#4a3b1e;--muted:#8a7e63;--parch:#d8ccb0}
*{box-sizing:border-box}body{background:var(--bg);color:var(--parch);font-family:Segoe UI,system-ui,sans-serif;margin:0;padding:28px}
h1{font-family:Cambria,Georgia,serif;color:var(--goldb);font-size:30px;margin:0 0 2px}
.sub{color:var(--muted);margin-bottom:18px}
#q{background:#0c0a07;border:1px solid var(--border);color:var(--parch);padding:9px 12px;border-radius:4px;width:320px;font-size:14px;margin-bottom:18px}
.tab{background:var(--panel);border:1px solid var(--border);border-radius:4px;padding:14px 16px;margin-bottom:12px}
.tab h2{font-family:Cambria,Georgia,serif;color:var(--goldb);font-size:18px;margin:0 0 10px}
.tab h2 .n{color:var(--muted);font-size:13px;font-family:Segoe UI;font-weight:normal;margin-left:8px}
.row{display:flex;align-items:center;padding:4px 0;border-top:1px solid #2c2415}
.row:first-of-type{border-top:none}
.dot{width:9px;height:9px;border-radius:50%;margin-right:10px;flex:none}
.ico{width:34px;height:34px;margin-right:10px;flex:none;object-fit:contain;background:#0c0a07;border:1px solid #2c2415;border-radius:3px}
.name{flex:1}.stack{color:var(--goldb);margin:0 12px}.cell{color:var(--muted);font-size:12px}
.val{color:#e8c074;font-size:12px;min-width:64px;text-align:right;margin:0 10px}
.summary{font-size:15px;margin:0 0 4px}.summary b{color:var(--goldb);font-size:18px}
.summary .m{color:var(--muted);font-size:13px;margin-left:8px}
.top{background:var(--panel);border:1px solid var(--border);border-left:3px solid var(--goldb);border-radius:4px;padding:14px 16px;margin-bottom:16px}
.top h2{font-family:Cambria,Georgia,serif;color:var(--goldb);font-size:16px;margin:0 0 10px}
.top .tabn{color:var(--muted);font-size:12px;margin:0 10px}
.tabsval{background:var(--panel);border:1px solid var(--border);border-left:3px solid #3fb5a8;border-radius:4px;padding:14px 16px;margin-bottom:16px}
.tabsval h2{font-family:Cambria,Georgia,serif;color:var(--goldb);font-size:16px;margin:0 0 10px}
.tvrow{display:flex;align-items:center;padding:3px 0}
.tvname{width:130px;flex:none;color:var(--parch);font-size:13px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.tvbarwrap{flex:1;background:#0c0a07;border-radius:3px;height:14px;margin:0 10px;overflow:hidden}
.tvbar{display:block;height:100%;background:linear-gradient(90deg,#3fb5a8,#c8a24b)}
.tvval{width:74px;flex:none;text-align:right;color:#e8c074;font-size:12px}
.tvn{width:62px;flex:none;text-align:right;color:var(--muted);font-size:11px}
.cat-Currency{background:#d0a84e}.cat-Essence{background:#3fb5a8}.cat-DistilledEmotion{background:#9b6fcf}
.cat-SkillGem{background:#5fb45f}.cat-SupportGem{background:#4e9e86}.cat-Rune{background:#b08d57}
.cat-Charm{background:#c77db0}.cat-Ring,.cat-Amulet{background:#7fa6c9}.cat-Unique{background:#af6025}.cat-Misc{background:#8a8a8a}
.rar-Normal{color:#c8c8c8}.rar-Magic{color:#8888ff}.rar-Rare{color:#ffff77}.rar-Unique{color:#af6025}.rar-None{color:var(--parch)}
.nm-Currency{color:#d0a84e}.nm-Essence{color:#3fb5a8}.nm-DistilledEmotion{color:#9b6fcf}
.nm-SkillGem{color:#5fb45f}.nm-SupportGem{color:#4e9e86}.nm-Rune{color:#b08d57}
.nm-Charm{color:#c77db0}.nm-Ring,.nm-Amulet{color:#7fa6c9}.nm-Unique{color:#af6025}.nm-Misc{color:var(--parch)}
</style></head><body>
<h1>TORRALIX</h1><div class=""sub"">Stash export · {{CAPTURED}} · {{TABS}} tabs · {{ITEMS}} items</div>
<div class=""summary"">Stash value: <b>{{VALUE}}</b><span class=""m"">{{LEAGUE}}</span></div>
<div id=""top"" class=""top""></div>
<div id=""tabsval"" class=""tabsval""></div>
<input id=""q"" placeholder=""Filter items…"" oninput=""render()"">
<div id=""out""></div>
<script>
const DATA={{DATA}};
const TOP={{TOP}};
const TABV={{TABVALS}};
const DIVP={{DIVPRICE}};
function fmtVal(ex){if(!ex||ex<=0)return '';
if(DIVP>0 && ex/DIVP>=0.2){const d=ex/DIVP;return (d<10?d.toFixed(1):Math.round(d)+'').replace(/\.0$/,'')+'div';}
return (ex<10?ex.toFixed(1):Math.round(ex)+'').replace(/\.0$/,'')+'ex';}
function renderTop(){if(!TOP||!TOP.length)return;const t=document.getElementById('top');
let h='<h2>★ Top value items</h2>';
for(const i of TOP){h+='<div class=""row"">'+(i.IconUrl?('<img class=""ico"" loading=""lazy"" src=""'+i.IconUrl+'"">'):'')+
'<span class=""name"">'+esc(i.Name)+'</span><span class=""tabn"">'+esc(i.Tab)+'</span>'+
'<span class=""val"">'+fmtVal(i.Value)+'</span><span class=""stack"">'+(i.StackSize?('×'+i.StackSize):'')+'</span></div>';}
t.innerHTML=h;}
function renderTabs(){if(!TABV||!TABV.length)return;const el=document.getElementById('tabsval');
const max=Math.max.apply(null,TABV.map(t=>t.Value));let h='<h2>◆ Value by tab</h2>';
for(const t of TABV){const pct=max>0?(t.Value/max*100):0;
h+='<div class=""tvrow""><span class=""tvname"" title=""'+esc(t.Tab)+'"">'+esc(t.Tab)+'</span>'+
'<span class=""tvbarwrap""><span class=""tvbar"" style=""width:'+pct.toFixed(1)+'%""></span></span>'+
'<span class=""tvval"">'+fmtVal(t.Value)+'</span><span class=""tvn"">'+t.PricedCount+'/'+t.ItemCount+'</span></div>';}
el.innerHTML=h;}
function render(){const q=(document.getElementById('q').value||'').toLowerCase();const out=document.getElementById('out');out.innerHTML='';
for(const tab of DATA){const items=tab.Items.filter(i=>!q||i.Name.toLowerCase().includes(q)||i.Category.toLowerCase().includes(q));if(!items.length)continue;
const d=document.createElement('div');d.className='tab';let h='<h2>'+esc(tab.Name)+'<span class=""n"">'+items.length+' items</span></h2>';
for(const i of items){const nc=(['Magic','Rare','Unique'].includes(i.Rarity)?'rar-'+i.Rarity:'nm-'+(i.Category||'Misc'));h+='<div class=""row"">'+(i.IconUrl?('<img class=""ico"" loading=""lazy"" src=""'+i.IconUrl+'"">'):('<span class=""dot cat-'+i.Category+'""></span>'))+'<span class=""name '+nc+'"">'+esc(i.Name)+'</span>'+
'<span class=""val"">'+fmtVal(i.Value)+'</span><span class=""stack"">'+(i.StackSize?('×'+i.StackSize):'')+'</span><span class=""cell"">('+i.CellX+','+i.CellY+')</span></div>';}
d.innerHTML=h;out.appendChild(d);}}
function esc(s){return (s+'').replace(/[&<>]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;'}[c]));}
renderTop();renderTabs();render();
</script></body></html>";

    /// <summary>Raw pretty-printed JSON — every tab, every field, vector position preserved.</summary>
    private static void WriteJson(StashSnapshot snap, string path)
    {
        // The whole snapshot is serialised, valuation included, using the record property names as
        // they are.
        var json = JsonSerializer.Serialize(snap, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    /// <summary>SQLite — openable anywhere (DB Browser, DBeaver, `sqlite3`):
    /// a <c>stash</c> + <c>tab</c> + <c>item</c> relational tree, one row per item with its tab,
    /// cell position, stack and rarity.</summary>
    private static void WriteSqlite(StashSnapshot snap, string path)
    {
        // An old file is removed so the CREATE TABLE statements below start from an empty database
        // instead of failing on existing tables.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        // The transaction is declared after the connection, so it is disposed first when the
        // method exits.
        using var db = new SqliteConnection("Data Source=" + path);
        db.Open();
        // All three tables are created in one command, before the transaction begins, so they
        // exist even if the inserts later fail.
        Exec(db, "CREATE TABLE stash (captured_at TEXT, tab_count INT, item_count INT, total_exalted REAL, total_divine REAL, league TEXT);" +
                 " CREATE TABLE tab (ord INT PRIMARY KEY, name TEXT, inventory_id INT, width INT, height INT);" +
                 " CREATE TABLE item (tab_ord INT, name TEXT, category TEXT, metadata_path TEXT," +
                 " cell_x INT, cell_y INT, width INT, height INT, stack_size INT, rarity TEXT, value_exalted REAL)");

        // Every insert runs in this single transaction. If any insert throws, it is disposed
        // without Commit and rolled back, leaving the tables empty.
        using var tx = db.BeginTransaction();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO stash VALUES (@cap,@tabs,@items,@tx,@div,@league)";
            // The "o" round-trip format stores an ISO 8601 timestamp that keeps the UTC offset.
            cmd.Parameters.AddWithValue("@cap", snap.CapturedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@tabs", snap.TabCount);
            cmd.Parameters.AddWithValue("@items", snap.ItemCount);
            cmd.Parameters.AddWithValue("@tx", snap.Valuation?.TotalExalted ?? 0d);
            cmd.Parameters.AddWithValue("@div", snap.Valuation?.TotalDivine ?? 0d);
            // The cast to object? is needed because string and DBNull share no common type; a
            // missing league is stored as NULL.
            cmd.Parameters.AddWithValue("@league", (object?)snap.Valuation?.League ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // ord is the tab's zero-based position in snap.Tabs, which BuildTabs ordered by vector
        // index. It increments once per tab, even for tabs with no items, so it is unique as the
        // tab key and is what item.tab_ord refers to.
        int ord = 0;
        foreach (var tab in snap.Tabs)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO tab VALUES (@o,@n,@i,@w,@h)";
                cmd.Parameters.AddWithValue("@o", ord);
                cmd.Parameters.AddWithValue("@n", tab.Name);
                cmd.Parameters.AddWithValue("@i", tab.InventoryId);
                cmd.Parameters.AddWithValue("@w", tab.Width);
                cmd.Parameters.AddWithValue("@h", tab.Height);
                cmd.ExecuteNonQuery();
            }
            foreach (var item in tab.Items)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "INSERT INTO item VALUES (@tabs,@n,@cat,@p,@x,@y,@w,@h,@s,@r,@v)";
                // The parameter named @tabs carries the tab's ord, not a tab count.
                cmd.Parameters.AddWithValue("@tabs", ord);
                cmd.Parameters.AddWithValue("@n", item.Name);
                cmd.Parameters.AddWithValue("@cat", item.Category);
                cmd.Parameters.AddWithValue("@p", item.MetadataPath);
                cmd.Parameters.AddWithValue("@x", item.CellX);
                cmd.Parameters.AddWithValue("@y", item.CellY);
                cmd.Parameters.AddWithValue("@w", item.Width);
                cmd.Parameters.AddWithValue("@h", item.Height);
                // A missing stack size is stored as NULL; boxing to object lets int? and DBNull
                // share the ?? expression.
                cmd.Parameters.AddWithValue("@s", item.StackSize ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@r", item.Rarity);
                cmd.Parameters.AddWithValue("@v", item.ValueExalted);
                cmd.ExecuteNonQuery();
            }
            ord++;
        }
        tx.Commit();
    }

    /// <summary>
    /// Runs one statement batch with no parameters and no result.
    /// </summary>
    private static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>The items, valuation and most valuable items, embedded in the standalone viewer.</summary>
    private static void WriteHtml(StashSnapshot snap, string path)
    {
        // Properties are renamed to the names the viewer script reads, for example ValueExalted
        // becomes Value.
        var topJson = JsonSerializer.Serialize((snap.Valuation?.TopItems ?? Array.Empty<ValuedItemRef>()).Select(i => new
        {
            i.Name, i.Tab, i.StackSize, Value = i.ValueExalted, i.IconUrl,
        }));
        // Tabs worth 0 are left out. When none remain, the array is empty and the "Value by tab"
        // panel is not drawn.
        var tabValuesJson = JsonSerializer.Serialize((snap.Valuation?.TabValues ?? Array.Empty<TabValue>()).Where(t => t.ValueExalted > 0).Select(t => new
        {
            Tab = t.Tab, Value = t.ValueExalted, ItemCount = t.ItemCount, PricedCount = t.PricedCount,
        }));
        // The script's fmtVal switches to divines once a value reaches 0.2 div. With a divine
        // price of 100, 30 ex shows as "0.3div", while 15 ex shows as "15ex".
        var divine = snap.Valuation?.DivinePrice ?? 0d;
        // The interpolated strings use the current culture. For example, 1234.56 ex and 8.23 div
        // render as "1234.6 ex · 8.2 div". Without a divine price only the ex figure is shown.
        var totalText = snap.Valuation is { } v
            ? (divine > 0 ? $"{v.TotalExalted:0.0} ex · {v.TotalDivine:0.0} div" : $"{v.TotalExalted:0.0} ex")
            : "no prices yet";
        // The league line is left empty when there is no valuation or its league is blank.
        var league = snap.Valuation is { } l && !string.IsNullOrEmpty(l.League)
            ? $"{l.League} · {l.PricedItemCount} items priced"
            : "";
        var dataJson = JsonSerializer.Serialize(snap.Tabs.Select(tab => new
        {
            tab.Name, tab.InventoryId,
            Items = tab.Items.Select(i => new
            {
                i.Name, i.Category, CellX = i.CellX, CellY = i.CellY, i.StackSize, i.Rarity, i.IconUrl, Value = i.ValueExalted,
            }),
        }));

        // Placeholders are filled by plain string replacement. DATA, TOP, TABVALS and DIVPRICE
        // become JavaScript literals. DIVPRICE is formatted invariantly, since a comma decimal
        // separator would break the script. VALUE and LEAGUE go through Esc because they land in
        // HTML text.
        var html = ViewerTemplate
            .Replace("{{DATA}}", dataJson).Replace("{{TOP}}", topJson).Replace("{{TABVALS}}", tabValuesJson)
            .Replace("{{DIVPRICE}}", divine.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{{VALUE}}", Esc(totalText))
            .Replace("{{LEAGUE}}", Esc(league))
            .Replace("{{CAPTURED}}", snap.CapturedAt.ToString("dd MMM yyyy HH:mm"))
            .Replace("{{TABS}}", snap.TabCount.ToString())
            .Replace("{{ITEMS}}", snap.ItemCount.ToString());
        // Writing UTF-8 matches the template's charset declaration, which the ×, ★ and ◆ glyphs in
        // the viewer rely on.
        File.WriteAllText(path, html, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Prefixed to the base64 PNG bytes in ExplicitIconUrl to form an inline image URL.
    /// </summary>
    private const string ViewerDataUrlPrefix = "data:image/png;base64,";
}
