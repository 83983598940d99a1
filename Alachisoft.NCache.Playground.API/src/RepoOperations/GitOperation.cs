/*
 * Keeps a local copy of a sample repository in step with a remote repository HTTP API. RepoDetails
 * reads JSON metadata, DownloadRepo saves the branch archive as "<root>.zip", and UpdateSamples
 * swaps the root directory for the extracted archive and records the remote update time in the ref
 * file. CheckUpdate compares that recorded time with the remote one. _downloadSuccess carries
 * DownloadRepo's outcome back to UpdateSamples, and async calls are awaited by blocking.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Alachisoft.NCache.Playground.API.Models;


namespace Alachisoft.NCache.Playground.API.RepoOperations
{
    public class GitOperation
    {
        private string _gitUrl;
        private string _gitBranch;
        private string _rootDirectory;
        private string _refFile;

        private readonly object _locker = new object();
        private string _signalRUrl;
        private bool _downloadSuccess;

        public GitOperation(string gitUrl, string gitBranch, string rootDirectory, string refFile, string signalRUrl)
        {
            _gitUrl = gitUrl;
            _gitBranch = gitBranch;
            _rootDirectory = rootDirectory;
            _refFile = refFile;
            _signalRUrl = signalRUrl;
        }

        private Repo RepoDetails()
        {
            HttpClient client = new HttpClient();
            // A User-Agent header is sent with each request, because some HTTP APIs reject
            // requests that lack one.
            client.DefaultRequestHeaders.Add("User-Agent", "PlaygroundNCache");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            Task<HttpResponseMessage> postTask = client.GetAsync(_gitUrl);  
            postTask.Wait();  
  
            var result = postTask.Result; 
            // Only 200 OK is deserialized; any other status gives null. ReadFromJsonAsync uses web
            // defaults that match names case-insensitively, so JSON "size" and "updated_at" fill
            // Size and Updated_at.
            Task<Repo> response = result.StatusCode.Equals(HttpStatusCode.OK) ? result.Content.ReadFromJsonAsync<Repo>() : null;
            
            if (response != null)
            {
                response.Wait();
                if (response.Result != null)
                {
                    return response.Result;
                }
            }

            return null;
        }

        private void DownloadRepo(out string fileName)
        {
            using (HttpClient client = new HttpClient())
            {
                // The archive URL is "<gitUrl>/zipball/<branch>".
                string gitUrl = _gitUrl + "/zipball/" + _gitBranch;
                client.DefaultRequestHeaders.Add("User-Agent", "PlaygroundNCache");
                // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
                // below.
                var response = client.GetAsync(gitUrl, HttpCompletionOption.ResponseHeadersRead).Result;
                if (!response.IsSuccessStatusCode)
                {
                    _downloadSuccess = false;
                    fileName = "";
                    return;
                }
                // UpdateSamples uses this name to find the extracted top-level folder, e.g.
                // "repo-main-abc.zip" gives "repo-main-abc"; it is empty when the header is
                // absent.
                fileName = response.Content.Headers.ContentDisposition?.FileName ?? "";
                using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The whole body is buffered in memory first, then written to disk in
                        // 8192-byte chunks.
                        stream.CopyTo(memoryStream);
                        stream.FlushAsync();
                        stream.DisposeAsync();
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        // The archive sits next to the root, e.g. root "/data/samples" gives
                        // "/data/samples.zip".
                        using (var fileStream = new FileStream(@_rootDirectory + ".zip", FileMode.Create,
                            FileAccess.Write, FileShare.None))
                        {
                            int bytesRead = 0;
                            var buffer = new byte[8192];
                            while ((bytesRead = memoryStream.ReadAsync(buffer, 0, buffer.Length).Result) > 0)
                            {
                                fileStream.WriteAsync(buffer, 0, bytesRead).Wait();
                            }
                        }
                    }
                }
            }

            _downloadSuccess = true;
        }

        public bool UpdateSamples()
        {
            var repo = RepoDetails();
            if (repo == null)
            {
                return false;
            }
            DownloadRepo(out string fileName);
            if (!_downloadSuccess)
            {
                return false;
            }

            // The old directory is deleted first, because Directory.Move below throws if its
            // destination already exists.
            if (Directory.Exists(_rootDirectory ?? ""))
            {
                Directory.Delete(_rootDirectory ?? "", true);
            }
            // Extracts into the parent, producing the archive's top-level folder beside the root;
            // the Move below renames that folder to the root path.
            ZipFile.ExtractToDirectory(_rootDirectory+".zip", Directory.GetParent(_rootDirectory).FullName);
            ZipArchive archive = ZipFile.OpenRead(_rootDirectory + ".zip");
            Directory.Move(Path.Combine(Directory.GetParent(_rootDirectory).FullName, Path.GetFileNameWithoutExtension(fileName)), _rootDirectory);
            archive.Dispose();
            File.Delete(_rootDirectory + ".zip");
            if (File.Exists(_refFile))
            {
                File.Delete(_refFile);
            }
            // This is the timestamp CheckUpdate reads back later.
            File.WriteAllText(_refFile, repo.Updated_at);
            return true;
        }

        public GitResponse CheckUpdate()
        {
            var repo = RepoDetails();
            // Size is divided by 1024, so 2048 becomes 2; it is 0 when no metadata could be
            // fetched.
            double sampleSize = repo != null ? repo.Size / 1024 : 0;
            if (File.Exists(_refFile) && repo != null)
            {
                // Only the first line is read; an empty ref file makes First throw.
                string lastModified = File.ReadLines(_refFile).First();
                DateTime refDateTime = Convert.ToDateTime(lastModified);
                DateTime repoDateTime = Convert.ToDateTime(repo.Updated_at);
                // An update is reported when the stored time is earlier than the remote one; both
                // strings are parsed with the current culture.
                bool update = refDateTime.CompareTo(repoDateTime) < 0;
                return new GitResponse {Error = "", HasUpdate = update, Size = sampleSize};
            }
            // A missing ref file or missing metadata reports an update.
            return new GitResponse {Error = "", HasUpdate = true, Size = sampleSize};
        }
    }
}
