// Stand-in for the delivery back-end server: starts it on its own (see appsettings.json).
Dorvetec.Driver.Backend.BackendApp.Create(args).Run();
