/*
 * Exposes two GET endpoints that read files from the directory of the first Serilog WriteTo sink's
 * configured path. "files" lists that directory's file names, newest first by creation time, and
 * "log" returns the text of one named file. Both read the configuration key on every call, so a
 * changed value takes effect without a restart. Any exception is logged together with the request
 * path and returned as a 400 carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alachisoft.NCache.Playground.API.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Alachisoft.NCache.Playground.API.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Log", so the two actions are reached at Log/files and
    /// Log/log.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class LogController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly ILoggerInterface _logger;
        
        public LogController(IConfiguration configuration, ILoggerInterface logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        [HttpGet]
        [Route("files")]
        public ActionResult GetLogFiles()
        {
            
            try
            {
                // The value is a sink file path such as "logs/app-.log", so only its directory
                // part ("logs") is used to find files.
                var filePath = _configuration["Serilog:WriteTo:0:Args:path"];
                
                if (!string.IsNullOrEmpty(filePath))
                {
                    filePath = Path.GetDirectoryName(filePath);
                    IList<string> fileList = new List<string>();
                    // A missing directory falls through with the empty list, so the client gets
                    // 200 with [] rather than an error.
                    if(Directory.Exists(filePath))
                    {
                        string[] filePaths = Directory.GetFiles(filePath);
                        List<(string name, DateTime created)> osFileInfo = new List<(string name, DateTime created)>();
                        foreach (var path in filePaths)
                        {
                            DateTime created = System.IO.File.GetCreationTime(path);
                            string fileName = Path.GetFileName(path);
                            osFileInfo.Add((fileName, created));
                        }
                        // Comparing b to a sorts in descending order, so files created at 10:00
                        // and 09:00 come back as [10:00 file, 09:00 file]; files with equal times
                        // may come back in any order.
                        osFileInfo.Sort((a, b) =>
                        {
                            return b.created.CompareTo(a.created);
                                
                        });

                        fileList = osFileInfo.Select(fileInfo => fileInfo.name).ToList();
                    }

                    return Ok(fileList);
                }
                // Reached only when the configuration key is absent or empty.
                return BadRequest("Log files directory not found.");
                
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception: {e.Message}");
                return BadRequest(e.Message);
            }
        }
        
        [HttpGet]
        [Route("log")]
        public ActionResult GetLogFiles(string file)
        {
            
            try
            {
                var directoryFullName = _configuration["Serilog:WriteTo:0:Args:path"];
                var filecontent = "";
                if (!string.IsNullOrEmpty(directoryFullName))
                {
                    directoryFullName = Path.GetDirectoryName(directoryFullName);
                    if (Directory.Exists(directoryFullName))
                    {
                        // Path.GetFileName keeps only the last segment of the requested name, so
                        // "../x.log" is looked up as "x.log" inside the log directory. A null file
                        // makes Path.Combine throw, which the catch below turns into a 400.
                        var filefullname = Path.Combine(directoryFullName, Path.GetFileName(file));

                        if (System.IO.File.Exists(filefullname))
                        {
                            // FileShare.ReadWrite allows the open while the logger still holds the
                            // file for writing; without it an in-use log would fail with an
                            // IOException.
                            using (var logFileStream = new FileStream(filefullname, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite))
                            {
                                using (var logFileReader = new StreamReader(logFileStream, Encoding.Default))
                                {
                                    filecontent = logFileReader.ReadToEnd();
                                }
                            }
                        }
                        else
                        {
                            return BadRequest("Log file not found.");
                        }
                    }

                    // If the directory does not exist, this returns 200 with an empty string.
                    return Ok(filecontent);
                }
                return BadRequest("Log directory not found.");
                
            }
            catch (Exception e)
            {
                _logger.LogError($"{HttpContext.Request.Path} has thrown an exception : {e.Message}");
                return BadRequest(e.Message);
            }
        }
    }
}
