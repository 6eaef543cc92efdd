using System;
using System.Collections.Generic;
using System.Configuration;
using data.sql.v1.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace domain.files.Tests
{
    /// <summary>
    /// Database and configuration helpers shared by all test classes, which must run one at a time.
    /// </summary>
    static class Support
    {
        // Seeds the database of the settings' default server; a failed statement fails the test.
        public static List<Dictionary<string, object>> Sql(string sql)
        {
            var response = new DataSQL(new DataConfig.Server()).RunQuery(sql);
            Assert.Empty(response.Errors);
            return response.result.rows;
        }

        // Changes an appSetting through System.Configuration, as a caller's configuration would; disposing restores it.
        public static IDisposable Setting(string key, string value)
        {
            var old = ConfigurationManager.AppSettings[key];
            Save(key, value);
            return new Restore(() => Save(key, old));
        }

        static void Save(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist in the config file, because the indexer returns null for
            // a missing key.
            config.AppSettings.Settings[key].Value = value;
            config.Save();
            // Without the refresh, AppSettings keeps serving the cached value.
            ConfigurationManager.RefreshSection("appSettings");
        }

        class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }
}
