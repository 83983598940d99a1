// Stand-in for the git hosting service's REST API that the playground's sample update calls
// (GET / for the repository's size and last update, GET /zipball/{branch} for a branch's files in
// one top folder); it serves one local git repository, read with LibGit2Sharp.
using System;
using System.IO;
using System.IO.Compression;
using LibGit2Sharp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GitHost
{
    public static class RepoHost
    {
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string path = Path.GetFullPath(app.Configuration["repo"]);

            app.MapGet("/", () =>
            {
                using var repo = new Repository(path);
                long size = 0;
                // The size here is the sum of the tip commit's file sizes divided by 1024 into a
                // fraction. It is not the storage of the whole repository, history included, that
                // the hosting service reports.
                Walk(repo.Head.Tip.Tree, "", (name, blob) => size += blob.Size);
                return Results.Json(new { size = size / 1024.0, updated_at = repo.Head.Tip.Committer.When.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ") });
            });

            app.MapGet("/zipball/{branch}", (string branch) =>
            {
                using var repo = new Repository(path);
                Commit tip = repo.Branches[branch]?.Tip;
                if (tip == null)
                    return Results.NotFound();
                string folder = Path.GetFileName(path.TrimEnd('/')) + "-" + tip.Sha.Substring(0, 7);
                var zipStream = new MemoryStream();
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    Walk(tip.Tree, folder + "/", (name, blob) =>
                    {
                        using Stream entry = zip.CreateEntry(name).Open();
                        blob.GetContentStream().CopyTo(entry);
                    });
                }
                zipStream.Position = 0;
                return Results.File(zipStream, "application/zip", folder + ".zip");
            });
            return app;
        }

        private static void Walk(Tree tree, string prefix, Action<string, Blob> onBlob)
        {
            foreach (TreeEntry entry in tree)
            {
                if (entry.Target is Tree subTree)
                    Walk(subTree, prefix + entry.Name + "/", onBlob);
                else if (entry.Target is Blob blob)
                    onBlob(prefix + entry.Name, blob);
            }
        }
    }
}
