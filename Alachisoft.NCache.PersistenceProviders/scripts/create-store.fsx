// Creates a cache's LiteDB persistence store through the install's persistence providers and prints
// the connection string, encrypted, as config.ncconf takes it.
// NCACHE_INSTALL_DIR=<install> dotnet fsi create-store.fsx <store> <cache> <folder>
// The install holds the service in bin/service and the persistence providers in lib.
open System
open System.IO
open System.Runtime.Loader
let install = Environment.GetEnvironmentVariable "NCACHE_INSTALL_DIR"
let folders = [ Path.Combine(install, "bin", "service"); Path.Combine(install, "lib") ]
// The service's assemblies are loaded apart from the versions this host carries.
let context = AssemblyLoadContext("service")
context.add_Resolving(fun ctx name ->
    match folders |> List.map (fun f -> Path.Combine(f, name.Name + ".dll")) |> List.tryFind File.Exists with
    | Some path -> ctx.LoadFromAssemblyPath path
    | None -> null)
let load (name: string) = context.LoadFromAssemblyName(Reflection.AssemblyName name)
let common, providers = load "Alachisoft.NCache.Common", load "Alachisoft.NCache.PersistenceProviders"
let args = fsi.CommandLineArgs
let parameters = Collections.Hashtable()
parameters.["Path"] <- args.[3]; parameters.["CacheName"] <- args.[2]; parameters.["CacheType"] <- "local-cache"
let providerType = Enum.Parse(common.GetType "Alachisoft.NCache.Common.Enum.PersistenceProviderType", "LiteDB")
let factory = providers.GetType "Alachisoft.NCache.PersistenceProviders.PersistenceProviderFactory"
let test = factory.GetMethod("CreatePersistenceProviderHandler").Invoke(null, [| box true; box args.[1]; providerType; box parameters |])
let connectionString = test.GetType().GetProperty("ConnectionString").GetValue(test) :?> string
let encrypted = common.GetType("Alachisoft.NCache.Common.EncryptionUtil").GetMethod("Encrypt", [| typeof<string> |]).Invoke(null, [| box connectionString |]) :?> byte[]
printfn "%s" (Convert.ToBase64String encrypted)
