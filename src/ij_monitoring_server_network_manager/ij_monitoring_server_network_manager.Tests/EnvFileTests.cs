/*
 * Tests EnvFile against the real .env beside the test binary, so every test reads and writes one
 * shared file. xUnit builds a fresh instance per test, so the constructor snapshots the file's
 * text and Dispose puts it back afterwards, letting a test delete or overwrite the file freely.
 */
using System;
using System.IO;
using Xunit;

namespace ij_monitoring_server_network_manager.Tests
{
    /// <summary>
    /// EnvFile のテスト（各テストは実行ファイルと同じフォルダーの .env を使い、終了時に元へ戻す）
    /// </summary>
    public class EnvFileTests : IDisposable
    {
        private readonly string _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env");
        private readonly string _original;

        public EnvFileTests()
        {
            // Null records that no file existed before the test, and Dispose then deletes whatever
            // the test left behind.
            _original = File.Exists(_filePath) ? File.ReadAllText(_filePath) : null;
        }

        public void Dispose()
        {
            if (_original == null)
            {
                File.Delete(_filePath);
            }
            else
            {
                File.WriteAllText(_filePath, _original);
            }
        }

        /// <summary>
        /// Relies on the shipped .env already sitting in the output folder; that file must hold
        /// sqlite and port 3000.
        /// </summary>
        [Fact]
        public void 出荷時の設定ファイルを読み込める()
        {
            EnvFile envFile = new EnvFile();

            Assert.True(envFile.ReadFile());
            Assert.Equal("sqlite", envFile.DatabaseEngine);
            Assert.Equal("3000", envFile.PortNumber);
        }

        [Fact]
        public void 保存した設定を読み込むと同じ値になる()
        {
            EnvFile saved = new EnvFile
            {
                PortNumber = "8080",
                DatabaseEngine = "postgres",
                HostName = "db.example",
                DatabasePortNumber = "5433",
                DatabaseName = "monitoring",
                DatabaseUserName = "ij",
                DatabasePassword = "p=ss"
            };
            Assert.True(saved.WriteFile());

            EnvFile loaded = new EnvFile();
            Assert.True(loaded.ReadFile());
            Assert.Equal("8080", loaded.PortNumber);
            Assert.Equal("postgres", loaded.DatabaseEngine);
            Assert.Equal("db.example", loaded.HostName);
            Assert.Equal("5433", loaded.DatabasePortNumber);
            Assert.Equal("monitoring", loaded.DatabaseName);
            Assert.Equal("ij", loaded.DatabaseUserName);
            // The password contains "=", so this checks that a value with an equals sign comes
            // back whole.
            Assert.Equal("p=ss", loaded.DatabasePassword);
            // DB_FILE is written even when the engine is postgres.
            Assert.Contains("DB_FILE=ij-monitoring.sqlite", File.ReadAllLines(_filePath));
        }

        [Fact]
        public void 設定ファイルがない場合は読み込みに失敗する()
        {
            File.Delete(_filePath);

            Assert.False(new EnvFile().ReadFile());
        }

        [Fact]
        public void 不明なDBエンジンはSQLiteとして読み込む()
        {
            // mysql is not a recognized engine; reading still succeeds, and the engine falls back
            // to sqlite.
            File.WriteAllText(_filePath, "PORT=3000\nDB_ENGINE=mysql\n");

            EnvFile envFile = new EnvFile();
            Assert.True(envFile.ReadFile());
            Assert.Equal("sqlite", envFile.DatabaseEngine);
        }
    }
}
