/*
 * Console host for the POS configuration service. BuildContainer wires an SQLite-backed NHibernate
 * session factory, the types of this assembly and the service. Main sets up logging and creates
 * the tables. It then reads one command per line from standard input and prints results or errors
 * as text, until input ends or the service raises PosRestartRequested.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Autofac;
using braratroNet.Common.Exceptions;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Domain.CommonSettingsParameters;
using midaRex.Pos.Synchronization.Clients;
using NHibernate.Cfg;
using NHibernate.Dialect;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;

namespace midaRex.Pos.Common
{
    public static class Program
    {
        public static IContainer BuildContainer()
        {
            var configuration = new Configuration().DataBaseIntegration(db =>
            {
                db.Dialect<SQLiteDialect>();
                db.Driver<SqliteDriver>();
                db.KeywordsAutoImport = Hbm2DDLKeyWords.None;
                // Pooling=False makes each closed connection release pos.db, so the file can be
                // copied or deleted while the program runs.
                db.ConnectionString = $"Data Source={Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "pos.db")};Pooling=False";
            });
            var builder = new ContainerBuilder();
            // Each type is a single shared instance, registered under itself and every interface
            // it implements, so constructor dependencies resolve to the same objects.
            builder.RegisterAssemblyTypes(typeof(Program).Assembly).AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterInstance(configuration.BuildSessionFactory());
            // Connections succeed only for this host name, compared case-insensitively.
            builder.RegisterInstance(new MainServer("localhost"));
            builder.RegisterType<QuarimexPosConfigurationService>().SingleInstance()
                .WithParameter("rabbitMqDefaultProtocol", "amqp")
                .WithParameter("rabbitMqDefaultPort", 5672)
                .WithParameter("periodToLogOrderSums", CounterPeriodsMask.Day);
            return builder.Build();
        }

        public static void Main()
        {
            var logRepository = (Hierarchy)LogManager.GetRepository(Assembly.GetEntryAssembly());
            BasicConfigurator.Configure(logRepository);
            ((Logger)logRepository.GetLogger("NHibernate")).Level = Level.Warn;

            IContainer container = BuildContainer();
            // Creates the tables if they are absent, before any command touches them.
            container.Resolve<IVendorSpecificFactory>().GetDbInitializer().Initialize();
            var service = container.Resolve<QuarimexPosConfigurationService>();
            bool stopped = false;
            service.PosRestartRequested += (sender, e) =>
            {
                Console.WriteLine("POS service stops for a restart.");
                // The flag is checked only before the next ReadLine, so the command in progress
                // finishes first.
                stopped = true;
            };

            string line;
            while (!stopped && (line = Console.ReadLine()) != null)
            {
                // At most three parts, so a password keeps its spaces: "login Till1 my pass" gives
                // ["login", "Till1", "my pass"]. An empty line gives [""], which matches no case
                // and is ignored.
                string[] words = line.Split(' ', 3);
                try
                {
                    switch (words[0])
                    {
                        case "update":
                            // Substring(6) starts at the space after "update", which the JSON
                            // parser skips. A bare "update" leaves an empty string, which fails to
                            // parse and is printed as an error.
                            service.UpdateSettings(JsonSerializer.Deserialize<QuarimexPosSettings>(line.Substring(6)));
                            Console.WriteLine("ok");
                            break;
                        case "ping":
                            Console.WriteLine(JsonSerializer.Serialize(service.Ping()));
                            break;
                        case "commands":
                            // Wait rethrows a failure wrapped in AggregateException, so errors
                            // from this command print under that type name.
                            service.ForceGetCommands().Wait();
                            break;
                        case "sync":
                            service.ForceSynchronize();
                            break;
                        case "reset":
                            service.ResetDatabase();
                            break;
                        case "login":
                            // A missing login or password makes the array too short; the
                            // IndexOutOfRangeException is caught below and printed.
                            Console.WriteLine(JsonSerializer.Serialize(service.CheckLoginPassword(container.Resolve<IPosSettingsService>().Current, words[1], words[2])));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An ApiException prints its numeric status (e.g. 409 for Conflict), its
                    // message and, for the end-user subtype, the end-user text. Other errors print
                    // their type name and message, and the loop goes on.
                    Console.WriteLine(ex is ApiException api
                        ? $"{(int)api.StatusCode} {api.Message} {(api as ApiExceptionWithEndUserMessage)?.EndUserMessage}"
                        : $"{ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }
}
