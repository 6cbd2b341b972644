/*
 * Loads and saves the server's key=value settings file, .env, in the application's base directory,
 * mapping seven known keys to string properties. ReadFile fills the properties from the file and
 * forces the engine to either postgres or sqlite. WriteFile overwrites the file with all seven
 * keys plus a fixed DB_FILE line. A caller edits the properties between the two calls, and both
 * methods report failure as false rather than throwing.
 */
using System;
using System.IO;

namespace ij_monitoring_server_network_manager
{
    public class EnvFile
    {
        /// <summary>
        /// Every property starts empty and keeps its value when ReadFile finds no matching key, so
        /// a reused instance can carry values from an earlier read or edit.
        /// </summary>
        public string PortNumber { get; set; } = string.Empty;
        public string DatabaseEngine { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string DatabasePortNumber { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public string DatabaseUserName { get; set; } = string.Empty;
        public string DatabasePassword { get; set; } = string.Empty;

        private const string PortNumberKey = "PORT";
        private const string DatabaseEngineKey = "DB_ENGINE";
        private const string HostNameKey = "DB_HOST";
        private const string DatabasePortNumberKey = "DB_PORT";
        private const string DatabaseNameKey = "DB_NAME";
        private const string DatabaseUserNameKey = "DB_USER";
        private const string DatabasePasswordKey = "DB_PASS";

        /// <summary>
        /// Resolved against the application's base directory, not the current working directory, so
        /// the file sits beside the executable.
        /// </summary>
        private string _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env");

        public bool ReadFile()
        {
            try
            {
                // A missing file is a failure, not an empty configuration; no properties change.
                if (!File.Exists(_filePath)) { return false; }

                foreach (string line in File.ReadAllLines(_filePath))
                {
                    // Splitting into at most two parts keeps later separators in the value:
                    // "DB_NAME = a=b" gives key "DB_NAME" and value "a=b" after trimming. Lines
                    // with no separator yield one part and are skipped, unknown keys fall through
                    // the switch, and a repeated key leaves its last value.
                    string[] split = line.Split(new char[] { '=', '\u0001' }, 2);
                    if (split.Length == 2)
                    {
                        switch (split[0].Trim())
                        {
                            case PortNumberKey:
                                PortNumber = split[1].Trim();
                                break;
                            case DatabaseEngineKey:
                                DatabaseEngine = split[1].Trim();
                                break;
                            case HostNameKey:
                                HostName = split[1].Trim();
                                break;
                            case DatabasePortNumberKey:
                                DatabasePortNumber = split[1].Trim();
                                break;
                            case DatabaseNameKey:
                                DatabaseName = split[1].Trim();
                                break;
                            case DatabaseUserNameKey:
                                DatabaseUserName = split[1].Trim();
                                break;
                            case DatabasePasswordKey:
                                DatabasePassword = split[1].Trim();
                                break;
                        }
                    }
                }

                // Any other engine value, including empty when DB_ENGINE is absent, becomes
                // sqlite, so after a successful read callers only see those two strings.
                if ((DatabaseEngine != "postgres") && (DatabaseEngine != "sqlite"))
                {
                    DatabaseEngine = "sqlite";
                }
            }
            catch
            {
                // An I/O error ends the read here; properties set from earlier lines keep their
                // new values.
                return false;
            }

            return true;
        }

        public bool WriteFile()
        {
            try
            {
                // ファイルが存在しない場合は新規作成
                if (!File.Exists(_filePath))
                {
                    File.Create(_filePath).Close();
                }

                using (StreamWriter writer = new StreamWriter(_filePath))
                {
                    writer.WriteLine(PortNumberKey + "=" + PortNumber);
                    writer.WriteLine(DatabaseEngineKey + "=" + DatabaseEngine);
                    writer.WriteLine(HostNameKey + "=" + HostName);
                    writer.WriteLine(DatabasePortNumberKey + "=" + DatabasePortNumber);
                    writer.WriteLine(DatabaseNameKey + "=" + DatabaseName);
                    writer.WriteLine(DatabaseUserNameKey + "=" + DatabaseUserName);
                    writer.WriteLine(DatabasePasswordKey + "=" + DatabasePassword);
                    // Written on every save but not recognised by ReadFile, so it is rewritten
                    // with the same fixed value each time.
                    writer.WriteLine("DB_FILE=ij-monitoring.sqlite");
                }

                // 書き込みが完全に終了するのを待つ
                System.Threading.Thread.Sleep(100);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
