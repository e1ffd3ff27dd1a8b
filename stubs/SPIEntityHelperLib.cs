// Stand-in for the maker's SPIEntityHelperLib, not in this repository: only the members MftDbLib calls.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LandaRia;

namespace SPIEntityHelperLib
{
    /// <summary>
    /// Runs Entity Framework queries, saves and SQL commands, logging each with its label or its
    /// caller's stack frame. The provider connection string arguments are not needed: the work
    /// runs on the context's own connection.
    /// </summary>
    public static class EntityHelper
    {
        private static SPIBase s_cls;

        /// <summary>Sets the SPIBase whose log records the calls.</summary>
        public static void SetSPICommon(SPIBase cls)
        {
            s_cls = cls;
        }

        public static T ExecuteLinqQuery<T>(Func<T> query, string label)
        {
            return Run(label, query);
        }

        public static int SaveChanges(DbContext ctx, string providerConnectionString, string callerStackFrame)
        {
            return Run("SaveChanges from " + callerStackFrame, ctx.SaveChanges);
        }

        public static Task<int> SaveChangesAsync(DbContext ctx, string providerConnectionString, string callerStackFrame)
        {
            return RunAsync("SaveChangesAsync from " + callerStackFrame, ctx.SaveChangesAsync);
        }

        public static int ExecuteSqlCommand(DbContext ctx, string sql, string providerConnectionString, string callerStackFrame, params object[] parameters)
        {
            return Run($"ExecuteSqlCommand from {callerStackFrame}: {sql}", () => ctx.Database.ExecuteSqlCommand(sql, parameters));
        }

        public static Task<int> ExecuteSqlCommandAsync(DbContext ctx, string sql, string providerConnectionString, string callerStackFrame, params object[] parameters)
        {
            return RunAsync($"ExecuteSqlCommandAsync from {callerStackFrame}: {sql}", () => ctx.Database.ExecuteSqlCommandAsync(sql, parameters));
        }

        public static List<T> SqlQuery<T>(DbContext ctx, string sql, string providerConnectionString, params object[] parameters)
        {
            return Run("SqlQuery: " + sql, () => ctx.Database.SqlQuery<T>(sql, parameters).ToList());
        }

        public static Task<List<T>> SqlQueryAsync<T>(DbContext ctx, string sql, string providerConnectionString, params object[] parameters)
        {
            return RunAsync("SqlQueryAsync: " + sql, () => ctx.Database.SqlQuery<T>(sql, parameters).ToListAsync());
        }

        private static T Run<T>(string label, Func<T> work)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                T ret = work();
                Log(label, sw, null);
                return ret;
            }
            catch (Exception ex)
            {
                Log(label, sw, ex);
                throw;
            }
        }

        private static async Task<T> RunAsync<T>(string label, Func<Task<T>> work)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                T ret = await work().ConfigureAwait(false);
                Log(label, sw, null);
                return ret;
            }
            catch (Exception ex)
            {
                Log(label, sw, ex);
                throw;
            }
        }

        private static void Log(string label, Stopwatch sw, Exception ex)
        {
            if (s_cls != null && s_cls.cSPILog.LogIsActive)
            {
                s_cls.cSPILog.InsertMsg(ex == null ? $"{label}, Duration={SPIBase.FormatDuration(sw.Elapsed)}" : $"{label} failed after {SPIBase.FormatDuration(sw.Elapsed)}: {SPIException.SPI_ExceptionMessage(ex)}", false, true);
            }
        }
    }

    /// <summary>
    /// Entity Framework configuration: SQL Server connections retry transient failures
    /// (SqlAzureExecutionStrategy), unless SuspendExecutionStrategy is set, which user-started
    /// transactions need.
    /// </summary>
    public class SPIEntityConfiguration : DbConfiguration
    {
        public static bool SuspendExecutionStrategy { get; set; }

        public SPIEntityConfiguration()
        {
            SetExecutionStrategy("System.Data.SqlClient", () => SuspendExecutionStrategy ? (IDbExecutionStrategy)new DefaultExecutionStrategy() : new SqlAzureExecutionStrategy());
        }
    }
}
