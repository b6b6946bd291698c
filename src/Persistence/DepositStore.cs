/*
 * Keeps one file of pending item deliveries per world, next to the world saves. Every public call
 * first runs EnsureLoaded, which reads the file again whenever the current world's path changes.
 * Every change rewrites the whole file through Save. An entry added by Hold is held and stays out
 * of Deliverable until Release or Swap frees it. Acknowledge removes a delivered entry and can
 * queue leftovers as a new one. KnownDeposits remembers every deposit id taken in, for
 * WasDepositReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalviVik.Persistence
{
    internal static class DepositStore
    {
        /// <summary>
        /// One pending delivery. Id is generated here, RecipientKey names who may collect it, Items
        /// holds serialized item bytes, and Held keeps the entry out of Deliverable.
        /// </summary>
        internal sealed class Entry
        {
            public string Id;
            public string RecipientKey;
            public byte[] Items;
            public bool Held;
        }

        /// <summary>
        /// This value is written first in the file. On load, any other value stops the load and
        /// leaves saving blocked.
        /// </summary>
        private const int FileVersion = 1;

        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Ids given to Hold. They are kept after their entry is acknowledged, so
        /// WasDepositReceived still reports them.
        /// </summary>
        private static readonly HashSet<string> KnownDeposits = new HashSet<string>();

        /// <summary>
        /// The path the in-memory lists belong to. When it is null nothing is loaded and Save does
        /// nothing.
        /// </summary>
        private static string _loadedPath;

        /// <summary>
        /// Returns null when no world is loaded, which turns every public call into a no-op or a
        /// false or empty result. The save root is created if missing.
        /// </summary>
        private static string CurrentPath()
        {
            World world = ZNet.World;
            if (world == null)
                return null;

            string root = SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local);
            Directory.CreateDirectory(root);
            return Path.Combine(root, world.m_name + ".galvivik.deposits");
        }

        private static bool EnsureLoaded()
        {
            string path = CurrentPath();
            if (path == null)
                return false;

            // Same world as last time, so the lists are current and the file is not read again.
            if (path == _loadedPath)
                return true;

            Entries.Clear();
            KnownDeposits.Clear();
            // Set before reading so the Save at the end writes back here. Every failure path
            // resets it to null, so an unreadable file is never overwritten and the next call
            // tries again.
            _loadedPath = path;

            if (File.Exists(path))
            {
                try
                {
                    ZPackage package = new ZPackage(File.ReadAllBytes(path));
                    int version = package.ReadInt();
                    if (version != FileVersion)
                    {
                        GalviVikPlugin.Log.LogError(
                            $"[GalviVik] Depósito em formato desconhecido ({version}) em {path} - NÃO vou sobrescrever. Resolva manualmente.");
                        _loadedPath = null;
                        return false;
                    }

                    int entryCount = package.ReadInt();
                    for (int i = 0; i < entryCount; i++)
                    {
                        // The read order must match Save: id, key, held flag, then items.
                        Entries.Add(new Entry
                        {
                            Id = package.ReadString(),
                            RecipientKey = package.ReadString(),
                            Held = package.ReadBool(),
                            Items = package.ReadByteArray()
                        });
                    }

                    int knownCount = package.ReadInt();
                    for (int i = 0; i < knownCount; i++)
                        KnownDeposits.Add(package.ReadString());
                }
                catch (Exception e)
                {
                    // A file that can't be read in full is left as it is, like an unknown version.
                    GalviVikPlugin.Log.LogError(
                        $"[GalviVik] Depósito ilegível em {path} ({e.Message}) - NÃO vou sobrescrever. Resolva manualmente.");
                    _loadedPath = null;
                    return false;
                }

                // Holds do not survive a reload. Each held entry is released to the key it already
                // carries, which after Hold is the owner's key, and the file is rewritten once if
                // any entry changed.
                bool releasedHeld = false;
                foreach (Entry entry in Entries)
                {
                    if (entry.Held)
                    {
                        entry.Held = false;
                        releasedHeld = true;
                    }
                }

                GalviVikPlugin.Log.LogInfo(
                    $"[GalviVik] Depósito carregado: {Entries.Count} entrega(s) pendente(s).");

                if (releasedHeld)
                    Save();
            }

            return true;
        }

        private static void Save()
        {
            if (_loadedPath == null)
                return;

            ZPackage package = new ZPackage();
            package.Write(FileVersion);
            package.Write(Entries.Count);
            foreach (Entry entry in Entries)
            {
                package.Write(entry.Id);
                package.Write(entry.RecipientKey);
                package.Write(entry.Held);
                package.Write(entry.Items);
            }

            package.Write(KnownDeposits.Count);
            foreach (string id in KnownDeposits)
                package.Write(id);

            // Writes to a side file and then swaps it in, so a failed write leaves the old file
            // whole. File.Replace needs an existing target, so the first save uses Move instead.
            string tmp = _loadedPath + ".tmp";
            File.WriteAllBytes(tmp, package.GetArray());

            if (File.Exists(_loadedPath))
                File.Replace(tmp, _loadedPath, null);
            else
                File.Move(tmp, _loadedPath);
        }

        internal static bool WasDepositReceived(string depositId)
        {
            return EnsureLoaded() && KnownDeposits.Contains(depositId);
        }

        /// <summary>
        /// Stores the items for ownerKey in held state and marks depositId as received. Returns the
        /// new entry id that Release, Swap and Acknowledge take, or null when nothing could be
        /// loaded.
        /// </summary>
        internal static string Hold(string depositId, string ownerKey, byte[] items)
        {
            if (!EnsureLoaded())
                return null;

            Entry entry = new Entry
            {
                Id = Guid.NewGuid().ToString("N"),
                RecipientKey = ownerKey,
                Items = items,
                Held = true
            };

            Entries.Add(entry);
            KnownDeposits.Add(depositId);
            Save();

            return entry.Id;
        }

        /// <summary>
        /// Makes the entry deliverable to recipientKey. An unknown id changes nothing and nothing
        /// is saved.
        /// </summary>
        internal static void Release(string entryId, string recipientKey)
        {
            if (!EnsureLoaded())
                return;

            Entry entry = Entries.Find(e => e.Id == entryId);
            if (entry == null)
                return;

            entry.RecipientKey = recipientKey;
            entry.Held = false;
            Save();
        }

        /// <summary>
        /// A's items go to keyB and B's items go to keyA, and both are released. If either id is
        /// unknown, neither entry changes.
        /// </summary>
        internal static void Swap(string entryA, string keyA, string entryB, string keyB)
        {
            if (!EnsureLoaded())
                return;

            Entry a = Entries.Find(e => e.Id == entryA);
            Entry b = Entries.Find(e => e.Id == entryB);
            if (a == null || b == null)
                return;

            a.RecipientKey = keyB;
            a.Held = false;
            b.RecipientKey = keyA;
            b.Held = false;
            Save();
        }

        /// <summary>
        /// Returns the stored Entry objects themselves, not copies. The list is empty when nothing
        /// is loaded.
        /// </summary>
        internal static List<Entry> Deliverable(string recipientKey)
        {
            List<Entry> result = new List<Entry>();
            if (!EnsureLoaded())
                return result;

            foreach (Entry entry in Entries)
            {
                if (!entry.Held && entry.RecipientKey == recipientKey)
                    result.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// The entry is removed in any case. With leftovers, a new deliverable entry for the same
        /// recipient gets a fresh id, so the old id is no longer found.
        /// </summary>
        internal static void Acknowledge(string entryId, byte[] leftovers, bool hasLeftovers)
        {
            if (!EnsureLoaded())
                return;

            Entry entry = Entries.Find(e => e.Id == entryId);
            if (entry == null)
                return;

            Entries.Remove(entry);

            if (hasLeftovers)
            {
                Entries.Add(new Entry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    RecipientKey = entry.RecipientKey,
                    Items = leftovers,
                    Held = false
                });
            }

            Save();
        }
    }
}
