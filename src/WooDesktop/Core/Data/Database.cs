/*
 * Keeps the current SQLite file path and connection string in static fields. Init picks the file
 * for a store, creates any missing tables, and only then publishes the path and string. Open
 * returns a newly opened connection on the current string, calling Init first if none has been
 * chosen. Calling Init for another store switches later connections, while connections already
 * open stay on the old file.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using WooDesktop.Core.Config;

namespace WooDesktop.Core.Data;

/// <summary>
/// کش محلی SQLite هر فروشگاه: cache.db در StoresDir/&lt;id&gt;/ (یا در AppDir وقتی فروشگاهی نیست).
/// </summary>
public static class Database
{
    /// <summary>
    /// This lock keeps _path and _connectionString changing together.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _path;
    private static string _connectionString = "";

    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so running it again on an existing cache
    /// changes nothing; the json column keeps the full API object.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS products (
            id INTEGER PRIMARY KEY, parent_id INTEGER NOT NULL DEFAULT 0, type TEXT,
            name TEXT, sku TEXT, search TEXT, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS customers (
            id INTEGER PRIMARY KEY, name TEXT, search TEXT, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS orders (
            id INTEGER PRIMARY KEY, status TEXT, total REAL, currency TEXT,
            date_created TEXT, search TEXT, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS sync_state (
            entity TEXT PRIMARY KEY, last_sync_at TEXT, last_modified_cursor TEXT,
            last_error TEXT, item_count INTEGER);
        CREATE TABLE IF NOT EXISTS changes (
            id INTEGER PRIMARY KEY AUTOINCREMENT, entity TEXT, entity_id INTEGER,
            summary TEXT, details TEXT, created_at TEXT);
        """;

    /// <summary>کش فروشگاه داده‌شده، وگرنه فروشگاه فعال، را باز و در صورت نیاز جدول‌ها را می‌سازد.</summary>
    public static void Init(string? storeId = null)
    {
        // A null storeId reads config, and that load may itself save config when it has just
        // created the install id.
        var id = storeId ?? ConfigService.Load().ActiveStoreId;
        var dir = string.IsNullOrEmpty(id) ? AppPaths.AppDir : Path.Combine(AppPaths.StoresDir, id);
        var path = Path.Combine(dir, "cache.db");
        lock (Gate)
        {
            // An early return needs both the same path and an existing file, so a cache whose
            // folder was deleted is created again.
            if (path == _path && File.Exists(path)) return;
            Directory.CreateDirectory(dir);
            // بدون pool تا حذف پوشه‌ی فروشگاه روی ویندوز با فایل باز گیر نکند
            var cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
            using (var conn = new SqliteConnection(cs))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Schema;
                cmd.ExecuteNonQuery();
            }
            // The path is set only after the schema runs, so a failing Init leaves the previous
            // cache in use.
            _path = path;
            _connectionString = cs;
        }
    }

    internal static SqliteConnection Open()
    {
        if (_path is null) Init();
        SqliteConnection conn;
        // The connection string is read under the lock so it is never half-switched, but opening
        // happens outside it.
        lock (Gate) conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }
}
