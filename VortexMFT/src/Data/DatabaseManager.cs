/*
 * Stores extracted drive data in a SQLite file in the application directory, with all inserts made
 * by one background writer. Initialize must run first to set up the handler and start that writer.
 * StoreData then queues one insert action per non-empty list. FinalizeDatabaseProcessing closes
 * the queue, waits for the writer, raises the first write error, and only then builds full-text
 * search and anomalies. Dispose also closes and drains the queue before disposing the handler.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using VortexMFT.Core;
using VortexMFT.Models;
using VortexMFT.SQLite;

namespace VortexMFT.Data
{
    public class DatabaseManager : IDisposable
    {
        private readonly SQLiteHandler _sqliteHandler;
        private readonly string _dbPath;

        /// <summary>
        /// Receives the stage keys WritingLocalDatabase, BuildingFTS and ScanningAnomalies; when
        /// unset, nothing is reported.
        /// </summary>
        public Action<string> OnProgress;

        private readonly BlockingCollection<Action> _dbQueue;
        private Task _dbWriterTask;

        public DatabaseManager()
        {
            _dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFTPlusDB.db");
            // With a bound of 500, Add blocks once 500 inserts are waiting, holding producers back
            // until the writer catches up.
            _dbQueue = new BlockingCollection<Action>(500);
            _sqliteHandler = new SQLiteHandler(_dbPath);
        }

        public void PrepareEnvironment() 
        {
            // Asserts a completely fresh state, automatically wiping older SQLite instances
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] OldFiles = 
            {
                Path.Combine(baseDir, "MFTPlusDB.sqlite"),
                Path.Combine(baseDir, "MFTPlusDB.db")
            };
            foreach (var f in OldFiles)
            {
                // File.Delete throws IOException when a file is in use, which ends the
                // preparation.
                if (File.Exists(f)) File.Delete(f);
            }
        }

        public void Initialize(bool parseOnlyMFT = false)
        {
            _parseOnlyMFT = parseOnlyMFT;
            _sqliteHandler.Initialize(parseOnlyMFT);
            // A single consumer runs queued inserts in the order they were added, one at a time.
            _dbWriterTask = Task.Run(() =>
            {
                foreach (var action in _dbQueue.GetConsumingEnumerable())
                {
                    // The first batch that throws is kept as the run's error, which
                    // FinalizeDatabaseProcessing raises; the writer carries on with the next one.
                    try { action(); } catch (Exception ex) { _writeError ??= ex; }
                }
            });
        }

        private bool _parseOnlyMFT;
        private Exception _writeError;


        /// <summary>
        /// Null or empty lists queue nothing. Each action keeps a reference to the caller's list
        /// and reads it later on the writer thread, so the list should not be changed after this
        /// call. Once the queue is closed, Add throws InvalidOperationException.
        /// </summary>
        public void StoreData(string driveLetter, ExtractedDriveData data)
        {
            if (data.MftEntries != null && data.MftEntries.Count > 0)
            {
                var mftList = data.MftEntries;
                _dbQueue.Add(() => _sqliteHandler.InsertMFTEntries(mftList));
            }
            
            if (data.UsnEntries != null && data.UsnEntries.Count > 0)
            {
                var usnList = data.UsnEntries;
                _dbQueue.Add(() => _sqliteHandler.InsertUSNEntries(usnList));
            }
            
            if (data.LogEntries != null && data.LogEntries.Count > 0)
            {
                var logList = data.LogEntries;
                _dbQueue.Add(() => _sqliteHandler.InsertLogfileEntries(logList));
            }
            
            if (data.I30Entries != null && data.I30Entries.Count > 0)
            {
                var i30List = data.I30Entries;
                _dbQueue.Add(() => _sqliteHandler.InsertI30Entries(i30List));
            }
            
            if (data.SdhEntries != null && data.SdhEntries.Count > 0)
            {
                var sdhList = data.SdhEntries;
                _dbQueue.Add(() => _sqliteHandler.InsertSDHEntries(sdhList));
            }
            
            if (data.ObjIdEntries != null && data.ObjIdEntries.Count > 0)
            {
                var objIdList = data.ObjIdEntries;
                _dbQueue.Add(() => _sqliteHandler.InsertObjectIdEntries(objIdList));
            }
        }

        public void FinalizeDatabaseProcessing(bool reduceDuplicates = true)
        {
            OnProgress?.Invoke("WritingLocalDatabase");
            // After CompleteAdding, further StoreData calls throw, and the writer's loop ends once
            // the queue is empty.
            _dbQueue.CompleteAdding();
            _dbWriterTask?.Wait();
            // Indexes and anomalies built on a table that lost a batch would be incomplete.
            if (_writeError != null)
                throw new InvalidOperationException("Writing to the database failed: " + _writeError.Message, _writeError);

            OnProgress?.Invoke("BuildingFTS");
            _sqliteHandler.RebuildFtsAndCreateTriggers(_parseOnlyMFT, reduceDuplicates);

            OnProgress?.Invoke("ScanningAnomalies");
            _sqliteHandler.GenerateAllAnomalies(_parseOnlyMFT);
        }
        
        public int GetTotalAnomalies()
        {
            return _sqliteHandler?.GetTotalAnomalies() ?? 0;
        }
        
        public void Dispose()
        {
            // A run that failed before FinalizeDatabaseProcessing still ends the writer, so no
            // queued insert runs on the closed handler.
            _dbQueue.CompleteAdding();
            // The CompleteAdding above has no effect if FinalizeDatabaseProcessing already closed
            // the queue. Wait is not expected to throw for insert errors, because the writer
            // catches them.
            _dbWriterTask?.Wait();
            _sqliteHandler?.Dispose();
        }
    }
}
