using WorkerServiceACM_V5;

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices(services => services.AddHostedService<Worker>())
    .Build();

host.Run();
