// Stand-in for Supabase Storage: uploads (with x-upsert), public and signed-in downloads (and HEAD), and deletes,
// with the files kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    /// <summary>Stored files by "bucket/path", each with its content type and the user who uploaded it.</summary>
    public sealed class Storage
    {
        public sealed class StoredFile
        {
            public byte[] Data;
            public string ContentType;
            public string Owner;
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        private readonly Auth auth;

        public Storage(Auth auth)
        {
            this.auth = auth;
        }

        public void Map(WebApplication app)
        {
            var read = new[] { "GET", "HEAD" };
            app.MapMethods("/storage/v1/object/public/{bucket}/{**path}", read, Download);
            app.MapMethods("/storage/v1/object/authenticated/{bucket}/{**path}", read, Download);
            app.MapMethods("/storage/v1/object/{bucket}/{**path}", read, Download);
            app.MapMethods("/storage/v1/object/{bucket}/{**path}", new[] { "POST", "PUT" }, Upload);
            app.MapDelete("/storage/v1/object/{bucket}/{**path}", DeleteOne);
            app.MapDelete("/storage/v1/object/{bucket}", DeleteMany);
        }

        /// <summary>A file there from the start, uploaded by nobody, under "bucket/path".</summary>
        public void Put(string key, byte[] data, string contentType)
        {
            lock (gate) files[key] = new StoredFile { Data = data, ContentType = contentType };
        }

        /// <summary>Every stored path of one user, as (bucket, path).</summary>
        public List<(string bucket, string path)> FilesOf(string userId)
        {
            lock (gate)
                return files.Where(kv => kv.Value.Owner == userId)
                    .Select(kv => (kv.Key.Substring(0, kv.Key.IndexOf('/')), kv.Key.Substring(kv.Key.IndexOf('/') + 1)))
                    .ToList();
        }

        private static string Key(HttpContext ctx) =>
            ctx.Request.RouteValues["bucket"] + "/" + ctx.Request.RouteValues["path"];

        private async Task Upload(HttpContext ctx)
        {
            string key = Key(ctx);
            var data = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(data);
            await Store(ctx, key, data.ToArray());
        }

        private Task Store(HttpContext ctx, string key, byte[] data)
        {
            bool upsert = ctx.Request.Headers["x-upsert"].ToString() == "true" || ctx.Request.Method == "PUT";
            // No buckets are kept, so an upload under any bucket name is stored. Supabase Storage
            // differs: it refuses a bucket that does not exist.
            lock (gate)
            {
                if (files.ContainsKey(key) && !upsert)
                    return Fail(ctx, 400, "409", "Duplicate", "The resource already exists");
                files[key] = new StoredFile
                {
                    Data = data,
                    ContentType = ctx.Request.ContentType ?? "application/octet-stream",
                    Owner = auth.UserId(ctx),
                };
            }
            return Rest.Json(ctx, 200, new JsonObject { ["Key"] = key, ["Id"] = Guid.NewGuid().ToString() });
        }

        /// <summary>
        /// Any request is answered, whatever the bucket's access or the caller's token. Supabase
        /// Storage differs: its public route serves only public buckets, and the other routes need
        /// an authorized user.
        /// </summary>
        private async Task Download(HttpContext ctx)
        {
            StoredFile f;
            lock (gate) files.TryGetValue(Key(ctx), out f);
            if (f == null) { await Fail(ctx, 400, "404", "not_found", "Object not found"); return; }
            ctx.Response.ContentType = f.ContentType;
            await ctx.Response.Body.WriteAsync(f.Data);
        }

        private Task DeleteOne(HttpContext ctx)
        {
            bool removed;
            lock (gate) removed = files.Remove(Key(ctx));
            return removed
                ? Rest.Json(ctx, 200, new JsonObject { ["message"] = "Successfully deleted" })
                : Fail(ctx, 400, "404", "not_found", "Object not found");
        }

        /// <summary>Remove {"prefixes":[...]} from one bucket; answers one entry per removed object.</summary>
        private async Task DeleteMany(HttpContext ctx)
        {
            string bucket = (string)ctx.Request.RouteValues["bucket"];
            var body = await Rest.ReadJson(ctx) as JsonObject;
            var removed = new JsonArray();
            lock (gate)
                foreach (var p in (body?["prefixes"] as JsonArray ?? new JsonArray()).Select(Db.Text))
                    if (p != null && files.Remove(bucket + "/" + p))
                        removed.Add(new JsonObject { ["bucket_id"] = bucket, ["name"] = p });
            await Rest.Json(ctx, 200, removed);
        }

        private static Task Fail(HttpContext ctx, int status, string code, string error, string message) =>
            Rest.Json(ctx, status, new JsonObject { ["statusCode"] = code, ["error"] = error, ["message"] = message });
    }
}
