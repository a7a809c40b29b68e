/*
 * Keeps a shared in-memory registry of provider processes per index, so that processes that cannot
 * run together on the same index are refused. canProcessProviderException checks the registry and,
 * for an exclusive process with a guid, records the caller as running. setValueDictionaryProcess
 * later replaces or clears that entry, and the two status methods read the registry. Every access
 * locks _processes, so all threads of the process share one registry. An entry counts as running
 * until its value starts with "0|0|0|" or its sixth '|' field is filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSLCommon.semaphore
{
    /// <summary>
    /// IsExclusive compares members by position: those declared before Restore are exclusive and
    /// those from Restore on are not, so reordering members changes which processes block others.
    /// </summary>
    public enum ProviderProcess
    {
        BackupIndex,
        RestoreIndex,
        rebuild,
        reducebygroup,
        migrate,
        MERGE,
        BACKUPSTORAGE,
        SCHEMAS,
        Restore,
        PROCESS_DATA,
        REMOVE_DATA,
        SetAdditionalData,
        SetReferenceProvider
    }

    /// <summary>
    /// In this class, R_Failed skips the busy exception and LESSTHAN skips registering the caller;
    /// None and Normal behave the same.
    /// </summary>
    public enum ProviderADD
    {
        None,
        Normal,
        R_Failed,
        LESSTHAN
    }

    public static class ProviderDictionary
    {
        /// <summary>
        /// One registered process. Set keeps at most one entry per Index and Guid pair.
        /// </summary>
        private class ProcessEntry
        {
            public string Index;
            public string Guid;
            public ProviderProcess Process;
            public string Value;
        }

        /// <summary>
        /// Status value that Set treats as a request to remove the entry instead of storing it.
        /// </summary>
        private const string Finished = "0|0|0|||";
        /// <summary>
        /// Kept in insertion order, which getStatusDictionaryProcess reverses. This list is also
        /// the lock object for every access.
        /// </summary>
        private static readonly List<ProcessEntry> _processes = new List<ProcessEntry>();

        public static void canProcessProviderException(string index, ProviderProcess process, string guidProcess = null, ProviderADD mode = ProviderADD.None, string description = null)
        {
            lock (_processes)
            {
                // Entries with the caller's own guid are left out, so a process does not block
                // itself. A null guidProcess also skips entries whose Guid is null.
                List<ProcessEntry> running = _processes.Where(p => p.Index == index && p.Guid != guidProcess && IsRunning(p.Value)).ToList();
                // An exclusive caller is blocked by any running entry. A non-exclusive caller is
                // blocked only by a running exclusive one: Restore waits for BackupIndex, but two
                // Restores do not block each other.
                bool busy = IsExclusive(process) ? running.Any() : running.Any(p => IsExclusive(p.Process));
                // R_Failed goes past the conflict check and can still register itself below.
                if (busy && mode != ProviderADD.R_Failed)
                {
                    // The message names only the first conflicting process found.
                    ProcessEntry other = running.First();
                    throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12207").SaciMessage + " (" + other.Process + ")", "12207", new Exception("12207"));
                }
                // Non-exclusive processes are never registered here, only through
                // setValueDictionaryProcess. LESSTHAN checks without registering.
                if (guidProcess != null && mode != ProviderADD.LESSTHAN && IsExclusive(process))
                {
                    // This value has six fields with an empty last one, so IsRunning reports it as
                    // running.
                    Set(index, "1|0|0|" + description + "|" + process + "|", process, guidProcess);
                }
            }
        }

        public static void canProcessProviderException(string index, ProviderProcess process, ProviderADD mode)
        {
            canProcessProviderException(index, process, null, mode);
        }

        /// <summary>
        /// Passing "0|0|0|||" removes the entry. Any other value replaces the entry or adds a new
        /// one at the end.
        /// </summary>
        public static void setValueDictionaryProcess(string index, string value, ProviderProcess process, string guidProcess)
        {
            lock (_processes)
            {
                Set(index, value, process, guidProcess);
            }
        }

        public static string getStatusDictionaryProcess()
        {
            lock (_processes)
            {
                // Latest first: a company's current process before its earlier ones
                return string.Join(";", _processes.AsEnumerable().Reverse().Select(p => p.Index + ":" + p.Guid + "|" + p.Value)) + ";";
            }
        }

        public static int validateStatusProcesses(string index)
        {
            lock (_processes)
            {
                // Returns 0 while any process on the index is running, whatever its guid or kind,
                // and 1 when none is.
                return _processes.Any(p => p.Index == index && IsRunning(p.Value)) ? 0 : 1;
            }
        }

        private static void Set(string index, string value, ProviderProcess process, string guidProcess)
        {
            // A replaced entry is removed and added again at the end, so updating a process moves
            // it to the front of the status string.
            _processes.RemoveAll(p => p.Index == index && p.Guid == guidProcess);
            if (value != Finished)
            {
                _processes.Add(new ProcessEntry { Index = index, Guid = guidProcess, Process = process, Value = value });
            }
        }

        private static bool IsRunning(string value)
        {
            string[] fields = value.Split('|');
            // "1|0|0|d|BackupIndex|" splits into six fields with an empty sixth, so it is running.
            // Filling the sixth field, or starting the value with "0|0|0|", ends it. A value with
            // fewer than six fields counts as running unless it starts with "0|0|0|".
            return !value.StartsWith("0|0|0|") && (fields.Length < 6 || fields[5].Length == 0);
        }

        private static bool IsExclusive(ProviderProcess process)
        {
            // True for the eight members declared before Restore.
            return process < ProviderProcess.Restore;
        }
    }
}
