using System;
using System.Collections.Generic;
using System.IO;
using Elvavex.Helpers;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

// The tests change the current directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectsLib.Tests
{
    /// <summary>
    /// Loads the module as the host does, in a folder of its own that is the current directory,
    /// and keeps what the module logs.
    /// </summary>
    public abstract class HostTest : IDisposable, ILoggerProvider, ILogger
    {
        private readonly string previous = Directory.GetCurrentDirectory();
        protected readonly string Folder = Directory.CreateTempSubdirectory("projects-test").FullName;
        protected readonly ServiceProvider Provider;
        protected readonly List<string> Logged = new List<string>();

        protected HostTest()
        {
            Directory.SetCurrentDirectory(this.Folder);
            var services = new ServiceCollection();
            services.AddLogging(b => b.AddProvider(this));
            services.AddProjecsLibContents();
            services.AddProjecsLib();
            this.Provider = services.BuildServiceProvider();
            Elvavex.Environment.ServiceProvider = this.Provider;
        }

        public void Dispose()
        {
            this.Provider.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.SetCurrentDirectory(this.previous);
            Directory.Delete(this.Folder, true);
        }

        ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

        IDisposable ILogger.BeginScope<TState>(TState state) => null;

        bool ILogger.IsEnabled(LogLevel logLevel) => true;

        void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (this.Logged)
                this.Logged.Add(formatter(state, exception));
        }
    }
}
