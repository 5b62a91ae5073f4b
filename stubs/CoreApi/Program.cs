// Stands in for the Core API server: starts the stub (CoreApiServer) with the command line's options.
CoreApi.CoreApiServer.Build(args).Run();
