/*
 * Page model that lists and serves the Web Manager log files. OnGet lists every file directly in
 * the install directory's log-files/WebManager folder. OnGetDownloadFile returns one of those
 * files as a binary attachment.
 */
using Alachisoft.NCache.WebManager.State.Model;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections.Generic;
using System.IO;

namespace Alachisoft.NCache.WebManager.Pages
{
    public class LogFileVeiwer : PageModel
    {
        public List<FileModel> Files { get; set; }
        public void OnGet()
        {
            string rootDirectory = Path.Combine(Common.AppUtil.InstallDir, "log-files", "WebManager");
            

            // GetFiles throws DirectoryNotFoundException if the folder does not exist, and files
            // in subfolders are not listed.
            DirectoryInfo logDirectory = new DirectoryInfo(rootDirectory );

            FileInfo[] logFiles = logDirectory.GetFiles();

            Files = new List<FileModel>();

            foreach (FileInfo item in logFiles)
            {
                Files.Add(new FileModel { FileName = item.Name ,FilePath=item.FullName});

            }
        }
        public FileResult OnGetDownloadFile(string fileName,string filePath)
        {
            string rootDirectory = Path.Combine(Common.AppUtil.InstallDir, "log-files", "WebManager");
            // Path.GetFileName keeps only the last segment of filePath, so the file is always read
            // from the log folder. The whole file is loaded into memory.
            var byteArray = System.IO.File.ReadAllBytes(Path.Combine(rootDirectory, Path.GetFileName(filePath)));
            HttpContext.Response.Headers.Add("Content-Disposition", "attachment; filename=\"filename\"");
            // fileName, not the stored path, sets the name of the downloaded file.
            return File(byteArray, "application/octet-stream", fileName);
        }

    }
}
