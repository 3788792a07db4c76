using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Autofac;
using braratroNet.Common.Domain.DAL;
using braratroNet.Common.Exceptions;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using midaRex.Pos.Common.Services;
using midaRex.Pos.Domain.CommonSettingsParameters;
using midaRex.Pos.Synchronization.Clients;
using midaRex.Pos.Synchronization.Services;
using NHibernate.Cfg;
using NHibernate.Dialect;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using RabbitMqClient;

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
                db.ConnectionString = $"Data Source={Path.Combine(CommonConstants.GetAppDataLocation("midaRex"), "pos.db")};Pooling=False";
            });
            var builder = new ContainerBuilder();
            builder.RegisterInstance(configuration.BuildSessionFactory());
            builder.RegisterInstance(new MainServer("localhost"));
            builder.RegisterTypes(typeof(SessionManager), typeof(PosServerState), typeof(PosSettingsService), typeof(OfflineStatusChecker),
                    typeof(SqliteDbInitializer), typeof(VendorSpecificFactory), typeof(DatabaseCleaner), typeof(SyncClientContainer),
                    typeof(SynchronizeService), typeof(ServerCommandsService), typeof(RabbitMqConnectionContainer))
                .AsSelf().AsImplementedInterfaces().SingleInstance();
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

            using (IContainer container = BuildContainer())
            {
                container.Resolve<IVendorSpecificFactory>().GetDbInitializer().Initialize();
                var service = container.Resolve<QuarimexPosConfigurationService>();
                bool stopped = false;
                service.PosRestartRequested += (sender, e) =>
                {
                    Console.WriteLine("POS service stops for a restart.");
                    stopped = true;
                };

                string line;
                while (!stopped && (line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(' ', 3);
                    try
                    {
                        switch (words[0])
                        {
                            case "update":
                                service.UpdateSettings(JsonSerializer.Deserialize<QuarimexPosSettings>(line.Trim().Substring(6)));
                                Console.WriteLine("ok");
                                break;
                            case "ping":
                                Console.WriteLine(JsonSerializer.Serialize(service.Ping()));
                                break;
                            case "commands":
                                service.ForceGetCommands().Wait();
                                break;
                            case "sync":
                                service.ForceSynchronize();
                                break;
                            case "reset":
                                service.ResetDatabase();
                                break;
                            case "login":
                                var result = service.CheckLoginPassword(container.Resolve<IPosSettingsService>().Current, words[1], words[2]);
                                Console.WriteLine($"Success: {result.Success}, Message: {result.Message}");
                                break;
                            default:
                                Console.WriteLine("Commands: update {json}, ping, commands, sync, reset, login <login> <password>.");
                                break;
                        }
                    }
                    catch (ApiException ex)
                    {
                        Console.WriteLine($"{(int)ex.StatusCode} {ex.Message} {(ex as ApiExceptionWithEndUserMessage)?.EndUserMessage}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }
    }
}
