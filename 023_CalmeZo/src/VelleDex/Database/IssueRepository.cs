/*
 * Stores issue notifications in one SQLite table and serves them through a single process-wide
 * instance. GetInstance hands out the shared object, and Initialize must run before use: it sets
 * the database path, creates or upgrades the table, trims the file and then sets a flag and a
 * one-shot signal. Every data method checks that flag and, if it is unset, blocks up to three
 * seconds on the signal before giving up. Each data method opens its own short-lived connection,
 * most of them inside Task.Run, and maps rows back through MapDataReaderToIssue. Errors are logged
 * rather than rethrown, so callers get null, false, zero or an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using VelleDex.ContractHandlers;
using System.Threading;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace VelleDex.Database
{
    /// <summary>
    /// Lazily created singleton; the private constructor means GetInstance is the only way to
    /// obtain it, and the instance is unusable until Initialize has succeeded once.
    /// </summary>
    public class IssueRepository
    {
        /// <summary>
        /// Marked volatile so the unlocked null check in GetInstance never sees a reference to an
        /// object that is not yet fully constructed.
        /// </summary>
        private static volatile IssueRepository _instance;
        /// <summary>
        /// Shared by GetInstance and Initialize, so creating the instance and initializing it never
        /// run at the same time.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Created unset and only ever set, never reset, so once Initialize succeeds all later
        /// waits return at once; if Initialize fails, every waiter pays the full three-second
        /// timeout on each call.
        /// </summary>
        private static readonly ManualResetEventSlim InitializationCompletedSignal = new ManualResetEventSlim(false);

        /// <summary>
        /// Read without a lock by every data method; it becomes true only after Initialize has
        /// finished all of its steps without throwing.
        /// </summary>
        private bool _isInitialized;
        private const string TABLE_NAME = "Issues";

        /// <summary>
        /// Both stay empty until Initialize runs; the size check treats an empty path as nothing to
        /// trim.
        /// </summary>
        private string _databasePath = string.Empty;
        private string _connectionString = string.Empty;

        // SQLite Column Names
        private const string COL_NOTIFICATION_ID = "NotificationId";
        /// <summary>
        /// These names double as parameter names in AddIssueAsync and as column keys for the reader
        /// in MapDataReaderToIssue, so renaming one affects both uses.
        /// </summary>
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
        /// 10 * 1024 * 1024 = 10,485,760 bytes, compared against the on-disk file length rather
        /// than the row count.
        /// </summary>
        private const long MAX_DATABASE_SIZE_BYTES = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// Bounds the trim loop, so one size check deletes at most five batches even if the file
        /// stays above the limit.
        /// </summary>
        private const int DB_TRIM_MAX_ITERATIONS = 5;

        /// <summary>
        /// Private so no code outside the class can create a second repository.
        /// </summary>
        private IssueRepository()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer check avoids taking the lock once the instance exists,
        /// and the inner check stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static IssueRepository GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new IssueRepository();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Can be called again with a new path; the lock keeps two initializations from
        /// interleaving their path and connection-string writes. With createdb false the directory
        /// and table are neither created nor upgraded, yet the instance is still marked ready.
        /// </summary>
        public void Initialize(string databasePath, bool createdb = true)
        {
            lock (_lockObject)
            {
                try
                {
                    _databasePath = databasePath;

                    // If the directory is missing and createdb is false, nothing is created here
                    // and the later steps work against whatever the path holds.
                    var dbDirectory = Path.GetDirectoryName(databasePath);
                    if (!Directory.Exists(dbDirectory))
                    {
                        LogUtil.Logger.Info($"Database directory does not exist: {dbDirectory}");
                        if (createdb)
                        {
                            Directory.CreateDirectory(dbDirectory);
                            LogUtil.Logger.Info($"Created database directory: {dbDirectory}");
                        }
                    }

                    // Every later connection is built from this string, so methods that run before
                    // it is set would open an empty data source; the ready flag guards against
                    // that.
                    _connectionString = $"Data Source={databasePath};Version=3;";

                    if (createdb)
                    {
                        CreateDatabaseIfNotExists();
                    }

                    // Runs before the ready flag is set, so an oversized file is trimmed before
                    // any caller can insert more rows.
                    EnsureDatabaseSizeWithinLimit();

                    // The flag is set before the signal, so a thread woken by the signal sees the
                    // flag already true when it checks again.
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
            string query = $"PRAGMA table_info(Issues);";
            using (var cmd = new SQLiteCommand(query, conn))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader["name"].ToString();
                        if (name.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Either upgrades an existing table by adding missing columns or creates the table and its
        /// indexes from scratch; errors are only logged, so Initialize still goes on to mark the
        /// instance ready.
        /// </summary>
        private void CreateDatabaseIfNotExists()
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    // A NotificationId column is taken as proof that the table already exists,
                    // which selects the upgrade path and skips the create statements entirely.
                    if (CheckIfColumnExists(conn, COL_NOTIFICATION_ID))
                    {
                        // Adds the column to tables built before it existed; existing rows get
                        // NULL there, which MapDataReaderToIssue reads back as the creation time.
                        if (!CheckIfColumnExists(conn, COL_FIX_START_TIME))
                        {
                            string alterQuery = "ALTER TABLE Issues ADD COLUMN FixStartTime DATETIME;";
                            using (var alterCmd = new SQLiteCommand(alterQuery, conn))
                            {
                                alterCmd.ExecuteNonQuery();
                                LogUtil.Logger.Info("Column FixStartTime added to Issues table");
                            }
                        }
                        // Unlike the freshly created schema, an added Reserve column gets an
                        // empty-string default, so upgraded and new tables differ in what a new
                        // row holds there.
                        if (!CheckIfColumnExists(conn, COL_RESERVE))
                        {
                            string alterQuery = "ALTER TABLE Issues ADD COLUMN Reserve TEXT DEFAULT '';";
                            using (var alterCmd = new SQLiteCommand(alterQuery, conn))
                            {
                                alterCmd.ExecuteNonQuery();
                                LogUtil.Logger.Info("Column Reserve added to Issues table");
                            }
                        }
                        // Returning here skips the index statements, so an upgraded table keeps
                        // only the indexes it already had.
                        conn.Close();
                        return;
                    }

                    LogUtil.Logger.Info("Database connection established");

                    // Create table
                    var createTableQuery = @"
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

                    // The IF NOT EXISTS clauses make the three statements harmless if the table or
                    // indexes appear between the column check and this point.
                    using (var cmd = new SQLiteCommand(createTableQuery, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Table Issues created or verified");
                    }

                    // Create unique index on NotificationId
                    var createUniqueIndexQuery = @"CREATE UNIQUE INDEX IF NOT EXISTS idx_NotificationId ON Issues(NotificationId);";
                    // The column's UNIQUE constraint already rejects duplicates; this named index
                    // adds the same rule under a name of its own.
                    using (var cmd = new SQLiteCommand(createUniqueIndexQuery, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Unique index created for NotificationId");
                    }

                    // Create index on IssueId
                    var createIndexQuery = @"CREATE INDEX IF NOT EXISTS idx_IssueId ON Issues(IssueId);";
                    // Non-unique, since several notifications may share one IssueId.
                    using (var cmd = new SQLiteCommand(createIndexQuery, conn))
                    {
                        cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info("Index created for faster queries on IssueId");
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error creating database: {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts one issue and returns the NotificationId it was stored under, or null when not
        /// initialized, when the issue is null, on a duplicate NotificationId, or on any other
        /// error.
        /// </summary>
        public async Task<string> AddIssueAsync(IssueInformation issue)
        {
            var result = await Task.Run(async () =>
            {
                if (!_isInitialized)
                {
                    // The wait ends either when Initialize signals or after 3000 ms; the flag is
                    // checked again because a timeout returns without the flag ever being set.
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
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
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        // Trims the file on every insert, so a growing table is held near the
                        // limit without waiting for the next Initialize.
                        EnsureDatabaseSizeWithinLimit(conn);

                        // Generate unique NotificationId if not provided
                        string notificationId = issue.NotificationId ?? Guid.NewGuid().ToString();

                        // FixStartTime and Reserve are left out, so new rows get NULL there on a
                        // freshly created table and the column default on an upgraded one; the
                        // trailing SELECT does not change the value of ExecuteNonQuery, which is
                        // the inserted-row count.
                        var insertQuery = @"
                            INSERT INTO Issues (
                                NotificationId, IssueId, DeviceType, Severity, IssueData,
                                CreatedTime, UpdatedTime, Status, UserChoice
                            ) VALUES (
                                @NotificationId, @IssueId, @DeviceType,
                                @Severity, @IssueData,
                                @CreatedTime, @UpdatedTime, @Status, @UserChoice
                            );
                            SELECT last_insert_rowid() AS Id;";

                        using (var cmd = new SQLiteCommand(insertQuery, conn))
                        {
                            // A null NotificationId was replaced by a GUID above, but an empty
                            // string is kept as is, and a second empty-string insert then fails
                            // the unique constraint.
                            cmd.Parameters.AddWithValue(COL_NOTIFICATION_ID, notificationId);
                            cmd.Parameters.AddWithValue(COL_ISSUE_ID, issue.IssueId);
                            cmd.Parameters.AddWithValue(COL_DEVICE_TYPE, issue.DeviceType);
                            cmd.Parameters.AddWithValue(COL_SEVERITY, issue.Severity ?? string.Empty);
                            cmd.Parameters.AddWithValue(COL_ISSUE_DATA, issue.IssueData ?? string.Empty);
                            cmd.Parameters.AddWithValue(COL_CREATED_TIME, issue.CreatedTime);
                            cmd.Parameters.AddWithValue(COL_UPDATED_TIME, issue.CreatedTime); // Initially same as creation time
                            // The stored status ignores whatever status the incoming issue
                            // carries; every new row starts in this state.
                            cmd.Parameters.AddWithValue(COL_STATUS, (int)IssueStatus.WaitingForUserDecision);
                            cmd.Parameters.AddWithValue(COL_USER_CHOICE, issue.UserChoice);

                            int inserted = cmd.ExecuteNonQuery();

                            // When the count is zero the method falls through and returns null,
                            // the same result a failure gives.
                            if (inserted > 0)
                            {
                                LogUtil.Logger.Info($"Issue {issue.IssueId} (NotificationId: {notificationId}) added to database");
                                return notificationId; // Return notificationId to confirm insertion
                            }
                        }
                        conn.Close();
                    }
                }
                catch (SQLiteException ex) when (ex.Message.Contains("UNIQUE constraint failed"))
                {
                    LogUtil.Logger.Error($"NotificationId {issue.NotificationId} already exists - unique constraint violation");
                    return null;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error adding issue: {ex.Message}");
                }

                return null;
            });

            return result;
        }

        /// <summary>
        /// Opens its own connection for the check; used by Initialize, while AddIssueAsync passes
        /// its already open connection to the overload below.
        /// </summary>
        private void EnsureDatabaseSizeWithinLimit()
        {
            // Skips the connection entirely when the file is missing, which also avoids SQLite
            // creating an empty database just for the size check.
            if (string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
            {
                return;
            }

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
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
        /// Deletes the oldest fifth of the rows and vacuums, repeating until the file fits or five
        /// rounds have run. For example, 1,000 rows over the limit lose 200, then 160 of the 800
        /// left, and so on; errors stop the trim and are only logged.
        /// </summary>
        private void EnsureDatabaseSizeWithinLimit(SQLiteConnection conn)
        {
            if (string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
            {
                return;
            }

            try
            {
                var fileInfo = new FileInfo(_databasePath);
                if (fileInfo.Length <= MAX_DATABASE_SIZE_BYTES)
                {
                    return;
                }

                LogUtil.Logger.Warn(
                    $"Database size {fileInfo.Length} bytes exceeds {MAX_DATABASE_SIZE_BYTES} bytes. Trimming old data.");

                for (int attempt = 0; attempt < DB_TRIM_MAX_ITERATIONS; attempt++)
                {
                    // A new FileInfo is taken each round because an existing one keeps the length
                    // it read first and would never see the file shrink.
                    fileInfo = new FileInfo(_databasePath);
                    if (fileInfo.Length <= MAX_DATABASE_SIZE_BYTES)
                    {
                        break;
                    }

                    int totalCount = GetTotalCount(conn);
                    // An empty table or a failed count ends the loop, because nothing more can be
                    // removed.
                    if (totalCount <= 0)
                    {
                        break;
                    }

                    // Integer division gives 0 for fewer than five rows, so Math.Max ensures at
                    // least one row goes each round: with 3 rows, 3 / 5 = 0 and 1 row is deleted.
                    int deleteCount = Math.Max(1, totalCount / 5);
                    // Oldest means smallest CreatedTime; the Id subquery is used because the LIMIT
                    // applies inside a SELECT, not on the DELETE itself.
                    var deleteQuery = @"
                        DELETE FROM Issues
                        WHERE Id IN (
                            SELECT Id FROM Issues
                            ORDER BY CreatedTime ASC
                            LIMIT @deleteCount
                        );";

                    using (var cmd = new SQLiteCommand(deleteQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@deleteCount", deleteCount);
                        int deleted = cmd.ExecuteNonQuery();
                        LogUtil.Logger.Info($"Deleted {deleted} old issues to reduce database size.");
                        // Zero deletions means another round could not shrink the file either, so
                        // the loop stops early.
                        if (deleted == 0)
                        {
                            break;
                        }
                    }

                    // Deleting rows only frees pages inside the file; VACUUM rebuilds it so the
                    // length read at the top of the next round can actually drop.
                    using (var vacuumCmd = new SQLiteCommand("VACUUM;", conn))
                    {
                        vacuumCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error trimming database: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the status of the row with this NotificationId and stamps UpdatedTime; returns true
        /// only when a row was changed, false when none matched or on error.
        /// </summary>
        public async Task<bool> UpdateIssueStatusAsync(string notificationId, IssueStatus newStatus, string userChoice = null)
        {
            var result = await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }

                LogUtil.Logger.Info($"Start UpdateIssueStatus notificationId:{notificationId}, newStatus:{newStatus}, userChoice:{userChoice}");
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        // The SET clause is built up piece by piece, so each placeholder added to
                        // the text must get a matching parameter below and the reverse.
                        var updateQuery = @"
                            UPDATE Issues
                            SET Status = @Status, UpdatedTime = @UpdatedTime";

                        // A null or empty userChoice leaves the stored UserChoice and FixStartTime
                        // untouched rather than clearing them.
                        if (!string.IsNullOrEmpty(userChoice))
                        {
                            updateQuery += ", UserChoice = @UserChoice";
                            // This check and the one used when binding parameters must stay in
                            // step, or the statement would name a FixStartTime placeholder with no
                            // value bound to it.
                            if (userChoice.CompareTo("fix_request") == 0)
                            {
                                updateQuery += ", FixStartTime = @FixStartTime";
                            }
                        }

                        updateQuery += " WHERE NotificationId = @NotificationId;";

                        using (var cmd = new SQLiteCommand(updateQuery, conn))
                        {
                            cmd.Parameters.AddWithValue("@Status", (int)newStatus);
                            // Local time from DateTime.Now, the same clock used for FixStartTime
                            // below.
                            cmd.Parameters.AddWithValue("@UpdatedTime", DateTime.Now);

                            if (!string.IsNullOrEmpty(userChoice))
                            {
                                cmd.Parameters.AddWithValue("@UserChoice", userChoice);

                                if (userChoice == "fix_request")
                                {
                                    cmd.Parameters.AddWithValue("@FixStartTime", DateTime.Now);
                                }

                            }

                            cmd.Parameters.AddWithValue("@NotificationId", notificationId);

                            int updated = cmd.ExecuteNonQuery();

                            if (updated > 0)
                            {
                                LogUtil.Logger.Info($"Issue {notificationId} status updated to {newStatus}");
                                conn.Close();
                                return true;
                            }
                            else
                            {
                                LogUtil.Logger.Warn($"Issue {notificationId} not found for update");
                                conn.Close();
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error updating issue status: {ex.Message}");
                }

                return false;
            });

            return result;
        }

        /// <summary>
        /// Counts rows with the NotificationId instead of loading one; it answers false both when
        /// no row matches and when the query fails, so the two cases cannot be told apart.
        /// </summary>
        public async Task<bool> IssueExistsAsync(string notificationId)
        {
            var result = await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        var query = "SELECT COUNT(*) FROM Issues WHERE NotificationId = @NotificationId;";
                        using (var cmd = new SQLiteCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@NotificationId", notificationId);
                            var result = cmd.ExecuteScalar();

                            // COUNT(*) always returns a number, so the null and DBNull checks only
                            // guard the conversion below.
                            if (result == null || result == DBNull.Value)
                                return false;

                            long count = Convert.ToInt64(result);
                            return count > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error checking issue existence: {ex.Message}");
                    return false;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns the single row for this NotificationId, or null when there is none; the column's
        /// UNIQUE constraint means at most one row can match.
        /// </summary>
        public async Task<IssueInformation> GetIssueAsync(string notificationId)
        {
            var result = await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return null;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        var query = @"
                            SELECT * FROM Issues
                            WHERE NotificationId = @NotificationId;";

                        using (var cmd = new SQLiteCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@NotificationId", notificationId);

                            using (var reader = cmd.ExecuteReader())
                            {
                                // The method returns from inside the using blocks, which still
                                // dispose the reader, the command and the connection.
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

            return result;
        }

        /// <summary>
        /// Returns all rows with the given status, newest CreatedTime first; on error it returns
        /// whatever rows were read before the failure.
        /// </summary>
        public async Task<List<IssueInformation>> GetIssuesByStatusAsync(IssueStatus status)
        {
            var result = await Task.Run(() =>
            {
                var issues = new List<IssueInformation>();

                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return issues;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        // The status is bound as its integer value, matching how AddIssueAsync and
                        // UpdateIssueStatusAsync store it.
                        var query = @"
                            SELECT * FROM Issues
                            WHERE Status = @Status
                            ORDER BY CreatedTime DESC;";

                        using (var cmd = new SQLiteCommand(query, conn))
                        {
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

            return result;
        }

        /// <summary>
        /// Returns, newest first, rows whose stored Status is one of the integers 0 to 3 listed in
        /// the query below.
        /// </summary>
        public async Task<List<IssueInformation>> GetUnresolvedIssuesAsync()
        {
            var result = await Task.Run(() =>
            {
                var issues = new List<IssueInformation>();

                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return issues;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        // These values are written into the query as literals, so they do not
                        // follow any change to the IssueStatus numbering.
                        var query = @"
                            SELECT * FROM Issues
                            WHERE Status IN (0, 1, 2, 3)
                            ORDER BY CreatedTime DESC;";

                        using (var cmd = new SQLiteCommand(query, conn))
                        {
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
                    LogUtil.Logger.Error($"Error getting unresolved issues: {ex.Message}");
                }

                return issues;
            });

            return result;
        }

        /// <summary>
        /// Builds an issue from the current reader row. NULL columns arrive as DBNull, whose
        /// ToString gives an empty string, so text fields and UserChoice come back empty rather
        /// than null.
        /// </summary>
        private IssueInformation MapDataReaderToIssue(SQLiteDataReader reader)
        {
            // Unparseable or NULL timestamps become DateTime.MinValue, and the integer Status is
            // copied across as it is stored.
            var issue = new IssueInformation
            {
                NotificationId = reader[COL_NOTIFICATION_ID]?.ToString() ?? string.Empty,
                IssueId = reader[COL_ISSUE_ID]?.ToString() ?? string.Empty,
                IssueData = reader[COL_ISSUE_DATA]?.ToString() ?? string.Empty,
                Severity = reader[COL_SEVERITY]?.ToString() ?? string.Empty,
                DeviceType = reader[COL_DEVICE_TYPE]?.ToString() ?? string.Empty,
                CreatedTime = DateTime.TryParse(reader[COL_CREATED_TIME]?.ToString(), out var createdTime) ? createdTime : DateTime.MinValue,
                UpdatedTime = DateTime.TryParse(reader[COL_UPDATED_TIME]?.ToString(), out var updatedTime) ? updatedTime : DateTime.MinValue,
                Status = Convert.ToInt32(reader[COL_STATUS] ?? 0),
                UserChoice = reader[COL_USER_CHOICE]?.ToString()
            };

            // Handle IssueData JSON
            var issueDataJson = reader[COL_ISSUE_DATA]?.ToString();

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
                // FixStartTime defaults to the creation time, so rows that were never set to
                // fix_request still carry a usable value.
                issue.FixStartTime = (DateTime)issue.CreatedTime;
                if (reader[COL_FIX_START_TIME] != DBNull.Value)
                {
                    // The result of TryParse is ignored, so a stored value that does not parse
                    // sets FixStartTime to default(DateTime), which is DateTime.MinValue, rather
                    // than keeping the creation time.
                    DateTime.TryParse(reader[COL_FIX_START_TIME]?.ToString(), out var fixStartTime);
                    issue.FixStartTime = fixStartTime;
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Error parsing FixStartTime: {ex.Message}");
            }

            return issue;
        }

        /// <summary>
        /// Deletes every row but keeps the table, its indexes and the file size, since no VACUUM
        /// follows.
        /// </summary>
        public async Task<bool> ClearAllIssuesAsync()
        {
            var result = await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return false;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        var deleteQuery = "DELETE FROM Issues;";
                        using (var cmd = new SQLiteCommand(deleteQuery, conn))
                        {
                            // Any successful run returns true, even when the table was already
                            // empty and nothing was deleted.
                            int deleted = cmd.ExecuteNonQuery();
                            LogUtil.Logger.Info($"Cleared {deleted} issues from database");

                            // Only return true after the connection was opened and the delete was executed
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

            return result;
        }

        /// <summary>
        /// Returns the row count on its own connection; zero is returned both for an empty table
        /// and for any failure, with the stack trace logged.
        /// </summary>
        public async Task<int> GetTotalCountAsync()
        {
            var result = await Task.Run(() =>
            {
                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return 0;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        var query = "SELECT COUNT(*) FROM Issues;";
                        using (var cmd = new SQLiteCommand(query, conn))
                        {
                            var result = cmd.ExecuteScalar();

                            if (result == null || result == DBNull.Value)
                                return 0;

                            // COUNT(*) comes back from SQLite as a 64-bit integer and is narrowed
                            // to int for the return value.
                            var count = Convert.ToInt64(result);
                            return (int)count;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Error getting total count: {ex.Message}");
                    LogUtil.Logger.Error($"Stack trace: {ex.StackTrace}");
                    return 0;
                }
            });

            return result;
        }

        /// <summary>
        /// Uses the caller's open connection so the trim loop can count rows without opening a
        /// second one; it returns 0 on error, which ends that loop.
        /// </summary>
        private int GetTotalCount(SQLiteConnection conn)
        {
            try
            {
                var query = "SELECT COUNT(*) FROM Issues;";
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    var result = cmd.ExecuteScalar();

                    if (result == null || result == DBNull.Value)
                        return 0;

                    var count = Convert.ToInt64(result);
                    return (int)count;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error getting total count: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Returns rows whose CreatedTime lies within the range, both ends included by BETWEEN,
        /// newest first.
        /// </summary>
        public async Task<List<IssueInformation>> GetIssuesByDateRangeAsync(DateTime startDate, DateTime endDate)
        {
            var result = await Task.Run(() =>
            {
                var issues = new List<IssueInformation>();

                if (!_isInitialized)
                {
                    InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                    if (!_isInitialized)
                    {
                        LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                        return issues;
                    }
                }

                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();

                        // The range is compared against stored values, so the bound DateTime
                        // parameters must be written in the same form AddIssueAsync used for
                        // CreatedTime.
                        var query = @"
                            SELECT * FROM Issues
                            WHERE CreatedTime BETWEEN @StartDate AND @EndDate
                            ORDER BY CreatedTime DESC;";

                        using (var cmd = new SQLiteCommand(query, conn))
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
        /// Blocking copy of GetIssuesByDateRangeAsync with the same query; it runs on the caller's
        /// thread, including the up-to-three-second wait for initialization.
        /// </summary>
        public List<IssueInformation> GetIssuesByDateRange(DateTime startDate, DateTime endDate)
        {
            var issues = new List<IssueInformation>();

            if (!_isInitialized)
            {
                InitializationCompletedSignal.Wait(TimeSpan.FromMilliseconds(3000));
                if (!_isInitialized)
                {
                    LogUtil.Logger.Warn("IssueRepository initialization completed but not successful.");
                    return issues;
                }
            }

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    var query = @"
                        SELECT * FROM Issues
                        WHERE CreatedTime BETWEEN @StartDate AND @EndDate
                        ORDER BY CreatedTime DESC;";

                    using (var cmd = new SQLiteCommand(query, conn))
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
        /// Reports the same flag the data methods check, so it stays false after a failed
        /// Initialize.
        /// </summary>
        public bool IsInitialized => _isInitialized;
    }
}
