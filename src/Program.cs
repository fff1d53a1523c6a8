/*
 * Builds the pvblocks command-line app with Spectre.Console.Cli. A service container holds one
 * ClientService, one HttpService and a PvBlocksManager, and the command classes receive them
 * through their constructors. The stored hostname and API key are copied into the HttpService
 * before any command runs, so every command starts with the saved connection settings. The rest
 * registers the top-level commands and the rm, fix, update and get branches with their help text
 * and examples, then hands the arguments to CommandApp.Run and returns its exit code.
 */
using pvblocks_api;
using DordaLor.PvBlocks.Cli;
using Spectre.Console.Cli;
using Microsoft.Extensions.DependencyInjection;

internal class Program
{
    private static int Main(string[] args)
    {
        // Creating ClientService here reads or creates the config file at startup, before any
        // command is parsed.
        ITypeRegistrar RegisterServices()
        {
            var services = new ServiceCollection();
            var clientService = new ClientService();
            var httpService = new HttpService();
            // ApiKey is null in a freshly created config; the ! operators only silence nullable
            // warnings and do not stop a null being assigned.
            httpService.Client = clientService!.ClientConfiguration!.Hostname!;
            httpService.Apikey = clientService!.ClientConfiguration!.ApiKey!;
            // Registered as instances, so commands receive the objects already set up above rather
            // than newly built ones.
            services.AddSingleton<IClientService>(clientService!);
            services.AddSingleton<IHttpService>(httpService!);
            // Registered by type, so the container builds PvBlocksManager and supplies its
            // constructor dependencies.
            services.AddSingleton<IPvBlocksManager, PvBlocksManager>();

            return new TypeRegistrar(services);
        }

        var app = new CommandApp(RegisterServices());
        // Runs when no command name is given on the command line.
        app.SetDefaultCommand<DefaultCommand>();
        app.Configure(config =>
        {
            config.SetApplicationName("pvblocks");
            // Makes Spectre check that each example below parses against its command's settings.
            config.ValidateExamples();
            config
                .AddCommand<DownloadCommand>("download")
                .WithDescription("Download measured data.")
                .WithExample(new[] { "download", "--alldevices", "-b", "20220201", "-e", "20220209" })
                .WithExample(new[] { "download", "-a", "--auto", "-d", "c:\\data" })
                .WithExample(new[] { "download", "--pvdeviceid", "8", "-b", "20220201", "--duration", "2m" })
                .WithExample(new[] { "download", "--meteo", "-b", "20220201", "--duration", "1d" });

            config
                .AddCommand<SchedulerCommand>("scheduler")
                .WithDescription("Control the measurement scheduler.")
                .WithExample(new[] { "scheduler", "--status" })
                .WithExample(new[] { "scheduler", "--start" })
                .WithExample(new[] { "scheduler", "--stop" });

            // A branch puts subcommands under a shared word, so this one is typed as rm pvblock.
            config.AddBranch<SystemSettings>("rm", sys =>
            {
                sys.SetDescription("Remove items from the pvblocks system");
                sys.AddCommand<SystemRmPvblockCommand>("pvblock").WithExample(new[] { "rm", "pvblock", "--id", "5" });
            });

            config.AddBranch<SystemSettings>("fix", sys =>
            {
                sys.SetDescription("Repair a pvblock.");

                sys.AddCommand<SystemFixCommand>("pvblock").WithExample(new[] { "fix", "pvblock", "--id", "5" });
            });

            config.AddCommand<ConfigCommand>("config")
                .WithDescription("Configure the parameters used for connecting to the system")
                .WithExample(new[] { "config", "--host", "pvblocks.local" })
                .WithExample(new[] { "config", "--apikey", "YOUR_API_KEY" });

            config.AddCommand<ResetCommand>("reset")
                .WithDescription("Reset the pv-base or another pvblock")
                .WithExample(new[] { "reset", "--id", "12" })
                .WithExample(new[] { "reset", "--base" });

            config.AddBranch<SystemSettings>("update", sys =>
            {
                sys.SetDescription("Update an item in the system.");
                sys.AddCommand<UpdateSensorCommand>("sensor")
                    .WithExample(new[] { "update", "sensor", "--id", "12", "--enable" })
                    .WithExample(new[] { "update", "sensor", "--id", "12", "--description", "IVCurveSolarworld" });
            });

            // Hidden commands are left out of the help listing but can still be run by name.
            config.AddCommand<UpgradeCommand>("upgrade")
                .IsHidden()
                .WithDescription("Upgrade the firmware of a pvblock")
                .WithExample(new[] { "upgrade", "--guid", "0000-000-000000-00000", "--file", "file.bin" }
                );

            config.AddBranch<SystemSettings>("get", sys =>
            {
                sys.SetDescription("Get items from the pvblocks system");

                sys.AddCommand<GetSensorCommand>("sensors")
                    .WithExample(new[] { "get", "sensors" })
                    .WithExample(new[] { "get", "sensors", "--id", "12" });

                sys.AddCommand<GetPvblocksCommand>("pvblocks")
                    .WithExample(new[] { "get", "pvblocks" })
                    .WithExample(new[] { "get", "pvblocks", "--id", "2" });

                sys.AddCommand<GetPvdevicesCommand>("pvdevices")
                    .WithExample(new[] { "get", "pvdevices" });

                sys.AddCommand<GetStatusCommand>("status")
                    .WithExample(new[] { "get", "status" });

                sys.AddCommand<GetSiteCommand>("site")
                    .WithExample(new[] { "get", "site" });
            });

            config.AddCommand<ControlCommand>("control")
                .IsHidden()
                .WithDescription("Direct control of pvblocks.")
                .WithExample(new[] { "control", "--id", "5", "--blockstatus" });

            config.AddCommand<CBoxCommand>("cbox")
                .WithDescription("CBox related commands.")
                .WithExample(new[] { "cbox", "--port", "COM3", "--update", "FIRMWARE.bin" })
                .WithExample(new[] { "cbox", "--port", "COM3", "--status" });
        });

        // Parses args, runs the matching command and returns its exit code, such as the 1 that
        // ControlCommand gives for an unknown id.
        return app.Run(args);
    }
}
