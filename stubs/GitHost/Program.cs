// Stand-in for the git hosting service's REST API that the playground's sample update calls:
// start with --repo <local git repository> --urls http://127.0.0.1:<port>.
GitHost.RepoHost.Build(args).Run();
