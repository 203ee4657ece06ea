/*
 * Stores issue notifications in a single SQLite table and exposes them through one process-wide
 * instance. A caller gets the instance with GetInstance and must call Initialize with a file path.
 * Initialize builds the connection string, creates or upgrades the Issues table, trims the file if
 * it is over its size cap, and then releases every method waiting on the shared signal. Each
 * public method opens its own short-lived connection, most of them on a thread-pool task. When
 * initialization has not succeeded or SQLite reports an error, they return an empty, null, false
 * or zero result instead of throwing. Rows read back become IssueInformation objects through one
 * shared mapper, and each insert first runs a size check that deletes the oldest rows once the
 * file passes 10 MiB.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelleDex.ContractHandlers;
using Evritra.VantageService.Utilities.LogUtil;
using WidgetShared;

namespace VelleDex.Database
{
    /// <summary>
    /// Keeps no per-call state beyond the path and connection string set by Initialize, so after
    /// initialization every method works against the same database file.
    /// </summary>
    public class IssueRepository
    {

        /// <summary>
        /// Guards both lazy creation of the singleton and the whole body of Initialize, so two
        /// concurrent Initialize calls run one after the other.
        /// </summary>
        private static readonly object _lockObject = new object();

        // Thread-safe singleton instance
        private static volatile IssueRepository _instance;

        /// <summary>
        /// Starts unset and is set only at the end of a successful Initialize. Nothing resets it,
        /// so once set every later wait returns at once; before that, methods wait on it for at
        /// most 3000 ms.
        /// </summary>
        private static readonly ManualResetEventSlim InitializationCompletedSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Checked by every data method before it touches the database. It stays false if
        /// Initialize failed, so those methods return their empty result after the wait times out.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// The column-name constants double as parameter names in AddIssueAsync and as column keys
        /// in MapDataReaderToIssue. The SQL text spells the names out separately, so renaming a
        /// constant does not rename the column.
        /// </summary>
        private const string TABLE_NAME = "Issues";
        private const string COL_NOTIFICATION_ID = "NotificationId";
        private const string COL_ISSUE_ID = "IssueId";
        private const string COL_DEVICE_TYPE = "DeviceType";
        private const string COL_SEVERITY = "Severity";
        private const string COL_ISSUE_DATA = "IssueData";
        private const string COL_CREATED_TIME = "CreatedTime";
        private const string COL_UPDATED_TIME = "UpdatedTime";
        private const string COL_STATUS = "Status";
        private const string COL_USER_CHOICE = "UserChoice";
        private const string COL_FIX_START_TIME = "FixStartTime";
        private const string COL_RESERVE = "Reserve";
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes; trimming starts only when the file is strictly
        /// larger than this.
        /// </summary>
        private const long MAX_DATABASE_SIZE_BYTES = 10L * 1024 * 1024;
        /// <summary>
        /// Caps the delete-and-VACUUM passes in one size check. Each pass removes a fifth of the
        /// rows, so five passes starting from 1,000 rows leave 800, 640, 512, 410 and then 328.
        /// </summary>
        private const int DB_TRIM_MAX_ITERATIONS = 5;

        /// <summary>
        /// Empty until Initialize runs; both size checks return early while it is empty or names a
        /// file that does not exist.
        /// </summary>
        private string _databasePath = string.Empty;
        /// <summary>
        /// Set by Initialize; every connection in this class is opened from this string.
        /// </summary>
        private string _connectionString = string.Empty;

        // Private constructor to prevent instantiation
        private IssueRepository()
        {
        }

        /// <summary>
        /// Gets the singleton instance of IssueRepository in a thread-safe manner.
        /// </summary>
        /// <returns>The singleton IssueRepository instance.</returns>
        public static IssueRepository GetInstance()
        {
            // The first check without the lock keeps the common path lock-free once the instance
            // exists, and the volatile field makes the assigned instance visible to other threads.
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    // The second check inside the lock stops two threads that both saw null from
                    // each creating an instance.
                    if (_instance == null)
                    {
                        _instance = new IssueRepository();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Initialize the repository with database path
        /// </summary>
        public void Initialize(string databasePath, bool createdb = true)
        {
            // Taking the same lock as GetInstance serializes Initialize with itself and with
            // first-time instance creation.
            lock (_lockObject)
            {
                try
                {
                    _databasePath = databasePath;
                    // When databasePath has no directory part, dir is null or empty and no
                    // directory is created.
                    string dir = Path.GetDirectoryName(databasePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        LogUtil.Logger.Info($"Database directory does not exist: {dir}");
                        // With createdb false a missing directory is only logged. The later size
                        // check then finds no file and does nothing, and initialization still
                        // counts as successful.
                        if (createdb)
                        {
                            Directory.CreateDirectory(dir);
                            LogUtil.Logger.Info($"Created database directory: {dir}");
                        }
                    }

                    // No connection is opened here; the string is only stored for the methods
                    // below.
                    _connectionString = $"Data Source={databasePath};Version=3;";
                    if (createdb)
                    {
                        // Table creation or upgrade runs first, then the file is trimmed if it is
                        // already larger than the cap.
                        CreateDatabaseIfNotExists();
                    }
                    EnsureDatabaseSizeWithinLimit();
                    // Both helpers catch and log their own errors. Only failures outside them,
                    // such as an invalid path or a failed directory creation, reach the catch
                    // below, and those leave the flag and the signal unset.
                    _isInitialized = true;
                    InitializationCompletedSignal.Set();
                    LogUtil.Logger.Info($"IssueRepository initialized with database: {databasePath}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error initializing IssueRepository: {ex.Message}");
                }
            }
        }

        private bool CheckIfColumnExists(SQLiteConnection conn, string columnName)
        {
            string sql = $"PRAGMA table_info({TABLE_NAME});";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string column = reader["name"].ToString();
                    if (column.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Create database and table if they don't exist
        /// </summary>
        private void CreateDatabaseIfNotExists()
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    // If NotificationId is present, the table is taken to exist already. The
                    // upgrade path then adds any later columns and returns without running CREATE
                    // TABLE or the index statements.
                    if (CheckIfColumnExists(conn, COL_NOTIFICATION_ID))
                    {

                        // FixStartTime is added without a default, so rows that existed before the
                        // upgrade read back NULL and the mapper gives them their CreatedTime.
                        if (!CheckIfColumnExists(conn, COL_FIX_START_TIME))
                        {
                            string alterSql = @"ALTER TABLE Issues ADD COLUMN FixStartTime DATETIME;";
                            using (SQLiteCommand cmd = new SQLiteCommand(alterSql, conn))
                            {
                                cmd.ExecuteNonQuery();
                                LogUtil.Logger.Info("Column FixStartTime added to Issues table");
                            }
                        }

                        if (!CheckIfColumnExists(conn, COL_RESERVE))
                        {
                            // Reserve gets DEFAULT '' when added by ALTER TABLE, while CREATE
                            // TABLE below declares it with no default; no method in this class
                            // writes or reads it.
                            string alterSql = @"ALTER TABLE Issues ADD COLUMN Reserve TEXT DEFAULT '';";
                            using (SQLiteCommand cmd = new SQLiteCommand(alterSql, conn))
                            {
                                cmd.ExecuteNonQuery();
                                LogUtil.Logger.Info("Column Reserve added to Issues table");
                            }
                        }

                        conn.Close();
                        return;
                    }
                    
                    LogUtil.Logger.Info("Database connection established");

                    // The UNIQUE constraint on NotificationId is what AddIssueAsync relies on to
                    // reject duplicates. Status defaults to 0, the same value new rows are
                    // inserted with.
                    string createTableSql = @"
                        CREATE TABLE IF NOT EXISTS Issues (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                            NotificationId TEXT NOT NULL UNIQUE,
                            IssueId TEXT NOT NULL,
                            DeviceType TEXT,
                            Severity TEXT,
                            IssueData TEXT,
                            CreatedTime DATETIME NOT NULL,
                            UpdatedTime DATETIME,
                            Status INTEGER NOT NULL DEFAULT 0,
                            UserChoice TEXT,
                            FixStartTime DATETIME,
                            Reserve TEXT
                        );";

                    using (SQLiteCommand cmd = new SQLiteCommand(createTableSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Table Issues created or verified");
                    }

                    // Create index on NotificationId for faster lookups
                    string createIndexSql = "CREATE UNIQUE INDEX IF NOT EXISTS idx_NotificationId ON Issues(NotificationId);";
                    using (SQLiteCommand cmd = new SQLiteCommand(createIndexSql, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Unique index created for NotificationId");
                    }

                    // Create index on IssueId for faster queries
                    string createIndexSql2 = "CREATE INDEX IF NOT EXISTS idx_IssueId ON Issues(IssueId);";
                    using (SQLiteCommand cmd = new SQLiteCommand(createIndexSql2, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Index created for faster queries on IssueId");
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so Initialize still marks the repository initialized;
                // later queries then hit the same failure and return their empty results.
                LogUtil.Logger.Error($"Error creating database: {ex.Message}");
            }
        }

        /// <summary>
        /// Add a new issue asynchronously
        /// </summary>
        public async Task<string> AddIssueAsync(IssueInformation issue)
        {
            // The lambda is async but awaits nothing, so the whole insert runs synchronously on a
            // thread-pool thread.
            return await Task.Run(async () =>
            {
                // Waits up to 3000 ms for Initialize. The wait's result is not used; the flag is
                // checked again instead, so a timeout and a failed initialization both return
                // null.
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return null;
                    }
                }
                if (issue == null)
                {
                    LogUtil.Logger.Error("Issue is null");
                    return null;
                }

                try
                {
                    // Each call opens and disposes its own connection, so concurrent calls on
                    // different threads share no connection state.
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        // The size check runs on the same open connection before each insert. When
                        // the file is over 10 MiB, an insert can first delete the oldest fifth of
                        // the rows and VACUUM.
                        EnsureDatabaseSizeWithinLimit(conn);
                        // Generate NotificationId if not provided
                        string notificationId = issue.NotificationId ?? Guid.NewGuid().ToString();

                            // FixStartTime and Reserve are left NULL. The trailing SELECT returns
                            // the new rowid, but only the row count from ExecuteNonQuery is used.
                            string insertSql = @"
                            INSERT INTO Issues (
                                NotificationId, IssueId, DeviceType, Severity, IssueData,
                                CreatedTime, UpdatedTime, Status, UserChoice
                            ) VALUES (
                                @NotificationId, @IssueId, @DeviceType,
                                @Severity, @IssueData,
                                @CreatedTime, @UpdatedTime, @Status, @UserChoice
                            );
                            SELECT last_insert_rowid() AS Id;";

                            using (var insertCmd = new SQLiteCommand(insertSql, conn))
                            {
                                // Severity and IssueData are stored as empty strings when null;
                                // the other fields are bound exactly as given.
                                insertCmd.Parameters.AddWithValue(COL_NOTIFICATION_ID, notificationId);
                                insertCmd.Parameters.AddWithValue(COL_ISSUE_ID, issue.IssueId);
                                insertCmd.Parameters.AddWithValue(COL_DEVICE_TYPE, issue.DeviceType);
                                insertCmd.Parameters.AddWithValue(COL_SEVERITY, issue.Severity ?? string.Empty);
                                insertCmd.Parameters.AddWithValue(COL_ISSUE_DATA, issue.IssueData??string.Empty);
                                insertCmd.Parameters.AddWithValue(COL_CREATED_TIME, issue.CreatedTime);
                                // UpdatedTime starts equal to CreatedTime, and
                                // UpdateIssueStatusAsync later overwrites it with the current
                                // time.
                                insertCmd.Parameters.AddWithValue(COL_UPDATED_TIME, issue.CreatedTime);
                                insertCmd.Parameters.AddWithValue(COL_STATUS, 0);
                                insertCmd.Parameters.AddWithValue(COL_USER_CHOICE, issue.UserChoice);

                                int rowsAffected = insertCmd.ExecuteNonQuery();
                                // A positive count returns the stored or generated NotificationId,
                                // so a caller that passed null learns the GUID assigned here.
                                if (rowsAffected > 0)
                                {
                                    LogUtil.Logger.Info($"Issue {issue.IssueId} (NotificationId: {notificationId}) added to database");
                                    return notificationId;
                                }
                            }
                        

                        conn.Close();
                    }
                }
                catch (SQLiteException sqlEx)
                when (sqlEx.Message.Contains("UNIQUE constraint failed"))
                {
                    LogUtil.Logger.Error($"NotificationId {issue.NotificationId} already exists - unique constraint violation");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error adding issue: {ex.Message}");
                }

                return null;
            });
        }

        /// <summary>
        /// Opens a connection of its own for use during Initialize, where no connection exists yet;
        /// the overload below does the actual work.
        /// </summary>
        private void EnsureDatabaseSizeWithinLimit()
        {
            if (string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
            {
                return;
            }

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    EnsureDatabaseSizeWithinLimit(conn);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error checking database size: {ex.Message}");
            }
        }

        /// <summary>
        /// Measures the file on disk and, while it exceeds the cap, deletes the oldest rows by
        /// CreatedTime and runs VACUUM. It stops after five passes, when the table is empty, or
        /// when a delete removes nothing.
        /// </summary>
        private void EnsureDatabaseSizeWithinLimit(SQLiteConnection conn)
        {
            if (string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
            {
                return;
            }

            try
            {
                long fileSize = new FileInfo(_databasePath).Length;
                if (fileSize <= MAX_DATABASE_SIZE_BYTES)
                {
                    return;
                }

                LogUtil.Logger.Warn(
                    $"Database size {fileSize} bytes exceeds {MAX_DATABASE_SIZE_BYTES} bytes. Trimming old data.");

                for (int attempt = 0; attempt < DB_TRIM_MAX_ITERATIONS; attempt++)
                {
                    // The size is re-read on each pass because VACUUM rewrites the file; deleting
                    // rows alone leaves the freed pages inside the file.
                    fileSize = new FileInfo(_databasePath).Length;
                    if (fileSize <= MAX_DATABASE_SIZE_BYTES)
                    {
                        break;
                    }

                    // GetTotalCount returns 0 on an error as well as on an empty table, so a
                    // failed count also ends the loop.
                    int totalCount = GetTotalCount(conn);
                    if (totalCount <= 0)
                    {
                        break;
                    }

                    // Deletes a fifth of the rows, at least one: 1,000 rows gives 200, while 4
                    // rows gives 4 / 5 = 0, raised to 1.
                    int deleteCount = Math.Max(1, totalCount / 5);
                    // Rows that share a CreatedTime are removed in no defined order.
                    string deleteSql = @"
                        DELETE FROM Issues
                        WHERE Id IN (
                            SELECT Id FROM Issues
                            ORDER BY CreatedTime ASC
                            LIMIT @deleteCount
                        );";

                    using (SQLiteCommand deleteCmd = new SQLiteCommand(deleteSql, conn))
                    {
                        deleteCmd.Parameters.AddWithValue("@deleteCount", deleteCount);
                        int rowsAffected = deleteCmd.ExecuteNonQuery();
                        LogUtil.Logger.Info($"Deleted {rowsAffected} old issues to reduce database size.");
                        if (rowsAffected == 0)
                        {
                            break;
                        }
                    }

                    // VACUUM rebuilds the file so that the next pass sees the reduced size.
                    using (SQLiteCommand vacuumCmd = new SQLiteCommand("VACUUM;", conn))
                    {
                        vacuumCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error ends trimming for this call and is only logged, so the insert that
                // triggered the check goes ahead.
                LogUtil.Logger.Error($"Error trimming database: {ex.Message}");
            }
        }

        /// <summary>
        /// Update issue status asynchronously
        /// </summary>
        public async Task<bool> UpdateIssueStatusAsync(string notificationId, IssueStatus newStatus, string userChoice = null)
        {
            // Waits for initialization like the other methods. Returns false on timeout, on failed
            // initialization, when no row matches, or on any exception.
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }

                LogUtil.Logger.Info($"Start UpdateIssueStatus notificationId:{notificationId}, newStatus:{newStatus}, userChoice:{userChoice}");
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        // The statement is built only from fixed fragments; all values are bound
                        // as parameters.
                        string updateSql = @"
                            UPDATE Issues
                            SET Status = @Status, UpdatedTime = @UpdatedTime";

                        // A null or empty userChoice leaves the stored UserChoice untouched, and
                        // only Status and UpdatedTime change.
                        if (!string.IsNullOrEmpty(userChoice))
                        {
                            updateSql += ", UserChoice = @UserChoice";
                            // Choosing "fix_request" also stamps FixStartTime with DateTime.Now.
                            // The matching parameter is added below under the same condition,
                            // since a fragment without its bound parameter would leave the
                            // statement incomplete.
                            if (userChoice.CompareTo("fix_request") == 0)
                            {
                                updateSql += ", FixStartTime = @FixStartTime";
                            }
                        }

                        updateSql += " WHERE NotificationId = @NotificationId;";

                        using (var cmd = new SQLiteCommand(updateSql, conn))
                        {
                            cmd.Parameters.AddWithValue("@Status", (int)newStatus);
                            // Local time from DateTime.Now, taken separately from the FixStartTime
                            // value below.
                            cmd.Parameters.AddWithValue("@UpdatedTime", DateTime.Now);

                            if (!string.IsNullOrEmpty(userChoice))
                            {
                                cmd.Parameters.AddWithValue("@UserChoice", userChoice);
                                // This check must stay in step with the one that appended the
                                // FixStartTime fragment above.
                                if (userChoice == "fix_request")
                                {
                                    cmd.Parameters.AddWithValue("@FixStartTime", DateTime.Now);
                                }
                            }
                            

                            cmd.Parameters.AddWithValue("@NotificationId", notificationId);

                            int rowsAffected = cmd.ExecuteNonQuery();
                            // NotificationId is unique, so the count is 0 or 1; 0 means no row has
                            // that id.
                            if (rowsAffected > 0)
                            {
                                LogUtil.Logger.Info($"Issue {notificationId} status updated to {newStatus}");

                                conn.Close();
                                return true;
                            }
                                

                            LogUtil.Logger.Warn($"Issue {notificationId} not found for update");

                            conn.Close();
                            return false;
                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error updating issue status: {ex.Message}");
                }
                return false;
            });
        }
        
        

        /// <summary>
        /// Check whether an issue exists by NotificationId asynchronously
        /// </summary>
        public Task<bool> IssueExistsAsync(string notificationId)
        {
            // Counts rows with the given NotificationId; with the unique column, the count is 0 or
            // 1.
            return Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }
                try
                {
                    using(var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        string sql =
                            "SELECT COUNT(*) FROM Issues WHERE NotificationId = @NotificationId;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue(
                                "@NotificationId",
                                notificationId);
                            // COUNT(*) is converted to a 64-bit value before comparing, so the
                            // check does not depend on the boxed numeric type.
                            object result = cmd.ExecuteScalar();
                            if (result == null || result == DBNull.Value)
                            {
                                return false;
                            }
                            long longCount = Convert.ToInt64(result);
                            return longCount > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(
                        $"Error checking issue existence: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Get issue by NotificationId asynchronously
        /// </summary>
        public async Task<IssueInformation> GetIssueAsync(string notificationId)
        {
            // Returns null when the id is not found, when initialization failed, or on an error,
            // so callers cannot tell these cases apart from the result.
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return null;
                    }
                }
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        string sql = @"
                            SELECT * FROM Issues
                            WHERE NotificationId = @NotificationId;";

                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@NotificationId", notificationId);

                            using (var reader = cmd.ExecuteReader())
                            {
                                // Only the first row is read; the unique NotificationId allows at
                                // most one.
                                if (reader.Read())
                                {
                                    return MapDataReaderToIssue(reader);
                                }
                            }
                        }

                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error getting issue: {ex.Message}");
                }
                return null;
            });
        }

        /// <summary>
        /// Get issues by status asynchronously
        /// </summary>
        public async Task<List<IssueInformation>> GetIssuesByStatusAsync(IssueStatus status)
        {
            // Returns rows with the given numeric status, newest CreatedTime first. On an error
            // the list keeps any rows read before it failed.
            return await Task.Run(() =>
            {
                var issues = new List<IssueInformation>();
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return issues;
                    }
                }
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        string sql = @"
                            SELECT * FROM Issues
                            WHERE Status = @Status
                            ORDER BY CreatedTime DESC;";

                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            // The enum is compared as its integer value, the same form
                            // UpdateIssueStatusAsync writes.
                            cmd.Parameters.AddWithValue("@Status", (int)status);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    issues.Add(MapDataReaderToIssue(reader));
                                }
                            }
                        }

                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error getting issues by status: {ex.Message}");
                }

                return issues;
            });
        }

        /// <summary>
        /// Get unresolved issues (Pending, Required For Fix) asynchronously
        /// </summary>
        public async Task<List<IssueInformation>> GetUnresolvedIssuesAsync()
        {
            // Status values 0 through 3 are hard-coded in the SQL as unresolved, so a new status
            // value is not included unless this list changes.
            var result = await Task.Run(() =>
            {
                var issues = new List<IssueInformation>();
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return issues;
                    }
                }
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        string sql = @"
                            SELECT * FROM Issues
                            WHERE Status IN (0, 1, 2, 3)
                            ORDER BY CreatedTime DESC;";

                        using (var cmd = new SQLiteCommand(sql, conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                issues.Add(MapDataReaderToIssue(reader));
                            }
                        }

                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error getting unresolved issues: {ex.Message}");
                }
                return issues;
            });
            return result;

        }

        /// <summary>
        /// Map SQLite data reader to IssueInformation
        /// </summary>
        private IssueInformation MapDataReaderToIssue(SQLiteDataReader reader)
        {
            // NULL text columns read as empty strings, since DBNull converts to an empty string.
            // Dates are parsed back from their string form and become DateTime.MinValue when they
            // cannot be parsed.
            var issue = new IssueInformation
            {
                NotificationId = reader[COL_NOTIFICATION_ID]?.ToString() ?? string.Empty,
                IssueId = reader[COL_ISSUE_ID]?.ToString() ?? string.Empty,
                IssueData = reader[COL_ISSUE_DATA]?.ToString() ?? string.Empty,
                Severity = reader[COL_SEVERITY]?.ToString() ?? string.Empty,
                DeviceType = reader[COL_DEVICE_TYPE]?.ToString() ?? string.Empty,
                
                CreatedTime = DateTime.TryParse(reader[COL_CREATED_TIME]?.ToString(), out DateTime ct)
                    ? ct
                    : DateTime.MinValue,
                UpdatedTime = DateTime.TryParse(reader[COL_UPDATED_TIME]?.ToString(), out DateTime ut)
                    ? ut
                    : DateTime.MinValue,
                Status = Convert.ToInt32(reader[COL_STATUS] ?? 0),
                UserChoice = reader[COL_USER_CHOICE]?.ToString(),
                
            };

            // IssueData is read again and, when non-empty, stored as the same raw text.
            string issueDataJson = reader["IssueData"]?.ToString();
            if (!string.IsNullOrEmpty(issueDataJson))
            {
                try
                {
                    issue.IssueData = issueDataJson;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn($"Error parsing IssueData JSON: {ex.Message}");
                    issue.IssueData = "";
                }
            }

            try
            {
                // FixStartTime falls back to CreatedTime when the column is NULL. This covers rows
                // from before the column was added and rows never set to "fix_request". An
                // unparseable value becomes DateTime.MinValue, because TryParse leaves its output
                // at the default.
                issue.FixStartTime = issue.CreatedTime;
                if (reader[COL_FIX_START_TIME] != DBNull.Value)
                {
                    DateTime.TryParse(reader[COL_FIX_START_TIME]?.ToString(), out DateTime fst);
                    issue.FixStartTime = fst;
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Error parsing FixStartTime: {ex.Message}");
            }


            return issue;
        }

        /// <summary>
        /// Delete all issues asynchronously (for testing/cleanup)
        /// </summary>
        public async Task<bool> ClearAllIssuesAsync()
        {
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        string sql = "DELETE FROM Issues;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            int rowsAffected = cmd.ExecuteNonQuery();
                            LogUtil.Logger.Info($"Cleared {rowsAffected} issues from database");
                            // Returns true even when the table was already empty and zero rows
                            // were removed.
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error clearing issues: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Get total count of issues asynchronously
        /// </summary>
        public async Task<int> GetTotalCountAsync()
        {
            // The 64-bit count is cast to int. Returns 0 on failed initialization or on an error,
            // as well as for an empty table.
            return await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    bool isSuccessful =
                        InitializationCompletedSignal.Wait(3000);
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn(
                            "IssueRepository initialization completed but not successful.");
                        return 0;
                    }
                }
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        string sql = "SELECT COUNT(*) FROM Issues;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            object result = cmd.ExecuteScalar();
                            if (result == null || result == DBNull.Value)
                            {
                                return 0;
                            }

                            long longCount = Convert.ToInt64(result);
                            return (int)longCount;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error getting total count: {ex.Message}");
                    LogUtil.Logger.Error($"Stack trace: {ex.StackTrace}"); // 添加堆栈跟踪
                    return 0;
                }
            });
        }

        /// <summary>
        /// Uses the caller's open connection so it can run inside the trimming loop; any error
        /// returns 0, which that loop treats as an empty table.
        /// </summary>
        private int GetTotalCount(SQLiteConnection conn)
        {
            try
            {
                string sql = "SELECT COUNT(*) FROM Issues;";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    object result = cmd.ExecuteScalar();
                    if (result == null || result == DBNull.Value)
                    {
                        return 0;
                    }

                    long longCount = Convert.ToInt64(result);
                    return (int)longCount;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error getting total count: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Get issues by date range asynchronously
        /// </summary>
        public async Task<List<IssueInformation>> GetIssuesByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
             // Matches rows whose CreatedTime lies between the two bounds, both ends included,
             // newest first; on an error the list keeps any rows read before it failed.
             var result = await Task.Run(() =>
             {
                 var issues = new List<IssueInformation>();
                 if (!_isInitialized)
                 {
                     bool isSuccessful =
                         InitializationCompletedSignal.Wait(3000);
                     if (!_isInitialized)
                     {
                         LogUtil.Logger.Warn(
                             "IssueRepository initialization completed but not successful.");
                         return issues;
                     }
                 }
                 try
                 {
                     using (var conn = new SQLiteConnection(_connectionString))
                     {
                         conn.Open();

                         string sql = @"
                            SELECT * FROM Issues
                            WHERE CreatedTime BETWEEN @StartDate AND @EndDate
                            ORDER BY CreatedTime DESC;";

                         using (var cmd = new SQLiteCommand(sql, conn))
                         {
                             cmd.Parameters.AddWithValue("@StartDate", startDate);
                             cmd.Parameters.AddWithValue("@EndDate", endDate);

                             using (var reader = cmd.ExecuteReader())
                             {
                                 while (reader.Read())
                                 {
                                     issues.Add(MapDataReaderToIssue(reader));
                                 }
                             }
                         }

                         conn.Close();
                     }
                 }
                 catch (Exception ex)
                 {
                     LogUtil.Logger.Error($"Error getting issues by date range: {ex.Message}");
                 }

                 return issues;
             });
             return result;
        }


        /// <summary>
        /// Get issues by date range (synchronous version)
        /// </summary>
        public List<IssueInformation> GetIssuesByDateRange(DateTime startDate, DateTime endDate)
        {
            // Same query as GetIssuesByDateRangeAsync, but it runs on the calling thread and can
            // block it for up to 3000 ms while waiting for initialization.
            var issues = new List<IssueInformation>();
            if (!_isInitialized)
            {
                bool isSuccessful =
                    InitializationCompletedSignal.Wait(3000);
                if (!_isInitialized)
                {
                    LogUtil.Logger.Warn(
                        "IssueRepository initialization completed but not successful.");
                    return issues;
                }
            }
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    // 注意：根据您的数据库日期格式调整查询条件
                    // 这里假设 CreatedTime 存储的是标准日期时间格式
                    string sql = @"
                        SELECT * FROM Issues
                        WHERE CreatedTime BETWEEN @StartDate AND @EndDate
                        ORDER BY CreatedTime DESC;";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@StartDate", startDate);
                        cmd.Parameters.AddWithValue("@EndDate", endDate);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                issues.Add(MapDataReaderToIssue(reader));
                            }
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error getting issues by date range: {ex.Message}");
            }

            return issues;
        }

        /// <summary>
        /// Check if repository is initialized
        /// </summary>
        public bool IsInitialized => _isInitialized;
    }
}
