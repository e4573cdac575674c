// Stand-in for Supabase's Postgres database: tables of schemaless JSON rows kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend
{
    /// <summary>
    /// The in-memory database. Every table is a list of JSON objects; a table exists once
    /// something reads or writes it. All access goes through <see cref="Gate"/>.
    /// </summary>
    public sealed class Db
    {
        /// <summary>How every answer is written: compact, with text left unescaped as Postgres writes it.</summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public readonly object Gate = new object();
        private readonly Dictionary<string, List<JsonObject>> tables = new Dictionary<string, List<JsonObject>>();

        /// <summary>Tables whose ids are bigint identities in the real schema (the game reads them as numbers).</summary>
        private static readonly HashSet<string> NumericIdTables = new HashSet<string>
        {
            "chat_messages", "direct_messages", "questions", "surveys", "survey_answers", "cafe_posts", "cafe_replies", "feedback_rounds", "feedback_answers",
            "guestbook_entries",
        };

        public List<JsonObject> Table(string name)
        {
            if (!tables.TryGetValue(name, out var rows)) tables[name] = rows = new List<JsonObject>();
            return rows;
        }

        public List<string> TableNames() => tables.Keys.ToList();

        /// <summary>The rows of a table matching every (column, value) pair, compared as text.</summary>
        public IEnumerable<JsonObject> Where(string table, params (string col, object value)[] match) =>
            Table(table).Where(r => match.All(m => Same(r[m.col], m.value)));

        public JsonObject First(string table, params (string col, object value)[] match) =>
            Where(table, match).FirstOrDefault();

        /// <summary>Add a row, filling <c>id</c> and <c>created_at</c> when they are missing.</summary>
        public JsonObject Insert(string table, JsonObject row)
        {
            var rows = Table(table);
            if (row["id"] == null)
            {
                bool numeric = NumericIdTables.Contains(table)
                               || rows.Any(r => r["id"] != null && r["id"].GetValueKind() == JsonValueKind.Number);
                if (numeric)
                    row["id"] = rows.Select(r => Num(r["id"])).DefaultIfEmpty(0).Max() + 1;
                else
                    row["id"] = Guid.NewGuid().ToString();
            }
            if (!row.ContainsKey("created_at")) row["created_at"] = Now();
            // A new room gets its link name from its name, as the rooms table's trigger does.
            if (table == "rooms" && row["slug"] == null)
                row["slug"] = System.Text.RegularExpressions.Regex.Replace((Text(row["name"]) ?? "room").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-')
                              + "-" + Text(row["id"]).Substring(0, 6);
            rows.Add(row);
            return row;
        }

        /// <summary>Update the first row matching <paramref name="key"/>, or insert it.</summary>
        public JsonObject Upsert(string table, JsonObject values, params string[] key)
        {
            var match = key.Select(k => (k, (object)Text(values[k]))).ToArray();
            var row = First(table, match);
            if (row == null) return Insert(table, values);
            foreach (var kv in values.ToList()) row[kv.Key] = kv.Value?.DeepClone();
            return row;
        }

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);

        /// <summary>A JSON value as the text PostgREST would compare: strings bare, the rest as JSON.</summary>
        public static string Text(JsonNode n)
        {
            if (n == null) return null;
            if (n.GetValueKind() == JsonValueKind.String) return n.GetValue<string>();
            return n.ToJsonString();
        }

        public static long Num(JsonNode n)
        {
            if (n == null) return 0;
            return double.TryParse(Text(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (long)v : 0;
        }

        public static bool Same(JsonNode n, object value)
        {
            string a = Text(n), b = value is JsonNode jn ? Text(jn) : value is bool bv ? (bv ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            return a == b;
        }
    }
}
