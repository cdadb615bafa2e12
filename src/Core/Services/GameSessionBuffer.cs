using System;
using System.Collections.Generic;
using System.IO;
using mimeNo.Core.Helpers;
using mimeNo.Core.Models;
using LiteDB;

namespace mimeNo.Core.Services
{
    /// <summary>
    /// Local queue of game sessions awaiting server delivery —
    /// the agent-push ingest path. Keyed by the
    /// agent-minted clientSessionUuid, so enqueue is an upsert and a
    /// replayed record can never duplicate. Past the row cap the oldest
    /// rows are dropped.
    /// </summary>
    public sealed class GameSessionBuffer : IDisposable
    {
        private const string CollectionName = "game_sessions";

        // Generous: at a few dozen sessions/day this is months of history,
        // and the server dedupes by UUID so over-delivery only costs a POST.
        private const int MaxRows = 10_000;

        private readonly LiteDatabase _db;
        private readonly ILiteCollection<GameSessionRecord> _col;
        private readonly object _lock = new object();

        public GameSessionBuffer()
        {
            // LocalApplicationData is per Windows account, so each account that runs the agent has
            // its own queue file.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "daldaRel");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "game-buffer.db");
            _db = new LiteDatabase(path);
            _col = _db.GetCollection<GameSessionRecord>(CollectionName, BsonAutoId.ObjectId);
            AgentLogger.Debug($"GameSessionBuffer opened: {path}");
        }

        /// <summary>Record a session, overwriting any prior record with the
        /// same clientSessionUuid (the close-time upgrade of an unfinished
        /// record, or a replayed duplicate).</summary>
        public void Enqueue(GameSessionRecord record)
        {
            // A record without a UUID has no key to upsert on and is dropped without logging.
            if (string.IsNullOrEmpty(record.ClientSessionUuid)) return;
            lock (_lock)
            {
                _col.Upsert(record);
                // The trim runs inside the same lock as the upsert, so Count and Peek never see
                // the buffer above the cap.
                TrimIfNeeded();
            }
        }

        /// <summary>
        /// Read-only: rows stay until Remove is given their UUIDs, so a failed delivery leaves them
        /// for the next Peek, oldest StartedAt first.
        /// </summary>
        public List<GameSessionRecord> Peek(int max)
        {
            lock (_lock)
                return _col.Query()
                    .OrderBy(r => r.StartedAt)
                    .Limit(max)
                    .ToList();
        }

        /// <summary>
        /// UUIDs that are no longer present are skipped; LiteDB's Delete returns false for a
        /// missing id.
        /// </summary>
        public void Remove(IEnumerable<string> clientSessionUuids)
        {
            lock (_lock)
            {
                foreach (var id in clientSessionUuids)
                    _col.Delete(id);
            }
        }

        public int Count
        {
            get { lock (_lock) return _col.Count(); }
        }

        /// <summary>
        /// Callers must hold _lock. With 10,003 rows, drop is 3 and the three earliest StartedAt
        /// rows go. A single upsert adds at most one row, so drop is normally 1.
        /// </summary>
        private void TrimIfNeeded()
        {
            var count = _col.Count();
            if (count <= MaxRows) return;
            var drop = count - MaxRows;
            var oldest = _col.Query().OrderBy(r => r.StartedAt).Limit(drop).ToList();
            foreach (var r in oldest) _col.Delete(r.ClientSessionUuid);
            AgentLogger.Warn($"GameSessionBuffer over cap — dropped {drop} oldest rows.");
        }

        public void Dispose()
        {
            try { _db.Dispose(); }
            catch (Exception ex) { AgentLogger.Debug($"GameSessionBuffer dispose: {ex.Message}"); }
        }
    }
}
