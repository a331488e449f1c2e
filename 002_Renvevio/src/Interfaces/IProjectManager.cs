/*
 * Holds an enumerable set of RenvevioProject entries and creates, adds, removes, reorders and
 * updates them. Startup steps are handed out as Func<Task> factories bound to an IServiceScope, so
 * the caller decides when each step runs and awaits it. The scheduler stop and shutdown factories
 * take only the scope; the others also take a project. The interface also covers local-db
 * processing and recovery, database query, reset and restore, and a setup account with password
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Renvevio.DomainModels;
using Renvevio.Options;

namespace Renvevio.Interfaces
{
    public interface IProjectManager : IEnumerable<RenvevioProject>
    {
        RenvevioProject Create(string name,int type, DbConnectionObject connection);
        RenvevioProject Remove(RenvevioProject project);
        void Move(RenvevioProject project, int index);
        void Add(RenvevioProject project);
        void Update(RenvevioProject project);

        Task TryProcessForLocalDb(IServiceScope scope, RenvevioProject project);
        Task TryRecoverForLocalDb(IServiceScope scope, RenvevioProject project);
        Task InspectAsync(IServiceScope scope, RenvevioProject project);

        void CheckStartupConflict(RenvevioProject project);
        Func<Task> CreateUpdateTaskFactory(IServiceScope scope, RenvevioProject project);
        Func<Task> CreateInitializeTaskFactory(IServiceScope scope, RenvevioProject project);
        Func<Task> CreatePostInitializeTaskFactory(IServiceScope scope, RenvevioProject project);
        Func<Task> CreateShedulerStartTaskFactory(IServiceScope scope, RenvevioProject project);
        Func<Task> CreateShedulerStopTaskFactory(IServiceScope scope);
        Func<Task> CreateShedulerShutdownTaskFactory(IServiceScope scope);
        Func<Task> CreateLoginCleanupTaskFactory(IServiceScope scope,RenvevioProject project);

        Task<object> QueryDatabaseAsync(IServiceProvider serviceProvider);

        Task<string> ResetDatabaseAsync(IServiceProvider serviceProvider);

        bool IsAccountSetup();
        /// <summary>
        /// Returns Task&lt;Exception&gt;, so a failure comes back as a value the caller has to
        /// check.
        /// </summary>
        Task<Exception> SetupAccount(IPasswordHasher passwordHasher,string account,string password);
        bool ValidateAccount(string account, string password);
        /// <summary>
        /// This overload receives the IPasswordHasher from the caller, while the two-argument form
        /// takes none.
        /// </summary>
        bool ValidateAccount(IPasswordHasher passwordHasher, string account, string password);
        Task<string> RestoreDatabaseAsync(IServiceProvider serviceProvider, BackUpObject backUpObject, RenvevioProject project);
    }
}
