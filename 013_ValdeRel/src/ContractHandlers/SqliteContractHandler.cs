/*
 * Runs SQL text that arrives as JSON CommandRequest payloads against a per-user SQLite database
 * file, and wraps the outcome in a Response. The public methods deserialize the payload and pass
 * it to a private helper. Transaction-typed writes go through RunInTransactionAsync, other writes
 * through ExecuteNonQueryAsync, and queries through SelectDataAsync, which returns rows as JSON.
 * Each helper first calls GetConnectionString, which takes a shared lock, resolves the user's
 * database path, creates the file if it is absent and stores the connection string in static
 * fields shared by all callers. Every helper then opens its own connection for that one call and
 * disposes it afterwards.
 */
using ValdeRel.PayloadTypes.DataBaseContract;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ValdeRel.ContractHandlers
{
    /// <summary>
    /// data access
    /// </summary>
    public class SqliteContractHandler
    {
        

        /// <summary>
        /// 事务队列
        /// </summary>
        private Queue<string> transactionQueue = new Queue<string>();
        /// <summary>
        /// Static, so one path and one connection string serve every caller; InitConnection
        /// overwrites them on each run with the userId it was given.
        /// </summary>
        private static string dbPath = string.Empty;
        private static SQLiteConnection connection = null;
        private static string connectionString = string.Empty;
        /// <summary>
        /// 同一时刻单一实例避免死锁问题
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// sql type
        /// </summary>
        public enum SqlType
        {
            /// <summary>
            /// Generic sql
            /// </summary>
            Common,
            /// <summary>
            /// Transaction sql
            /// </summary>
            Transaction
        }

        /// <summary>
        /// 统一执行 Insert,Update,Delete
        /// </summary>
        /// <param name="payload">SQL语句</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response CAUDCommand(string payload, Action<Response> progressCallback = null)
        {
            // Blocks the calling thread until the async version finishes; the async method catches
            // its own exceptions, so a failure comes back as a Response rather than a throw.
            return CAUDCommandAsync(payload, progressCallback).Result;
        }

        /// <summary>
        /// 数据库的查询
        /// </summary>
        /// <param name="payload">SQL verb</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response SelectCommand(string payload, Action<Response> progressCallback = null)
        {
            return SelectCommandAsync(payload, progressCallback).Result;
        }

        public static async Task<Response> CAUDCommandAsync(string payload, Action<Response> progressCallback = null)
        {
            var response = new Response();
            int result = 0;
            try
            {
                CommandRequest commandInfo = Serialization<CommandRequest>.FromJson(payload);
                // The request's SqlType is matched case-insensitively against the enum name, so
                // "Transaction" or "transaction" picks the transactional path, and any other
                // value, including "Common", runs as a single command. If SqlType is null on a
                // non-null request, ToLower throws and the catch below answers with ErrorCode 1.
                if (commandInfo?.SqlType.ToLower() == SqlType.Transaction.ToString().ToLower())
                {
                    result = await RunInTransactionAsync(commandInfo?.UserId, commandInfo?.ExeSql);
                }
                else
                {
                    result = await ExecuteNonQueryAsync(commandInfo?.UserId, commandInfo?.ExeSql);
                }

                // Both helpers return -1 after a logged failure, so any negative value is reported
                // as an error carrying that code; zero rows affected still counts as success.
                if (result >= 0)
                {
                    response = new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = "",
                        Type = ResponseType.Normal
                    };
                    return response;
                }
                else
                {
                    response = new Response
                    {
                        ErrorCode = result,
                        ErrorDesc = "Error",
                        Payload = "",
                        Type = ResponseType.Normal
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception message is :{ex.Message}");
                // Exceptions caught here, such as from malformed JSON, use ErrorCode 1, which
                // keeps them apart from the negative codes of failed SQL.
                response = new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = $"Exception occurred,message is : {ex.Message}",
                    Payload = "",
                    Type = ResponseType.Normal
                };
                return response;
            }
        }

        public static async Task<Response> SelectCommandAsync(string payload, Action<Response> progressCallback = null)
        {
            var response = new Response();
            string result = "{}";
            try
            {
                CommandRequest commandInfo = Serialization<CommandRequest>.FromJson(payload);
                // SelectDataAsync catches its own failures and returns "{}", so a failed query
                // still reaches here and is answered with ErrorCode 0. A successful query yields a
                // JSON array of row objects instead, and that payload shape is what tells the two
                // cases apart.
                result = await SelectDataAsync(commandInfo?.UserId, commandInfo?.ExeSql);
                LogUtil.Logger.Info($"Select result is: " + result);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result,
                    Type = ResponseType.Normal
                };
                return response;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception message is :{ex.Message}");
                response = new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = $"Exception occurred,message is : {ex.Message}",
                    Payload = "{}",
                    Type = ResponseType.Normal
                };
                return response;
            }
        }

        #region Private Methods
        private static void GetInstance(string userId)
        {

            // Taking _lock serializes path setup, so two callers cannot interleave their writes to
            // dbPath and connectionString.
            lock (_lock)
            {
                // No code in this class assigns connection, so this test holds on every call and
                // the path is rebuilt for whichever userId arrives.
                if (connection == null)
                {
                    InitConnection(userId);
                }
            }
        }
        private static void InitConnection(string userId)
        {
            // The trailing backslash matters for the containment check below: without it, a path
            // in a sibling folder such as storage2 would still begin with the root text.
            string storageRoot = Path.GetFullPath(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ElbeVo\storage\");
            string fullDbPath = Path.GetFullPath(storageRoot + userId + @"\sqlite3_sqlcipher.db");
            // GetFullPath has already collapsed ".." segments, so a userId like "..\other"
            // resolves outside storageRoot and is rejected here before any folder or file is
            // created. A plain id such as "u1" gives storageRoot + "u1\sqlite3_sqlcipher.db" and
            // passes.
            if (!fullDbPath.StartsWith(storageRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The user id does not resolve to a folder inside the storage folder.", nameof(userId));
            }
            dbPath = fullDbPath;
            FileInfo fi = new FileInfo(dbPath);
            connectionString = new SQLiteConnectionStringBuilder { DataSource = dbPath, Version = 3 }.ToString();
            // The folder and an empty file are created when missing, so a new user's first call
            // opens an existing, empty database; Close releases the handle returned by Create.
            if (!fi.Exists)
            {
                Directory.CreateDirectory(fi.DirectoryName);
                fi.Create().Close();
            }
        }

        #region transaction
        private static async Task<int> RunInTransactionAsync(string userId, string sqlStr)
        {
            int result = 0;
            string userConnectionString = GetConnectionString(userId);
            // Statements are split on every semicolon. For "INSERT ...;UPDATE ...;" this gives two
            // statements and a trailing empty string, which the IsNullOrEmpty test skips.
            List<string> sqlList = sqlStr.Split(';').ToList();
            using (SQLiteConnection connection = new SQLiteConnection(userConnectionString))
            {
                await connection.OpenAsync();
                using (SQLiteTransaction sqlTransaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var sqlCommand = new SQLiteCommand(connection))
                        {
                            sqlCommand.Transaction = sqlTransaction;
                            foreach (string currentSql in sqlList)
                            {
                                if (!string.IsNullOrEmpty(currentSql))
                                {
                                    sqlCommand.CommandText = currentSql;
                                    // result is overwritten on each pass, so the value returned
                                    // after Commit is the affected-row count of the last statement
                                    // only.
                                    result = await sqlCommand.ExecuteNonQueryAsync();
                                    // A negative count ends the loop by throwing, which sends
                                    // control to the catch that rolls back every statement already
                                    // run in this transaction.
                                    if (result < 0)
                                    {
                                        throw new Exception("The exesql has not completed successfully.");
                                    }
                                }
                            }
                            //注意：若没有执行System.Data.SQLite.SQLiteTransaction的Commit()或Rollback()， 系统会在SQLiteConnection的数据库连接被关闭时自动异常回滚。
                            //建议用Using语句， 不管是否有异常， 都能确保数据库连接被关闭。
                            sqlTransaction.Commit();
                            return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // -1 tells CAUDCommandAsync that the whole batch failed and was rolled
                        // back.
                        result = -1;
                        LogUtil.Logger.Error($"Exception occurred,msg is :{ex.Message}");
                        sqlTransaction.Rollback();
                        return result;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
        }
        #endregion

        #region query
        /// <summary>
        /// 数据库查询
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>
        private static string SelectData(string userId, string sqlStr)
        {
            // Seeded with "{}", so the catch path returns the same empty-object text that the
            // query helpers use for no result.
            string result = "{}";
            try
            {
                GetInstance(userId);
                using (var cmd = new SQLiteCommand(sqlStr, connection))
                {
                    var sda = new SQLiteDataAdapter(cmd); // create DataAdapter to bind SQLiteCommand
                    var rs = new DataTable(); // create dataTable
                    sda.Fill(rs); // set data to the dataTable

                    // Newtonsoft serializes a DataTable as a JSON array with one object per row,
                    // keyed by column name.
                    result = JsonConvert.SerializeObject(rs);
                }
                return result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception occurred,msg is :{ex.Message}");
                return result;
            }
            finally
            {
                connection.Close();
            }
        }

        private static async Task<string> SelectDataAsync(string userId, string sqlStr)
        {
            string result = "{}";
            try
            {
                string userConnectionString = GetConnectionString(userId);
                DataTable dataTable = new DataTable();
                using (SQLiteConnection connection = new SQLiteConnection(userConnectionString))
                {
                    await connection.OpenAsync();
                    using (var command = new SQLiteCommand(sqlStr, connection))
                    {
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Load copies every row from the reader into the table while the
                            // connection is still open, so the table stays usable after the using
                            // blocks dispose the connection.
                            dataTable.Load(reader);
                            GC.KeepAlive(dataTable);
                        }
                    }
                }
                // Serialization works only on the in-memory table, after the connection has been
                // closed.
                result = JsonConvert.SerializeObject(dataTable);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception occurred,msg is :{ex.Message}");
            }

            return result;
        }
        #endregion

        #region Insert,Update,Delete
        /// <summary>
        /// 增删改
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>
        private static async Task<int> ExecuteNonQueryAsync(string userId, string sqlStr)
        {
            int result = 0;
            try
            {
                string userConnectionString = GetConnectionString(userId);
                using (SQLiteConnection connection = new SQLiteConnection(userConnectionString))
                {
                    await connection.OpenAsync();
                    // Runs sqlStr as one command with no explicit transaction. The count it
                    // returns passes straight up to CAUDCommandAsync, and any exception becomes -1
                    // below.
                    var command = new SQLiteCommand(sqlStr, connection);
                    result = await command.ExecuteNonQueryAsync();
                    return result;
                }
            }
            catch (Exception ex)
            {
                result = -1;
                LogUtil.Logger.Error($"Exception occurred,msg is :{ex.Message}");
                return result;
            }
        }
        #endregion

        private static string GetConnectionString(string userId)
        {
            // GetInstance takes _lock again, and a C# lock is reentrant for the same thread, so
            // this nesting does not deadlock. Reading connectionString inside the outer lock
            // returns the value set for this userId before another caller can replace it.
            lock (_lock)
            {
                GetInstance(userId);
                return connectionString;
            }
        }

        #endregion
    }
}
