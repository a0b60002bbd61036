// Replacement of the Exact Online REST API and OAuth, and the licence-server stand-in (not Exact Online itself).
ExactOnlineReplacement.ExactServer.Build(args).Run();
