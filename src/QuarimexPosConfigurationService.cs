/*
 * Applies POS settings sent by a terminal, answers health pings, starts server-command and sync
 * runs, resets the local database, and checks a login and password against stored settings.
 * UpdateSettings is the main path. It validates the client protocol and stamps server-side sync
 * fields. Under a static lock it saves the settings and reacts to the returned status flags. A
 * flagged database reset is then redone under the cleaner's shared lock, guarded by static
 * cooldown and failure-count state shared by all instances. Finally command processing and then
 * synchronization are started in the background.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Quarimex.Pos.Contracts;
using Quarimex.Pos.Contracts.Data;
using Quarimex.Pos.Domain;
using midaRex.Pos.Domain.CommonSettingsParameters;
using NHibernate;
using RabbitMqClient;
using midaRex.Pos.Synchronization.Clients;
using midaRex.Pos.Synchronization.Services;
using System.ServiceModel;
using Autofac;
using braratroNet.Common;
using Quarimex.Pos.Domain.BO;
using braratroNet.Common.Domain.DAL;
using braratroNet.Common.Enums;
using braratroNet.Common.Exceptions;
using braratroNet.Common.Logging;

namespace midaRex.Pos.Common.Services
{
    public class QuarimexPosConfigurationService : BaseQuarimexPosService
    {
        /// <summary>
        /// Outcome of CheckLoginPassword: Message is null on a normal success and carries
        /// explanatory text on failure or when authentication is skipped.
        /// </summary>
        public sealed class LoginPasswordCheckResult
        {
            public bool Success { get; }
            public string Message { get; }

            public LoginPasswordCheckResult(bool success, string message)
            {
                Success = success;
                Message = message;
            }
        }

        /// <summary>
        /// Raised through OnPosRestartRequested while SyncObject is still held, so handlers run
        /// inside that lock.
        /// </summary>
        public event EventHandler PosRestartRequested;

        private readonly PosServerState posServerState;
        private readonly IOfflineStatusChecker offlineStatusChecker;
        private readonly IVendorSpecificFactory vendorSpecificFactory;
        private readonly ISyncClientContainer syncClientContainer;
        private readonly IPosSettingsService posSettingsService;
        /// <summary>
        /// Invoked anew each time MQ settings change, and ResetConnection is called on whatever
        /// container it returns.
        /// </summary>
        private readonly Func<RabbitMqConnectionContainer> rabbitMqConnectionContainerFactory;
        /// <summary>
        /// Used together with the default port only when the incoming settings name an MQ host.
        /// </summary>
        private readonly string rabbitMqDefaultProtocol;
        private readonly int rabbitMqDefaultPort;
        private readonly IServerCommandsService serverCommandsService;
        /// <summary>
        /// May be null; UpdateSettings then skips the reset branch entirely.
        /// </summary>
        private readonly IDatabaseCleaner databaseCleaner;
        public CounterPeriodsMask PeriodToLogOrderSums { get; }

        /// <summary>
        /// Static, so every instance of this service shares it, and settings writes from all of
        /// them are serialized.
        /// </summary>
        private static readonly object SyncObject = new object();
        /// <summary>
        /// Time of the last failed reset. For example, a failure at 10:00:00 plus ResetCooldown
        /// rejects reset attempts until 10:02:00.
        /// </summary>
        private static DateTime? lastResetFailedAt = null;
        /// <summary>
        /// Counts consecutive reset failures across instances. At 3 the next attempt forces file
        /// copy, and a failure that raises it above 3 allows a reset without backup.
        /// </summary>
        private static int consecutiveBackupFailures = 0;
        private static readonly TimeSpan ResetCooldown = TimeSpan.FromMinutes(2);
        private const int MaxBackupFailuresBeforeManualIntervention = 3;

        public QuarimexPosConfigurationService(PosServerState posServerState,
            ISessionManager sessionManager,
            IOfflineStatusChecker offlineStatusChecker,
            IVendorSpecificFactory vendorSpecificFactory,
            ISyncClientContainer syncClientContainer,
            IPosSettingsService posSettingsService,
            Func<RabbitMqConnectionContainer> rabbitMqConnectionContainerFactory,
            string rabbitMqDefaultProtocol,
            int rabbitMqDefaultPort,
            IServerCommandsService serverCommandsService,
            ISynchronizeService syncService,
            IDatabaseCleaner databaseCleaner,
            CounterPeriodsMask periodToLogOrderSums)
            : base(sessionManager, syncService, posServerState)
        {
            PeriodToLogOrderSums = periodToLogOrderSums;
            this.posServerState = posServerState;
            this.offlineStatusChecker = offlineStatusChecker;
            this.vendorSpecificFactory = vendorSpecificFactory;
            this.syncClientContainer = syncClientContainer;
            this.posSettingsService = posSettingsService;
            this.rabbitMqConnectionContainerFactory = rabbitMqConnectionContainerFactory;
            this.rabbitMqDefaultProtocol = rabbitMqDefaultProtocol;
            this.rabbitMqDefaultPort = rabbitMqDefaultPort;
            this.serverCommandsService = serverCommandsService;
            this.databaseCleaner = databaseCleaner;
        }

        public void UpdateSettings(QuarimexPosSettings settings)
        {
            Log.Debug($"Update settings requested{TerminalIdForLog}{ClientInfoForLog}.");
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            // Called before the try block, so a too-new protocol escapes as a plain
            // InvalidOperationException rather than being mapped by the catches below.
            CheckClientProtocol(settings);

            // Overwrites whatever the terminal sent with the server's own sync values before
            // anything is saved.
            settings.BizDomainToSync = posServerState.BizDomainToSync;
            settings.BizPortToSync = posServerState.BizPortToSync;
            settings.IsHttpSyncPermitted = posServerState.IsHttpSyncPermitted;
            try
            {
                // Assigned inside the lock but acted on after it, so the slow database reset runs
                // without holding SyncObject.
                bool resetDb, forceSyncAndCommands;
                lock (SyncObject)
                {
                    ApplyRabbitDefaultsIfNeed(settings, rabbitMqDefaultProtocol, rabbitMqDefaultPort);

                    // The result is a flags value, so several of the branches below can fire for
                    // one update.
                    var updateStatus = posSettingsService.UpdateSettings(settings);

                    if (updateStatus.HasFlag(UpdateSettingsStatus.UpdateSucceeded))
                    {
                        syncClientContainer.OnPosSettingsUpdated();
                        forceSyncAndCommands = true;
                    }
                    else
                        forceSyncAndCommands = false;

                    if (updateStatus.HasFlag(UpdateSettingsStatus.NewPosSettings))
                        posSettingsService.CleanOrders();

                    // Only recorded here; the reset itself is performed outside SyncObject.
                    resetDb = updateStatus.HasFlag(UpdateSettingsStatus.ResetDatabase);

                    if (updateStatus.HasFlag(UpdateSettingsStatus.MqSettingsChanged))
                    {
                        LogExtensions.WarnFormat(Log,
                            "MQ settings were changed (new mqProtocol:{0}, new mqHost: {1}, new mqPort:{2}, new mqLogin: {3}, new mqPassword: {4}).",
                            settings.MqProtocol, settings.MqHost, settings.MqPort, settings.MqLogin, Util.Mask(settings.MqPassword));
                        rabbitMqConnectionContainerFactory().ResetConnection();
                    }

                    if (updateStatus.HasFlag(UpdateSettingsStatus.NeedRestart))
                    {
                        Log.Warn("POS settings were changed so that restart is needed. Stopping service...");
                        OnPosRestartRequested();
                    }
                }

                if (resetDb && databaseCleaner != null)
                {
                    lock (databaseCleaner.SharedCleanDbLock)
                    {
                        // Saves the same settings again under the cleaner lock. A request that
                        // waited here finds the ResetDatabase flag cleared if an earlier request
                        // already reset the database.
                        UpdateSettingsStatus updateStatus = posSettingsService.UpdateSettings(settings);
                        if (!updateStatus.HasFlag(UpdateSettingsStatus.ResetDatabase)) // Пока ждали ресурса, его сбросил первый запрос.
                        {
                            Log.Debug("Database reset no longer required — already performed by concurrent request.");
                        }
                        else
                        { 
                            Log.Warn("Login or hostname was changed (new hostname: " + settings.MainServerHost + ", new login: " + settings.Login + "). Recreating database requested from Front.");

                            // Cooldown check. After a failure at 10:00:00, a request at 10:01:30
                            // gets a 409 stating 0 min 30 sec remain.
                            if (lastResetFailedAt.HasValue)
                            {
                                DateTime cooldownUntil = lastResetFailedAt.Value + ResetCooldown;
                                if (DateTime.Now < cooldownUntil)
                                {
                                    TimeSpan remaining = cooldownUntil - DateTime.Now;
                                    // Minutes and Seconds are components of the remaining span,
                                    // not totals.
                                    string cooldownMessage = string.Format(Resources.DatabaseResetCooldown, cooldownUntil.ToString("HH:mm:ss"), remaining.Minutes, remaining.Seconds);
                                    throw new ApiExceptionWithEndUserMessage(
                                        $"Database reset is on cooldown. Previous attempt failed. Retry after {cooldownUntil:HH:mm:ss} (in {remaining.Minutes} min {remaining.Seconds} sec).",
                                         HttpStatusCode.Conflict, cooldownMessage);
                                }
                            }

                            try
                            {
                                // После нескольких неудачных попыток бэкапа пробуем копирование файлов
                                DatabaseBackupMode mode = consecutiveBackupFailures >= MaxBackupFailuresBeforeManualIntervention
                                    ? DatabaseBackupMode.DatabaseFilesCopyForced
                                    : DatabaseBackupMode.RecreateOnFail;
                                if (mode == DatabaseBackupMode.DatabaseFilesCopyForced)
                                {
                                    Log.Warn($"Backup failed {consecutiveBackupFailures} times in a row. Trying to copy database files instead of BACKUP DATABASE.");
                                }
                                databaseCleaner.CleanDb(vendorSpecificFactory.GetDbInitializer(), mode);
                                // A successful clean clears both pieces of failure state.
                                lastResetFailedAt = null;
                                consecutiveBackupFailures = 0;
                            }
                            catch (InsufficientDiskSpaceException)
                            {
                                // Disk shortage clears the failure state so the cooldown doesn't
                                // block a retry after the disk is extended; the outer handler
                                // turns it into a 507 response.
                                lastResetFailedAt = null;
                                consecutiveBackupFailures = 0;
                                throw; // save DB, stop service, extend disk — retry settings change
                            }
                            catch (Exception)
                            {
                                // Failures 1 to 3 are rethrown and reach the generic outer catch.
                                // The 4th failure, which already ran in file-copy mode, either
                                // recreates without backup or throws a 409 asking for manual
                                // intervention.
                                lastResetFailedAt = DateTime.Now;
                                consecutiveBackupFailures++;
                                if (consecutiveBackupFailures > MaxBackupFailuresBeforeManualIntervention)
                                {
                                    if (posSettingsService.CanResetWithoutBackup())
                                    {
                                        Log.Warn($"Backup and file copy both failed {consecutiveBackupFailures} times. Last sync is fresh - resetting database without backup.");
                                        // If this call throws, the exception leaves the catch
                                        // block while the failure state stays set.
                                        databaseCleaner.CleanDb(vendorSpecificFactory.GetDbInitializer(), DatabaseBackupMode.RecreateWithoutBackup);
                                        lastResetFailedAt = null;
                                        consecutiveBackupFailures = 0;
                                    }
                                    else
                                    {
                                        string msgOperator = string.Format(Resources.DatabaseResetManualInterventionRequired, consecutiveBackupFailures);
                                        throw new ApiExceptionWithEndUserMessage(
                                                $"Database backup failed {consecutiveBackupFailures} times in a row. Manual intervention is required. " +
                                                $"Backup folder: {CommonConstants.GetAppDataLocation("midaRex")}.",
                                                HttpStatusCode.Conflict, msgOperator);
                                    }
                                }
                                else
                                    throw;
                            }
                            // Runs only when the reset path completed without throwing. The sync
                            // client is disposed and a synchronization runs inline before the
                            // method continues.
                            syncClientContainer.DisposeClient();
                            SyncService.Synchronize(false);
                        }
                    }
                }
                
                // The continuation has no options, so ForceSynchronize runs once the command task
                // finishes, whether it succeeded or faulted. The method does not wait for either.
                if (forceSyncAndCommands)
                    // ReSharper disable once MethodSupportsCancellation
                    ForceGetCommands().ContinueWith(_ => ForceSynchronize());
            }
            catch (ApiException)
            {
                // Rethrown unchanged so the broad catch below doesn't wrap these in a fault.
                throw;
            }
            catch (WrongPosSettingsException ex)
            {
                Log.Error("Update POS settings failed.", ex);
                // Invalid settings are reported to the caller as 409 Conflict with the original
                // message.
                throw new ApiException(ex.Message, HttpStatusCode.Conflict);
            }
            catch (InsufficientDiskSpaceException ex)
            {
                Log.Error("Update POS settings failed: not enough disk space for backup.", ex);
                string msgForFront = string.Format(Resources.InsufficientDiskSpaceForBackup,
                    SizeHelper.FormatBytes(ex.RequiredBytes), SizeHelper.FormatBytes(ex.AvailableBytes));
                // Formats the required and available byte counts for the end user and returns 507
                // Insufficient Storage.
                throw new ApiExceptionWithEndUserMessage(ex.Message, HttpStatusCode.InsufficientStorage, msgForFront);
            }
            catch (Exception ex)
            {
                Log.Error("Update POS settings failed.", ex);
                // Any other failure is wrapped in a FaultException that carries the original
                // exception, and its message becomes the fault reason.
                throw new FaultException<Exception>(ex, new FaultReason(ex.Message), new FaultCode("UpdateSettings"), "UpdateSettings");
            }
        }

        public PingResult Ping()
        {
            // Combines offline status read inside a database transaction with the in-memory server
            // state in one result.
            return GetSessionManager().CallTransacted(session =>
            {
            var offlineStatus = offlineStatusChecker.GetOfflineStatus(session);
            return new PingResult(offlineStatus.IsOffline, offlineStatus.LastExchangeDate, 
                offlineStatus.IsOfflineNotSupported, offlineStatus.NoExchangePeriod, offlineStatus.IsProblemProcessingRequest,
                posServerState.IsRabbitMqAvailable, posServerState.IsLastVersion, offlineStatus.IsPosSettingsAbsent,
                posServerState.SyncExchangeInfo.LastErrorExchangeMessage, posServerState.IsStandaloneMode);
            });
        }

        public Task ForceGetCommands()
        {
            // Returns the task so callers such as UpdateSettings can chain work after command
            // processing.
            return Task.Factory.StartLong(() =>
            {
                Log.Debug($"Force get server commands requested{TerminalIdForLog}.");
                serverCommandsService.ProcessServerCommands();
            });
        }

        public void ForceSynchronize()
        {
            // Fire-and-forget: the task is not returned, so callers cannot observe completion or
            // errors.
            Task.Factory.StartLong(() =>
            {
                Log.Debug($"Force synchronize requested{TerminalIdForLog}.");
                SyncService.Synchronize(false);
            });
        }

        /// <summary>
        /// Runs in the background, so callers are never told whether the reset worked. Exceptions
        /// are only logged.
        /// </summary>
        public void ResetDatabase()
        {
            Task.Factory.StartLong(() =>
            {
                try
                {
                    Log.Debug($"Force reset database requested {TerminalIdForLog}.");

                    if (databaseCleaner != null)
                    {
                        lock (databaseCleaner.SharedCleanDbLock)
                        {
                            // Passes both backup modes combined as flags, unlike UpdateSettings,
                            // which picks one mode from the failure count.
                            databaseCleaner.CleanDb(vendorSpecificFactory.GetDbInitializer(), DatabaseBackupMode.RecreateOnFail | DatabaseBackupMode.DatabaseFilesCopyForced);
                            syncClientContainer.DisposeClient();
                        }
                    }
                    SyncService.Synchronize(false);
                }
                catch (Exception ex)
                {
                    lock (databaseCleaner.SharedCleanDbLock)
                        lastResetFailedAt = DateTime.Now;
                    Log.Error($"Force reset database failed {TerminalIdForLog}.", ex);
                }
            });
        }

        /// <summary>
        /// With null settings, authentication is skipped and success is returned. The login match
        /// ignores case. The password is accepted if it equals either the stored password or its
        /// hash.
        /// </summary>
        public LoginPasswordCheckResult CheckLoginPassword(PosSettings posSettings, string login, string password)
        {
            if (posSettings == null)
            {
                Log.Warn("PosSettings singleton is not initialized, skipping authentication.");
                return new LoginPasswordCheckResult(true, "PosSettings singleton is not initialized, skipping authentication.");
            }
            if (!string.Equals(posSettings.Login, login, StringComparison.OrdinalIgnoreCase))
            {
                string msg = $"Incorrect login '{login}'. Actual login {posSettings.Login}.";
                Log.Warn(msg);
                return new LoginPasswordCheckResult(false, msg);
            }
            if (!string.Equals(posSettings.Password, password) && !string.Equals(PasswordHelper.GetPasswordHash(posSettings.Password), password))
            {
                // The log and returned message show only a masked form of the supplied password.
                string msg = $"Wrong password {Util.Mask(password)}.";
                Log.Warn(msg);
                return new LoginPasswordCheckResult(false, msg);
            }

            return new LoginPasswordCheckResult(true, null);
        }

        private static void CheckClientProtocol(QuarimexPosSettings settings)
        {
            // A terminal protocol equal to or lower than the POS's own value is accepted; only a
            // higher one is rejected.
            if (settings.ClientProtocol > CommonConstants.CurrentClientProtocol)
            {
                Log.Warn($"Client protocol version on terminal ({(int)settings.ClientProtocol}) is higher then on POS ({(int)CommonConstants.CurrentClientProtocol}).");

                throw new InvalidOperationException(Resources.PosClientProtocolVersionCantBeLower);
            }
        }

        /// <summary>
        /// Fills defaults in place on the incoming settings before they are saved. A blank host
        /// leaves port and protocol untouched, while a set host gets the default port if none was
        /// given and the default protocol if it is blank.
        /// </summary>
        private static void ApplyRabbitDefaultsIfNeed(QuarimexPosSettings posSettingsDto, string rabbitMqDefaultProtocol, int rabbitMqDefaultPort)
        {
            if (string.IsNullOrWhiteSpace(posSettingsDto.MqHost))
            {
                return;
            }

            if (posSettingsDto.MqPort == null)
            {
                posSettingsDto.MqPort = rabbitMqDefaultPort;
            }

            if (string.IsNullOrWhiteSpace(posSettingsDto.MqProtocol))
            {
                posSettingsDto.MqProtocol = rabbitMqDefaultProtocol;
            }
        }

        /// <summary>
        /// Virtual so derived classes can change how the restart request is raised; the
        /// null-conditional call does nothing when no handler is attached.
        /// </summary>
        protected virtual void OnPosRestartRequested()
        {
            PosRestartRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
