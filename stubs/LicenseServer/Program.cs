// Stand-in for the licensing service that activation, deactivation, evaluation and heartbeats go to.
// It refuses every request. Start with --urls http://127.0.0.1:<port>, and point the programs at it
// with NCACHE_SERVICES_HOST (and NCACHE_CLOUD_HOST for the cloud paths) set to that URL.
LicenseServer.LicenseServerHost.Build(args).Run();
