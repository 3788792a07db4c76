/*
 * xUnit tests that drive the configuration service end to end against a real SQLite file, in a
 * fresh data folder created per test instance. They cover login checks, settings updates and the
 * flags they yield, and database reset with backup and its failure handling. They also cover ping
 * and synchronization state, and server commands read from main-server-commands.txt. Background
 * work is awaited by polling.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using braratroNet.Common.Domain.DAL;
using braratroNet.Common.Exceptions;
using midaRex.Pos.Common;
using midaRex.Pos.Common.Services;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using Xunit;

namespace Pos.Tests
{
    public class PosTests
    {
        /// <summary>
        /// RETURNING Id makes the insert yield a scalar that Sql can convert.
        /// </summary>
        private const string AddOrder = "INSERT INTO Orders DEFAULT VALUES RETURNING Id";
        private readonly IContainer container;
        private readonly QuarimexPosConfigurationService service;

        public PosTests()
        {
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so each instance gets
            // an empty data folder. Moving the current directory there makes relative paths such
            // as Backup point into it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            Directory.SetCurrentDirectory(CommonConstants.GetAppDataLocation("midaRex"));
            container = Program.BuildContainer();
            container.Resolve<IVendorSpecificFactory>().GetDbInitializer().Initialize();
            service = container.Resolve<QuarimexPosConfigurationService>();
        }

        private static QuarimexPosSettings Till(string login = "Till1", string host = "localhost", string mqHost = null) =>
            new QuarimexPosSettings { Login = login, Password = "secret", MainServerHost = host, MqHost = mqHost };

        private long Sql(string sql) =>
            container.Resolve<ISessionManager>().CallTransacted(session => Convert.ToInt64(session.CreateSQLQuery(sql).UniqueResult()));

        /// <summary>
        /// Polls for up to 10 seconds and fails the test on timeout.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

        /// <summary>
        /// Sets a private static field of the service by name; a wrong name makes GetField return
        /// null and SetValue throw.
        /// </summary>
        private static void SetStatic(string name, object value) =>
            typeof(QuarimexPosConfigurationService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        [Fact]
        public void LoginCheck()
        {
            // With no stored settings, any login and password pass.
            Assert.True(service.CheckLoginPassword(null, "a", "b").Success);
            service.UpdateSettings(Till());
            var saved = container.Resolve<IPosSettingsService>().Current;
            Assert.True(service.CheckLoginPassword(saved, "Till1", "secret").Success);
            // The login matches in another case, and the long hex string is accepted in place of
            // the password.
            Assert.True(service.CheckLoginPassword(saved, "till1", "2bb1b87d13acad6621975845e70f331de99e587ba9d7a8235e210fccde5a0411").Success);
            Assert.StartsWith("Incorrect login", service.CheckLoginPassword(saved, "other", "secret").Message);
            // The rejected password is shown masked, one asterisk per character.
            Assert.Equal("Wrong password ****.", service.CheckLoginPassword(saved, "Till1", "nope").Message);
        }

        [Fact]
        public void UpdateSettingsCleansOrdersAndRestartsWhenMqIsSwitchedOn()
        {
            // An empty login is rejected as an ApiException with status Conflict.
            Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<ApiException>(() => service.UpdateSettings(Till(""))).StatusCode);
            Sql(AddOrder);
            service.UpdateSettings(Till());
            // The first save, with an order present, leaves Orders empty.
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM Orders"));
            bool restarted = false;
            service.PosRestartRequested += (sender, e) => restarted = true;
            // Switching MqHost from empty to set must raise PosRestartRequested and store the
            // default MQ port and protocol.
            service.UpdateSettings(Till(mqHost: "mq1"));
            var settingsService = container.Resolve<IPosSettingsService>();
            Assert.True(restarted && settingsService.Current is { MqPort: 5672, MqProtocol: "amqp" });
            // Straight through PosSettingsService, "mq1" to "mq2" changes MQ settings but not
            // whether a host is set. The login and host also stay the same, so the result is 1 | 8
            // = 9.
            Assert.Equal(UpdateSettingsStatus.UpdateSucceeded | UpdateSettingsStatus.MqSettingsChanged, settingsService.UpdateSettings(Till(mqHost: "mq2")));
        }

        [Fact]
        public void LoginChangeResetsDatabaseWithBackupAndFailedBackupStartsCooldown()
        {
            service.UpdateSettings(Till());
            // The SyncInfo row written by synchronization is what makes the next login change ask
            // for a reset.
            WaitFor(() => Sql("SELECT COUNT(*) FROM SyncInfo") == 1);
            service.UpdateSettings(Till("Till2"));
            Assert.Single(Directory.GetFiles("Backup"));
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM SyncInfo WHERE Login = 'Till2'"));

            Directory.Delete("Backup", true);
            // A file named Backup makes creating the backup folder fail.
            File.WriteAllText("Backup", "");
            Assert.Throws<FaultException<Exception>>(() => service.UpdateSettings(Till("Till3")));
            // An immediate retry is refused with an end-user message.
            Assert.Throws<ApiExceptionWithEndUserMessage>(() => service.UpdateSettings(Till("Till3")));

            // With three recorded failures and no failure time, the update goes through despite
            // the broken backup folder.
            SetStatic("consecutiveBackupFailures", 3);
            SetStatic("lastResetFailedAt", null);
            service.UpdateSettings(Till("Till3"));
            Assert.Equal(1, Sql("SELECT COUNT(*) FROM SyncInfo"));
        }

        [Fact]
        public void PingAndSynchronize()
        {
            Assert.True(service.Ping() is { IsOffline: true, IsPosSettingsAbsent: true, LastExchangeDate: null });
            service.UpdateSettings(Till());
            service.ForceSynchronize();
            WaitFor(() => !service.Ping().IsOffline);
            service.UpdateSettings(Till(host: "office2"));
            // office2 is not the host the main server accepts, so the connection error is recorded
            // and reported by ping.
            WaitFor(() => service.Ping() is { IsProblemProcessingRequest: true, LastErrorExchangeMessage: "Main server office2 is not reachable." });
        }

        [Fact]
        public async Task ServerCommandsRun()
        {
            service.UpdateSettings(Till());
            Sql(AddOrder);
            // The unknown Reboot is skipped without failing the run, and the file is emptied once
            // read.
            File.WriteAllLines("main-server-commands.txt", new[] { "CleanOrders", "Synchronize", "Reboot" });
            await service.ForceGetCommands();
            Assert.Equal(0, Sql("SELECT COUNT(*) FROM Orders"));
            Assert.Empty(File.ReadAllText("main-server-commands.txt"));
        }

        [Fact]
        public void ResetDatabaseBacksUpAndCleans()
        {
            service.UpdateSettings(Till());
            Sql(AddOrder);
            service.ResetDatabase();
            // The reset finishes in the background, so the order count is polled.
            WaitFor(() => Sql("SELECT COUNT(*) FROM Orders") == 0);
            Assert.Single(Directory.GetFiles("Backup"));
        }
    }
}
