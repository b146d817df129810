// Stand-in for the team-tracker server that the app talks to: the endpoints that ApiClient,
// TeamService and AndroidAuthService call, with state in memory, started from seed.json.
TeamTrackerServer.Server.Create(args).Run();
