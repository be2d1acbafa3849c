/*
 * Keeps a bounded, oldest-first queue of actions across restarts by logging every change to one
 * exclusively opened file and mirroring the live entries in _entries. The constructor replays the
 * log into _entries. Add appends an enqueue record carrying the action's encrypted JSON. Remove
 * appends dequeue records and empties the file once nothing is live. Peek decrypts and
 * deserializes entries on demand. Every public member locks _entries, and that lock also
 * serializes all use of the shared file position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalvaRo.DiskQueue.Implementation;
using JalvaRo.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalvaRo.Storage
{
    /// <summary>
    /// A queue kept in one cache file, held open exclusively. The file is a log of operations:
    /// an enqueue record holds the action's encrypted JSON, a dequeue record names the entry it
    /// removes, and replaying the log rebuilds the live entries.
    /// </summary>
    internal class DiskStorage : IActionsStore
    {
        // Type, file number, start and length.
        private const int HEADER_SIZE = 1 + 4 + 4 + 4;
        // All entries live in the one cache file.
        private const int FILE_NUMBER = 0;

        private readonly int _limit;
        private readonly IStorageEncryption _encryption;
        private readonly FileStream _file;
        private readonly BinaryWriter _writer;
        private readonly List<Entry> _entries = new List<Entry>();

        internal DiskStorage(int limit, string path, IStorageEncryption encryption)
        {
            _limit = limit;
            _encryption = encryption;
            // FileShare.None makes a second open of the same path fail with an IOException while
            // this store holds it.
            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _writer = new BinaryWriter(_file, Encoding.UTF8, true);
            Replay();
        }

        public int Count
        {
            get { lock (_entries) { return _entries.Count; } }
        }

        public void Add(BaseAction action)
        {
            var data = _encryption.Encrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(action, APIConstants.JsonSettings)));
            lock (_entries)
            {
                // Start is where the data will land: Write appends the 13-byte header at the
                // current end and the data right after it, so on an empty file Start is 13.
                var operation = new Operation(OperationType.Enqueue, FILE_NUMBER, (int)_file.Length + HEADER_SIZE, data.Length);
                Write(operation, data);
                _entries.Add(new Entry(operation) { Data = data });
                if (_entries.Count > _limit)
                {
                    // Only the oldest entry goes, and its dequeue is logged too: with limit 3,
                    // adding A, B, C, D leaves B, C, D.
                    Remove(1);
                }
            }
        }

        public List<BaseAction> Peek(int n)
        {
            lock (_entries)
            {
                // Take gives fewer than n when fewer are live; each call decrypts and deserializes
                // afresh, so callers get new objects every time.
                return _entries.Take(n).Select(entry => Rebuild(entry.Data)).ToList();
            }
        }

        public void Remove(int n)
        {
            lock (_entries)
            {
                foreach (var entry in _entries.Take(n).ToList())
                {
                    // A dequeue record has no data; its file number, start and length are what
                    // Replay passes to Remove to drop the matching enqueued entry.
                    Write(new Operation(OperationType.Dequeue, entry.FileNumber, entry.Start, entry.Length), null);
                    _entries.Remove(entry);
                }
                // Nothing is live any more: the log starts again.
                if (_entries.Count == 0)
                {
                    // Truncating keeps the log from growing without end; the next Add starts again
                    // at offset 13.
                    _file.SetLength(0);
                }
            }
        }

        public void Dispose()
        {
            lock (_entries)
            {
                _writer.Dispose();
                _file.Dispose();
            }
        }

        private void Write(Operation operation, byte[] data)
        {
            _file.Seek(0, SeekOrigin.End);
            // Layout: a type byte, then file number, start and length as little-endian Int32s, 13
            // bytes in all, matching HEADER_SIZE.
            _writer.Write((byte)operation.Type);
            _writer.Write(operation.FileNumber);
            _writer.Write(operation.Start);
            _writer.Write(operation.Length);
            if (data != null)
            {
                _writer.Write(data);
            }
            _writer.Flush();
            _file.Flush(true);
        }

        /// <summary>
        /// Reads the log from the start; a record cut short by a crash ends it and is cut off.
        /// </summary>
        private void Replay()
        {
            using (var reader = new BinaryReader(_file, Encoding.UTF8, true))
            {
                long end = 0;
                while (end + HEADER_SIZE <= _file.Length)
                {
                    var operation = new Operation((OperationType)reader.ReadByte(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                    if (operation.Type == OperationType.Enqueue)
                    {
                        // Start assumes the data follows its header, so data running past the
                        // file's end marks a record cut short by a crash.
                        if (operation.Start + (long)operation.Length > _file.Length)
                        {
                            break;
                        }
                        _entries.Add(new Entry(operation) { Data = reader.ReadBytes(operation.Length) });
                    }
                    else
                    {
                        _entries.Remove(new Entry(operation));
                    }
                    end = _file.Position;
                }
                // Cuts off a half-written header or record so that later appends follow the last
                // whole one.
                _file.SetLength(end);
            }
        }

        /// <summary>
        /// Makes the action again from its stored JSON, by its type.
        /// </summary>
        private BaseAction Rebuild(byte[] data)
        {
            var json = Encoding.UTF8.GetString(_encryption.Decrypt(data));
            var jsonObject = JObject.Parse(json);
            Type type;
            switch ((string)jsonObject[APIConstants.Event_Type])
            {
                case "identify":
                    type = typeof(Identify);
                    break;
                case "custom":
                    type = typeof(Track);
                    break;
                case "sessionInitialized":
                    type = typeof(SessionInit);
                    break;
                default:
                    throw new InvalidDataException("Unknown action type in the cache file: " + jsonObject[APIConstants.Event_Type]);
            }
            var action = (BaseAction)jsonObject.ToObject(type, JsonSerializer.Create(APIConstants.JsonSettings));
            // Size is the decrypted JSON's length in UTF-16 chars, not its encrypted byte count.
            action.Size = json.Length;
            return action;
        }
    }
}
