// Stand-in for the maker's shared library braratroNet.Common: only the members this program calls.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using log4net;
using NHibernate;

namespace braratroNet.Common
{
    public static class Util
    {
        public static string Mask(string value) => string.IsNullOrEmpty(value) ? value : new string('*', value.Length);
    }

    public static class SizeHelper
    {
        public static string FormatBytes(long bytes) => $"{bytes / 1048576.0:0.##} MB";
    }

    public static class PasswordHelper
    {
        public static string GetPasswordHash(string password) =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));
    }

    public static class TaskFactoryExtensions
    {
        public static Task StartLong(this TaskFactory factory, Action action) => factory.StartNew(action, TaskCreationOptions.LongRunning);
    }
}

namespace braratroNet.Common.Logging
{
    public static class LogExtensions
    {
        public static void WarnFormat(this ILog log, string format, params object[] args) => log.Warn(string.Format(format, args));
    }
}

namespace braratroNet.Common.Enums
{
    [Flags]
    public enum DatabaseBackupMode
    {
        RecreateOnFail = 1,
        DatabaseFilesCopyForced = 2,
        RecreateWithoutBackup = 4
    }
}

namespace braratroNet.Common.Exceptions
{
    public class ApiException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public ApiException(string message, HttpStatusCode statusCode) : base(message) => StatusCode = statusCode;
    }

    public class ApiExceptionWithEndUserMessage : ApiException
    {
        public string EndUserMessage { get; }

        public ApiExceptionWithEndUserMessage(string message, HttpStatusCode statusCode, string endUserMessage)
            : base(message, statusCode) => EndUserMessage = endUserMessage;
    }

    public class InsufficientDiskSpaceException : Exception
    {
        public long RequiredBytes { get; }
        public long AvailableBytes { get; }

        public InsufficientDiskSpaceException(long requiredBytes, long availableBytes)
            : base($"Not enough disk space: {requiredBytes} bytes needed, {availableBytes} free.")
        {
            RequiredBytes = requiredBytes;
            AvailableBytes = availableBytes;
        }
    }
}

namespace braratroNet.Common.Domain.DAL
{
    public interface ISessionManager
    {
        T CallTransacted<T>(Func<ISession, T> func);
    }

    public class SessionManager : ISessionManager
    {
        private readonly ISessionFactory sessionFactory;

        public SessionManager(ISessionFactory sessionFactory) => this.sessionFactory = sessionFactory;

        public T CallTransacted<T>(Func<ISession, T> func)
        {
            using (ISession session = sessionFactory.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                T result = func(session);
                transaction.Commit();
                return result;
            }
        }
    }
}
