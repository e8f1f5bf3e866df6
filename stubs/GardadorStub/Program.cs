// Stand-in for the wholesale server, the AI report service and the update feed (see README).
Gardador.Stub.StubServer.Build(args).Run();
