CoreApi.CoreApiServer.Build(args).Run();
