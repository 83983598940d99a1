// Stand-in for the certificate-signing service that TLS provisioning posts certificate requests to
// (POST /services/enabletls.php): a local CA that signs them. Start with
// --urls http://127.0.0.1:<port> [--ca-dir <folder to keep the CA in>] [--roots-dir <folder to write root.crt to>]
// [--validity-days <days a leaf is valid>].
SigningService.SigningHost.Build(args).Run();
