using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.SocketServer.Http
{
  /// <summary>
  /// Minimal HTTP listener for the management / Kubernetes-style endpoints (health, liveness,
  /// readiness, metrics, ...).
  ///
  /// This type knows nothing about cache hosts - it is a thin router that dispatches requests to
  /// registered <see cref="IServiceHttpEndpoint"/>s.
  /// </summary>
  public sealed class ServiceHttpServer : IDisposable
  {
    private const string PrefixMarker = "/*";

    private readonly int _port;
    private HttpListener _listener;
    /// <summary>
    /// Read by the accept loop on another thread without taking the lock.
    /// </summary>
    private volatile bool _stopped;
    private readonly object _sync = new object();
    private readonly List<IServiceHttpEndpoint> _endpoints = new List<IServiceHttpEndpoint>();

    public ServiceHttpServer(int port)
    {
      // Only the range is checked here; nothing is bound until Start.
      if (port <= 0 || port > 65535)
        throw new ArgumentOutOfRangeException("port", "Service HTTP port must be between 1 and 65535.");
      _port = port;
    }

    public int Port
    {
      get { return _port; }
    }
    public bool IsListening
    {
      get { return _listener != null && _listener.IsListening; }
    }

    /// <summary>Registered endpoints, as a snapshot.</summary>
    public IList<IServiceHttpEndpoint> Endpoints
    {
      get
      {
        lock (_sync)
        {
          // Callers get a copy, so they never hold the lock and do not see later registrations.
          return _endpoints.ToArray();
        }
      }
    }

    public ServiceHttpServer Register(IServiceHttpEndpoint endpoint)
    {
      if (endpoint == null) throw new ArgumentNullException("endpoint");
      string path = endpoint.Path;
      if (string.IsNullOrEmpty(path) || path[0] != '/')
        throw new ArgumentException("Endpoint path must be an absolute path starting with '/'. Endpoint: " +
                                    endpoint.GetType().FullName);
      // Matching uses Url.AbsolutePath, which never contains a query or a fragment, so a route
      // that contained one could never match.
      if (path.IndexOf('?') >= 0 || path.IndexOf('#') >= 0)
        throw new ArgumentException("Endpoint path must not contain a query or fragment: " + path);
      if (endpoint.Methods == null || !endpoint.Methods.Any())
        throw new ArgumentException("Endpoint must accept at least one HTTP method: " + path);

      lock (_sync)
      {
        foreach (IServiceHttpEndpoint existing in _endpoints)
        {
          if (string.Equals(NormalizePath(existing.Path), NormalizePath(path),
                            StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("An endpoint is already registered at " + path + ": " +
                                        existing.GetType().FullName);
        }

        _endpoints.Add(endpoint);
      }

      return this;
    }

    public void Start()
    {
      if (!HttpListener.IsSupported)
        throw new NotSupportedException("HttpListener is not supported on this platform.");

      lock (_sync)
      {
        // Calling Start while already listening does nothing.
        if (IsListening) return;

        // Try the wildcard binding first; when it cannot be acquired, fall back to the loopback
        // address.
        string[] candidates = new string[]
        {
          "http://*:" + _port + "/",
          "http://localhost:" + _port + "/",
        };

        Exception lastError = null;
        foreach (string prefix in candidates)
        {
          // Each attempt gets its own listener, because a listener that failed to start is closed.
          HttpListener listener = new HttpListener();
          try
          {
            listener.Prefixes.Add(prefix);
            listener.Start();

            _listener = listener;
            // Resetting the flag lets a Start after Stop run the accept loop again.
            _stopped = false;

            NCacheServiceLogger.LogInfo("Service HTTP server is listening at " + prefix +
                                        " with endpoints: " + DescribeEndpoints());
            break;
          }
          catch (Exception e)
          {
            lastError = e;
            NCacheServiceLogger.LogError("Service HTTP server could not listen at " + prefix + ". " + e.Message);
            try
            {
              listener.Close();
            }
            catch (Exception)
            {
              // Best effort: the listener never started.
            }
          }
        }

        // Both bindings failed, so the last error is passed on as the inner exception.
        if (_listener == null)
          throw new InvalidOperationException("Unable to start the service HTTP server on port " + _port + ".",
                                              lastError);

        // Started under the lock after _listener is set, so AcceptLoop reads the new listener.
        Task.Run((Func<Task>)AcceptLoop);
      }
    }

    public void Stop()
    {
      HttpListener listener;
      // The flag is set and the listener detached under the lock, so a concurrent Start cannot
      // interleave; closing happens outside the lock. A second Stop finds _listener null and
      // returns.
      lock (_sync)
      {
        _stopped = true;
        listener = _listener;
        _listener = null;
      }

      if (listener == null) return;

      try
      {
        // Stopping the listener makes the pending GetContextAsync fail, which ends AcceptLoop.
        listener.Stop();
        listener.Close();
        NCacheServiceLogger.LogInfo("Service HTTP server has been stopped.");
      }
      catch (Exception e)
      {
        NCacheServiceLogger.LogError("Error while stopping the service HTTP server. " + e);
      }
    }

    public void Dispose()
    {
      Stop();
    }

    public string DescribeEndpoints()
    {
      // Two GET endpoints give, for example, "GET /health, GET /livez".
      return string.Join(", ", this.Endpoints.Select(e => string.Join("/", e.Methods) + " " + e.Path));
    }

    private async Task AcceptLoop()
    {
      // The listener is read once. The loop ends when Stop sets the flag or when that listener
      // stops listening, and a later Start runs its own loop on its own listener.
      HttpListener listener = _listener;
      while (!_stopped && listener != null && listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = await listener.GetContextAsync().ConfigureAwait(false);
        }
        catch (HttpListenerException)
        {
          // Stop() closed the listener while waiting.
          break;
        }
        catch (ObjectDisposedException)
        {
          break;
        }
        catch (Exception e)
        {
          // Other accept errors are logged and retried, unless Stop has been called.
          if (_stopped) break;
          NCacheServiceLogger.LogError("Service HTTP server failed to accept a request. " + e);
          continue;
        }

        // Handling is moved to the thread pool so that a slow endpoint does not hold up the next
        // accept.
        ThreadPool.QueueUserWorkItem(state => HandleRequest((HttpListenerContext)state), context);
      }
    }

    private void HandleRequest(HttpListenerContext context)
    {
      HttpListenerRequest request = context.Request;
      HttpListenerResponse response = context.Response;
      bool headOnly = string.Equals(request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);

      try
      {
        // The path is normalized, so "/health/" resolves like "/health". AbsolutePath leaves out
        // the query, so "/health?x=1" also resolves as "/health". A null Url becomes "/".
        string path = NormalizePath(request.Url != null ? request.Url.AbsolutePath : string.Empty);
        string pathSuffix;
        IServiceHttpEndpoint endpoint = Resolve(path, out pathSuffix);

        if (endpoint == null)
        {
          Write(response, NotFound(path), headOnly);
          return;
        }

        // HEAD is answered like GET, so accepting one implies accepting the other.
        string method = headOnly ? "GET" : request.HttpMethod.ToUpperInvariant();
        // Methods are compared ignoring case, and a HEAD request is checked as GET.
        if (!endpoint.Methods.Any(m => string.Equals(m, method, StringComparison.OrdinalIgnoreCase)))
        {
          ServiceHttpResponse wrong = ServiceHttpResponse.Json(HttpStatusCode.MethodNotAllowed,
                                                               JsonWriter.ErrorObject("Method " + request.HttpMethod + " is not allowed at " + path));
          // The Allow header tells the client which methods this route takes.
          wrong.Headers["Allow"] = AllowHeader(endpoint);
          Write(response, wrong, headOnly);
          return;
        }

        // A null response from the endpoint becomes 204 No Content.
        ServiceHttpResponse result = endpoint.Handle(new ServiceHttpRequest(request, path, pathSuffix)) ??
                                     ServiceHttpResponse.Empty(HttpStatusCode.NoContent);
        Write(response, result, headOnly);
      }
      catch (Exception e)
      {
        // Any exception, from routing or from the endpoint, is logged and turned into a 500
        // carrying its message. Writing that 500 can itself fail if the response was already
        // partly sent, which the inner catch absorbs.
        NCacheServiceLogger.LogError("Service HTTP request " + request.HttpMethod + " " + request.RawUrl +
                                     " failed. " + e);
        try
        {
          Write(response, ServiceHttpResponse.Json(HttpStatusCode.InternalServerError,
                                                   JsonWriter.ErrorObject("Request failed: " + e.Message)), headOnly);
        }
        catch (Exception)
        {
          // The response is already broken.
        }
      }
      finally
      {
        try
        {
          // The response is closed on every path, which releases the client connection.
          response.Close();
        }
        catch (Exception)
        {
          // Best effort.
        }
      }
    }

    /// <summary>Matches a request path against the registered endpoints.</summary>
    private IServiceHttpEndpoint Resolve(string path, out string pathSuffix)
    {
      pathSuffix = string.Empty;

      IServiceHttpEndpoint wildcard = null;
      int wildcardLength = -1;

      // An exact match returns at once; only when none exists does the best prefix route win.
      foreach (IServiceHttpEndpoint endpoint in this.Endpoints)
      {
        string route = endpoint.Path;
        bool isPrefix = route.EndsWith(PrefixMarker, StringComparison.Ordinal);
        string basePath = NormalizePath(isPrefix ? route.Substring(0, route.Length - PrefixMarker.Length) : route);

        if (string.Equals(basePath, path, StringComparison.OrdinalIgnoreCase))
        {
          pathSuffix = string.Empty;
          return endpoint;
        }

        if (isPrefix && basePath.Length > wildcardLength && IsBelow(path, basePath))
        {
          wildcard = endpoint;
          wildcardLength = basePath.Length;
          pathSuffix = basePath == "/" ? path.Substring(1) : path.Substring(basePath.Length + 1);
        }
      }

      return wildcard;
    }

    private static bool IsBelow(string path, string basePath)
    {
      // The root covers every path except "/" itself, which the exact test handles.
      if (basePath == "/") return path.Length > 1;
      // The '/' at the boundary stops "/apiary" from counting as below "/api".
      return path.Length > basePath.Length && path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) &&
             path[basePath.Length] == '/';
    }

    private static string NormalizePath(string path)
    {
      // "" and "///" both become "/", and "/health/" becomes "/health".
      if (string.IsNullOrEmpty(path)) return "/";
      string trimmed = path.TrimEnd('/');
      return trimmed.Length == 0 ? "/" : trimmed;
    }

    private static string AllowHeader(IServiceHttpEndpoint endpoint)
    {
      List<string> methods = endpoint.Methods.Select(m => m.ToUpperInvariant()).Distinct().ToList();
      // HEAD is added because HandleRequest accepts HEAD wherever GET is accepted. For example,
      // ["get","POST"] gives "GET, POST, HEAD".
      if (methods.Contains("GET") && !methods.Contains("HEAD")) methods.Add("HEAD");
      return string.Join(", ", methods);
    }

    private ServiceHttpResponse NotFound(string path)
    {
      JsonWriter writer = new JsonWriter();
      writer.BeginObject();
      // The body lists every registered route, so a wrong path shows what is available.
      writer.Property("error", "No endpoint at " + path);
      writer.PropertyName("endpoints");
      writer.BeginArray();
      foreach (IServiceHttpEndpoint endpoint in this.Endpoints)
        writer.Value(string.Join("/", endpoint.Methods) + " " + endpoint.Path);
      writer.EndArray();
      writer.EndObject();
      return ServiceHttpResponse.Json(HttpStatusCode.NotFound, writer.ToString());
    }

    private static void Write(HttpListenerResponse response, ServiceHttpResponse result, bool headOnly)
    {
      // A null body is sent as an empty one.
      byte[] body = result.Body ?? new byte[0];

      response.StatusCode = (int)result.StatusCode;
      if (!string.IsNullOrEmpty(result.ContentType))
        response.ContentType = result.ContentType;
      // The length is set from the body even for HEAD, so a HEAD response reports the size that
      // GET would send.
      response.ContentLength64 = body.Length;

      // Monitoring probes must never see a stale answer served from a proxy cache or a
      // keep-alive connection.
      response.KeepAlive = false;
      response.AddHeader("Cache-Control", "no-store");

      // Endpoint headers are applied after the defaults, so an endpoint that sets its own
      // Cache-Control replaces "no-store".
      if (result.HasHeaders)
      {
        foreach (string key in result.Headers.AllKeys)
          response.Headers[key] = result.Headers[key];
      }

      // The body is written only when the request is not HEAD.
      if (!headOnly && body.Length > 0)
        response.OutputStream.Write(body, 0, body.Length);
    }
  }
}
