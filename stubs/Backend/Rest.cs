// Stand-in for Supabase's PostgREST: /rest/v1/<table> reads and writes over the in-memory tables
// (filters, select, order, limit/offset, Range, counts, upserts, Prefer returns) and /rest/v1/rpc/<name>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    /// <summary>The PostgREST endpoints over <see cref="Db"/>.</summary>
    public sealed class Rest
    {
        private readonly Db db;
        private readonly Rpc rpc;

        private static readonly HashSet<string> Reserved = new HashSet<string> { "select", "order", "limit", "offset", "on_conflict", "columns" };

        public Rest(Db db, Rpc rpc)
        {
            this.db = db;
            this.rpc = rpc;
        }

        public void Map(WebApplication app)
        {
            app.MapMethods("/rest/v1/rpc/{name}", new[] { "GET", "POST" }, CallRpc);
            app.MapMethods("/rest/v1/{table}", new[] { "GET", "HEAD", "POST", "PATCH", "DELETE" }, Table);
        }

        private async Task CallRpc(HttpContext ctx)
        {
            string name = (string)ctx.Request.RouteValues["name"];
            JsonObject args = ctx.Request.Method == "POST" ? await ReadJson(ctx) as JsonObject : null;
            if (args == null)
            {
                args = new JsonObject();
                foreach (var kv in ctx.Request.Query) args[kv.Key] = kv.Value.ToString();
            }
            if (!rpc.Has(name))
            {
                await Json(ctx, 404, Error("PGRST202", "Could not find the function public." + name + " in the schema cache"));
                return;
            }
            JsonNode result;
            try
            {
                result = rpc.Call(name, args, ctx);
            }
            catch (RpcError e)
            {
                await Json(ctx, 400, Error("P0001", e.Message));
                return;
            }
            if (result == null) { ctx.Response.StatusCode = 204; return; }
            await Json(ctx, 200, result);
        }

        private async Task Table(HttpContext ctx)
        {
            string table = (string)ctx.Request.RouteValues["table"];
            var q = ctx.Request.Query;
            string method = ctx.Request.Method;
            string prefer = ctx.Request.Headers["Prefer"].ToString();
            bool single = ctx.Request.Headers.Accept.ToString().Contains("vnd.pgrst.object");
            bool representation = prefer.Contains("return=representation");
            JsonNode body = null;
            if (method == "POST" || method == "PATCH")
            {
                try { body = await ReadJson(ctx); }
                catch (JsonException e)
                {
                    await Json(ctx, 400, Error("PGRST102", "Invalid JSON: " + e.Message));
                    return;
                }
            }

            var filters = Filters(q);
            var select = Select(q["select"].ToString());
            var result = new JsonArray();
            int status = 200;
            string contentRange = null;
            lock (db.Gate)
            {
                // A table that was never written reads as empty here, and reading it creates it,
                // whereas PostgREST answers a request for an unknown table with an error.
                var rows = db.Table(table);
                switch (method)
                {
                    case "GET":
                    case "HEAD":
                    {
                        var source = View(table) ?? rows;
                        var hit = Order(source.Where(r => filters.All(f => f(r))), q["order"].ToString());
                        int offset = Int(q["offset"], 0), limit = Int(q["limit"], int.MaxValue);
                        var range = ctx.Request.Headers["Range"].ToString();
                        var m = Regex.Match(range, @"^(\d+)-(\d*)$");
                        if (m.Success)
                        {
                            offset = int.Parse(m.Groups[1].Value);
                            if (m.Groups[2].Value.Length > 0) limit = Math.Min(limit, int.Parse(m.Groups[2].Value) - offset + 1);
                        }
                        var page = hit.Skip(offset).Take(limit).ToList();
                        foreach (var r in page) result.Add(Project(r, select));
                        // Every count= mode gives the exact number of matching rows here, planned
                        // and estimated included; PostgREST gives those two from the planner's
                        // statistics instead.
                        string total = prefer.Contains("count=") ? hit.Count.ToString() : "*";
                        contentRange = page.Count == 0 ? "*/" + total : offset + "-" + (offset + page.Count - 1) + "/" + total;
                        break;
                    }
                    case "POST":
                    {
                        status = 201;
                        var items = body is JsonArray arr ? arr.OfType<JsonObject>().ToList() : new List<JsonObject> { body as JsonObject ?? new JsonObject() };
                        string conflictCols = q["on_conflict"].ToString();
                        var keys = (conflictCols.Length > 0 ? conflictCols : "id").Split(',');
                        bool merge = prefer.Contains("resolution=merge-duplicates");
                        bool ignore = prefer.Contains("resolution=ignore-duplicates");
                        foreach (var item in items)
                        {
                            var row = (JsonObject)item.DeepClone();
                            var existing = keys.All(k => row[k] != null)
                                ? rows.FirstOrDefault(r => keys.All(k => Db.Text(r[k]) == Db.Text(row[k])))
                                : null;
                            if (existing != null)
                            {
                                if (ignore) continue;
                                if (!merge)
                                {
                                    // Rows of the same request that were inserted before this
                                    // conflict stay stored here, whereas PostgREST runs a request
                                    // in one transaction and keeps none of them.
                                    result = null;
                                    status = 409;
                                    break;
                                }
                                var before = (JsonObject)existing.DeepClone();
                                foreach (var kv in row.ToList()) existing[kv.Key] = kv.Value?.DeepClone();
                                Catalog.Stored(db, table, before, existing);
                                result.Add(Project(existing, select));
                            }
                            else
                            {
                                result.Add(Project(db.Insert(table, row), select));
                                Catalog.Stored(db, table, null, row);
                            }
                            if (table == "player_presence") rpc.Present(row);
                        }
                        break;
                    }
                    case "PATCH":
                    {
                        var values = body as JsonObject ?? new JsonObject();
                        foreach (var r in rows.Where(r => filters.All(f => f(r))))
                        {
                            foreach (var kv in values) r[kv.Key] = kv.Value?.DeepClone();
                            result.Add(Project(r, select));
                        }
                        break;
                    }
                    case "DELETE":
                    {
                        var hit = rows.Where(r => filters.All(f => f(r))).ToList();
                        foreach (var r in hit)
                        {
                            rows.Remove(r);
                            result.Add(Project(r, select));
                        }
                        break;
                    }
                }
            }

            if (status == 409)
            {
                await Json(ctx, 409, Error("23505", "duplicate key value violates unique constraint \"" + table + "_pkey\""));
                return;
            }
            if (contentRange != null) ctx.Response.Headers["Content-Range"] = contentRange;
            if (method != "GET" && method != "HEAD" && !representation)
            {
                ctx.Response.StatusCode = method == "POST" ? 201 : 204;
                return;
            }
            if (single)
            {
                if (result.Count != 1)
                {
                    await Json(ctx, 406, Error("PGRST116", "JSON object requested, multiple (or no) rows returned",
                        "The result contains " + result.Count + " rows"));
                    return;
                }
                await Json(ctx, status, result[0]);
                return;
            }
            if (method == "HEAD") { ctx.Response.StatusCode = status; return; }
            await Json(ctx, status, result);
        }

        /// <summary>The views the game reads: jukebox_state_now (the jukebox rows with the server's clock) and
        /// profiles (the people directory: profiles with where each player was last seen). Null for a table.</summary>
        private IEnumerable<JsonObject> View(string table)
        {
            switch (table)
            {
                case "jukebox_state_now":
                    return db.Table("jukebox_state").Select(r =>
                    {
                        var c = (JsonObject)r.DeepClone();
                        c["server_now"] = Db.Now();
                        return c;
                    });
                case "profiles":
                    return db.Table("player_profiles").Select(p =>
                    {
                        var c = (JsonObject)p.DeepClone();
                        var seen = db.First("player_presence", ("user_id", Db.Text(p["user_id"])));
                        var room = seen == null ? null : db.First("rooms", ("id", Db.Text(seen["room_id"])));
                        DateTimeOffset.TryParse(Db.Text(seen?["last_seen_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at);
                        c["last_seen_at"] = seen?["last_seen_at"]?.DeepClone();
                        c["seen_at"] = seen?["last_seen_at"]?.DeepClone();
                        c["online"] = seen != null && at > DateTimeOffset.UtcNow.AddSeconds(-90);
                        c["room_name"] = Db.Text(room?["name"]) ?? "";
                        c["project_title"] = db.First("projects", ("owner_id", Db.Text(p["user_id"])))?["title"]?.DeepClone();
                        if (c["open_to"] == null) c["open_to"] = new JsonArray();
                        return c;
                    });
            }
            return null;
        }

        // ----- filters -----

        /// <summary>Every column filter, or= and and= group of the query, as row tests.</summary>
        private static List<Func<JsonObject, bool>> Filters(IQueryCollection q)
        {
            var list = new List<Func<JsonObject, bool>>();
            foreach (var kv in q)
            {
                if (Reserved.Contains(kv.Key)) continue;
                foreach (string v in kv.Value)
                {
                    if (kv.Key == "or" || kv.Key == "and" || kv.Key == "not.or" || kv.Key == "not.and")
                        list.Add(Group(kv.Key + v));
                    else
                    {
                        var test = Cond(kv.Key, v);
                        list.Add(r => test(r) == true);
                    }
                }
            }
            return list;
        }

        /// <summary>"or(a.eq.1,and(b.gt.2,c.is.null))" and its "not." and "and" forms.</summary>
        private static Func<JsonObject, bool> Group(string expr)
        {
            bool neg = expr.StartsWith("not.", StringComparison.Ordinal);
            if (neg) expr = expr.Substring(4);
            bool any = expr.StartsWith("or", StringComparison.Ordinal);
            string inner = expr.Substring(expr.IndexOf('(') + 1);
            inner = inner.Substring(0, inner.LastIndexOf(')'));
            var parts = new List<Func<JsonObject, bool>>();
            foreach (string item in SplitTop(inner))
            {
                if (Regex.IsMatch(item, @"^(not\.)?(and|or)\(")) parts.Add(Group(item));
                else
                {
                    int dot = item.IndexOf('.');
                    string col = item.Substring(0, dot), rest = item.Substring(dot + 1);
                    var test = Cond(col, rest);
                    parts.Add(r => test(r) == true);
                }
            }
            return r =>
            {
                bool v = any ? parts.Any(p => p(r)) : parts.All(p => p(r));
                return neg ? !v : v;
            };
        }

        /// <summary>One "[not.]op.value" test on a column; null where SQL would give null.</summary>
        private static Func<JsonObject, bool?> Cond(string col, string expr)
        {
            bool neg = expr.StartsWith("not.", StringComparison.Ordinal);
            if (neg) expr = expr.Substring(4);
            int dot = expr.IndexOf('.');
            string op = dot < 0 ? expr : expr.Substring(0, dot);
            string val = dot < 0 ? "" : expr.Substring(dot + 1);
            return r =>
            {
                bool? v = Test(Get(r, col), op, val);
                return neg && v.HasValue ? !v.Value : v;
            };
        }

        private static bool? Test(JsonNode node, string op, string val)
        {
            if (op == "is")
            {
                switch (val.ToLowerInvariant())
                {
                    case "null": return node == null || node.GetValueKind() == JsonValueKind.Null;
                    case "not_null": return node != null && node.GetValueKind() != JsonValueKind.Null;
                    case "true": return node != null && node.GetValueKind() == JsonValueKind.True;
                    case "false": return node != null && node.GetValueKind() == JsonValueKind.False;
                }
                return false;
            }
            if (node == null || node.GetValueKind() == JsonValueKind.Null) return null;
            switch (op)
            {
                case "eq": return Cmp(node, val) == 0;
                case "neq": return Cmp(node, val) != 0;
                case "gt": return Cmp(node, val) > 0;
                case "gte": return Cmp(node, val) >= 0;
                case "lt": return Cmp(node, val) < 0;
                case "lte": return Cmp(node, val) <= 0;
                case "like": return Like(Db.Text(node), Unquote(val), false);
                case "ilike": return Like(Db.Text(node), Unquote(val), true);
                case "in": return List(val).Any(x => Cmp(node, x) == 0);
                case "cs":
                case "ov":
                {
                    var have = node is JsonArray a ? a.Select(Db.Text).ToList() : new List<string> { Db.Text(node) };
                    var want = List(val);
                    return op == "cs" ? want.All(have.Contains) : want.Any(have.Contains);
                }
            }
            // Operators with no case above, such as match, imatch, fts or cd, make every row fail
            // here instead of being applied as PostgREST applies them.
            return false;
        }

        /// <summary>Compare a stored value with a filter's text: numbers as numbers, timestamps as times, the rest as text.</summary>
        private static int Cmp(JsonNode node, string val)
        {
            val = Unquote(val);
            // An array column against a Postgres array literal ("{a,b}"): equal when the items are.
            if (node is JsonArray arr && val.StartsWith("{", StringComparison.Ordinal))
                return arr.Select(Db.Text).SequenceEqual(List(val)) ? 0 : 1;
            string s = Db.Text(node);
            var kind = node.GetValueKind();
            if (kind == JsonValueKind.Number
                && double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double a))
                return a.CompareTo(b);
            if (kind == JsonValueKind.String && s.Length >= 10 && val.Length >= 10 && s[4] == '-' && val[4] == '-'
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var da)
                && DateTimeOffset.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var db))
                return da.CompareTo(db);
            // Text that is neither a number nor a timestamp compares by ordinal character code
            // here, which can order differently from Postgres's collation-aware text comparison.
            return string.CompareOrdinal(s, val);
        }

        private static bool Like(string s, string pattern, bool ignoreCase)
        {
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(s, rx, (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.Singleline);
        }

        /// <summary>"(a,b,"c,d")" or "{a,b}" as its items.</summary>
        private static List<string> List(string val)
        {
            val = val.Trim();
            if (val.StartsWith("[", StringComparison.Ordinal))
                return JsonNode.Parse(val).AsArray().Select(Db.Text).ToList();
            if (val.Length >= 2 && (val[0] == '(' || val[0] == '{')) val = val.Substring(1, val.Length - 2);
            return SplitTop(val).Select(Unquote).ToList();
        }

        private static string Unquote(string s) =>
            s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2).Replace("\\\"", "\"") : s;

        /// <summary>Split on commas outside parentheses and quotes.</summary>
        private static List<string> SplitTop(string s)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' && (i == 0 || s[i - 1] != '\\')) quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
                else if (c == ',' && depth == 0)
                {
                    parts.Add(s.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            if (start < s.Length) parts.Add(s.Substring(start).Trim());
            return parts;
        }

        /// <summary>A column, or a JSON path into one ("data->>name", "data->a->>b").</summary>
        private static JsonNode Get(JsonObject row, string col)
        {
            var path = col.Split(new[] { "->>", "->" }, StringSplitOptions.None);
            JsonNode n = row[path[0]];
            for (int i = 1; i < path.Length && n != null; i++)
            {
                string key = path[i].Trim('\'');
                if (n is JsonObject o) n = o[key];
                else if (n is JsonArray a && int.TryParse(key, out int idx)) n = idx < a.Count ? a[idx] : null;
                else if (n.GetValueKind() == JsonValueKind.String)
                {
                    // A JSON column written as text still reads as JSON.
                    try { n = JsonNode.Parse(n.GetValue<string>()); i--; }
                    catch (JsonException) { n = null; }
                }
                else n = null;
            }
            return n;
        }

        // ----- select, order -----

        /// <summary>The select list as (output name, column path) pairs; null for "*".</summary>
        private static List<(string name, string col)> Select(string select)
        {
            if (string.IsNullOrEmpty(select)) return null;
            var cols = new List<(string, string)>();
            foreach (string item in SplitTop(select))
            {
                if (item == "*") return null;
                if (item.Contains('(')) continue;           // embedded resources: not used by the game
                string col = item, name = null;
                int colon = item.IndexOf(':');
                if (colon > 0 && item[colon + 1] != ':')
                {
                    name = item.Substring(0, colon);
                    col = item.Substring(colon + 1);
                }
                // A cast such as ::text only has its suffix cut off here, so the value keeps its
                // stored JSON type, whereas PostgREST converts the value to the named type.
                int cast = col.IndexOf("::", StringComparison.Ordinal);
                if (cast > 0) col = col.Substring(0, cast);
                if (name == null)
                {
                    var path = col.Split(new[] { "->>", "->" }, StringSplitOptions.None);
                    name = path[path.Length - 1];
                }
                cols.Add((name, col));
            }
            return cols;
        }

        private static JsonObject Project(JsonObject row, List<(string name, string col)> select)
        {
            if (select == null) return (JsonObject)row.DeepClone();
            var o = new JsonObject();
            // A column that a row lacks comes out as null here, whereas PostgREST rejects a select
            // or filter that names a column the table does not have.
            foreach (var (name, col) in select) o[name] = Get(row, col)?.DeepClone();
            return o;
        }

        /// <summary>"a.desc.nullslast,b" applied in order, stable, with Postgres' default null placement.</summary>
        private static List<JsonObject> Order(IEnumerable<JsonObject> rows, string order)
        {
            var list = rows.ToList();
            if (string.IsNullOrEmpty(order)) return list;
            var keys = order.Split(',').Select(k =>
            {
                var p = k.Split('.');
                var mods = p.Skip(1).ToList();
                bool desc = mods.Contains("desc");
                bool nullsFirst = mods.Contains("nullsfirst") || (desc && !mods.Contains("nullslast"));
                return (col: p[0], desc, nullsFirst);
            }).ToList();
            return list.OrderBy(r => r, Comparer<JsonObject>.Create((x, y) =>
            {
                foreach (var k in keys)
                {
                    JsonNode a = Get(x, k.col), b = Get(y, k.col);
                    bool an = a == null || a.GetValueKind() == JsonValueKind.Null, bn = b == null || b.GetValueKind() == JsonValueKind.Null;
                    int c;
                    if (an || bn) c = an == bn ? 0 : (an == k.nullsFirst ? -1 : 1);
                    else
                    {
                        c = Cmp(a, Db.Text(b));
                        if (k.desc) c = -c;
                    }
                    if (c != 0) return c;
                }
                return 0;
            })).ToList();
        }

        private static int Int(string s, int fallback) => int.TryParse(s, out int v) ? v : fallback;

        // ----- plumbing -----

        public static async Task<JsonNode> ReadJson(HttpContext ctx)
        {
            string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        public static async Task Json(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(body == null ? "null" : body.ToJsonString(Db.JsonOptions));
        }

        public static JsonObject Error(string code, string message, string details = null) =>
            new JsonObject { ["code"] = code, ["details"] = details, ["hint"] = null, ["message"] = message };
    }
}
