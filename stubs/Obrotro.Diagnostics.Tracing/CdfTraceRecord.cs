// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): the CDF trace record,
// its classes, filters and metadata, the record handler contract and the time-sorting handler.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    [Flags]
    public enum CdfClass
    {
        None = 0,
        Error = 0x1,
        Info = 0x2,
        Verbose = 0x4,
        EntryExit = 0x8,
        Performance = 0x10,
        Warn = 0x40,
        AlwaysWithData = 0x400,
    }

    /// <summary>
    /// Which records of a module pass: a record passes when one of its class bits is in Class and
    /// its level is not above Level.
    /// </summary>
    [DataContract]
    public sealed class CdfFilter
    {
        public CdfFilter() : this(unchecked((CdfClass)~0), 0xff)
        {
        }

        public CdfFilter(CdfClass cdfClass, int level)
        {
            Class = cdfClass;
            Level = level;
        }

        [DataMember]
        public CdfClass Class { get; set; }

        [DataMember]
        public int Level { get; set; }
    }

    public interface IHaveMetadataDictionary
    {
        IDictionary<string, string> GetDictionary();
    }

    public interface ICdfTraceRecord
    {
        long TraceNumber { get; set; }
        DateTime Timestamp { get; }
        int Ctx { get; }
        int ProcessId { get; }
        int ThreadId { get; }
        int Cpu { get; }
        string ModuleName { get; }
        CdfClass Class { get; }
        int Level { get; }
        int ErrorCode { get; }
        string Message { get; }
        string FunctionName { get; }
        string FileName { get; }
        int LineNumber { get; }
        IReadOnlyDictionary<string, string> Metadata { get; }
        ICdfTraceRecord Clone();
    }

    public interface ICdfCaptureTraceRecordHandler
    {
        void OnHandleRecord(ICdfTraceRecord cdfTraceRecord);
    }

    /// <summary>
    /// Trace context: the metadata of one trace, built with chained Add calls. ToString() gives
    /// the text that CdfTraceRecord.ParseMetadata reads back ("key=value;key=value", with '\',
    /// '=' and ';' escaped by '\').
    /// </summary>
    public sealed class TC
    {
        public struct Empty
        {
        }

        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        public TC()
        {
        }

        public TC(Empty empty)
        {
        }

        public TC Add(string key, string value)
        {
            _items.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
            return this;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var item in _items)
            {
                if (text.Length > 0)
                {
                    text.Append(';');
                }
                text.Append(Escape(item.Key)).Append('=').Append(Escape(item.Value));
            }
            return text.ToString();
        }

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("=", "\\=").Replace(";", "\\;");
    }

    public sealed class CdfTraceRecord : ICdfTraceRecord
    {
        private sealed class MetadataDictionary : Dictionary<string, string>, IHaveMetadataDictionary
        {
            public MetadataDictionary(IEnumerable<KeyValuePair<string, string>> items) : base(StringComparer.OrdinalIgnoreCase)
            {
                foreach (var item in items)
                {
                    this[item.Key] = item.Value;
                }
            }

            public IDictionary<string, string> GetDictionary() => this;
        }

        private readonly MetadataDictionary _metadata;

        public CdfTraceRecord(long traceNumber, DateTime timestamp, int ctx, int processId, int threadId, int cpu, string moduleName, CdfClass cdfClass, int errorCode, string message, string functionName, string fileName, int lineNumber, string metadata)
        {
            TraceNumber = traceNumber;
            Timestamp = timestamp;
            Ctx = ctx;
            ProcessId = processId;
            ThreadId = threadId;
            Cpu = cpu;
            ModuleName = moduleName;
            Class = cdfClass;
            ErrorCode = errorCode;
            Message = message;
            FunctionName = functionName;
            FileName = fileName;
            LineNumber = lineNumber;
            _metadata = new MetadataDictionary(ParseMetadata(metadata));
        }

        /// <summary>
        /// A copy whose metadata can be written through IHaveMetadataDictionary.
        /// </summary>
        public CdfTraceRecord(ICdfTraceRecord other)
        {
            TraceNumber = other.TraceNumber;
            Timestamp = other.Timestamp;
            Ctx = other.Ctx;
            ProcessId = other.ProcessId;
            ThreadId = other.ThreadId;
            Cpu = other.Cpu;
            ModuleName = other.ModuleName;
            Class = other.Class;
            Level = other.Level;
            ErrorCode = other.ErrorCode;
            Message = other.Message;
            FunctionName = other.FunctionName;
            FileName = other.FileName;
            LineNumber = other.LineNumber;
            _metadata = new MetadataDictionary(other.Metadata);
        }

        public long TraceNumber { get; set; }
        public DateTime Timestamp { get; }
        public int Ctx { get; }
        public int ProcessId { get; }
        public int ThreadId { get; }
        public int Cpu { get; }
        public string ModuleName { get; }
        public CdfClass Class { get; }
        public int Level { get; set; }
        public int ErrorCode { get; }
        public string Message { get; }
        public string FunctionName { get; }
        public string FileName { get; }
        public int LineNumber { get; }
        public IReadOnlyDictionary<string, string> Metadata => _metadata;

        public ICdfTraceRecord Clone() => new CdfTraceRecord(this);

        /// <summary>
        /// Reads back the text of TC.ToString(); an empty or null text gives no entries.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ParseMetadata(string metadata)
        {
            if (string.IsNullOrEmpty(metadata))
            {
                yield break;
            }
            var key = new StringBuilder();
            var value = new StringBuilder();
            var current = key;
            for (var i = 0; i < metadata.Length; i++)
            {
                var c = metadata[i];
                if (c == '\\' && i + 1 < metadata.Length)
                {
                    current.Append(metadata[++i]);
                }
                else if (c == '=' && current == key)
                {
                    current = value;
                }
                else if (c == ';')
                {
                    yield return new KeyValuePair<string, string>(key.ToString(), value.ToString());
                    key.Clear();
                    value.Clear();
                    current = key;
                }
                else
                {
                    current.Append(c);
                }
            }
            yield return new KeyValuePair<string, string>(key.ToString(), value.ToString());
        }

        public static string FormatMetadata(IEnumerable<KeyValuePair<string, string>> metadata)
        {
            var tc = new TC(default(TC.Empty));
            foreach (var item in metadata)
            {
                tc.Add(item.Key, item.Value);
            }
            return tc.ToString();
        }
    }

    /// <summary>
    /// Holds up to heapSize records in a min-heap ordered by time and hands the oldest on when the
    /// heap is full, numbering records 1, 2, 3 in the order it hands them on. Thread-safe.
    /// </summary>
    public sealed class CdfTraceRecordSortingHandler : ICdfCaptureTraceRecordHandler
    {
        private readonly ICdfCaptureTraceRecordHandler _next;
        private readonly int _heapSize;
        private readonly List<KeyValuePair<long, ICdfTraceRecord>> _heap = new List<KeyValuePair<long, ICdfTraceRecord>>();
        private long _arrival;
        private long _traceNumber = 1;

        public CdfTraceRecordSortingHandler(ICdfCaptureTraceRecordHandler next, int heapSize)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _heapSize = heapSize;
        }

        public void OnHandleRecord(ICdfTraceRecord cdfTraceRecord)
        {
            lock (_heap)
            {
                // The arrival order breaks ties, so records of the same time keep their order.
                _heap.Add(new KeyValuePair<long, ICdfTraceRecord>(_arrival++, cdfTraceRecord));
                for (var i = _heap.Count - 1; i > 0 && Less(i, (i - 1) / 2); i = (i - 1) / 2)
                {
                    Swap(i, (i - 1) / 2);
                }
                if (_heap.Count >= _heapSize)
                {
                    HandOnOldest();
                }
            }
        }

        /// <summary>
        /// Hands every held record on in time order and returns the next trace number, then
        /// starts numbering again at 1.
        /// </summary>
        public long Flush()
        {
            lock (_heap)
            {
                while (_heap.Count > 0)
                {
                    HandOnOldest();
                }
                var next = _traceNumber;
                _traceNumber = 1;
                return next;
            }
        }

        private void HandOnOldest()
        {
            var oldest = _heap[0].Value;
            var last = _heap.Count - 1;
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);
            for (var i = 0; ;)
            {
                var smallest = i;
                foreach (var child in new[] { 2 * i + 1, 2 * i + 2 })
                {
                    if (child < _heap.Count && Less(child, smallest))
                    {
                        smallest = child;
                    }
                }
                if (smallest == i)
                {
                    break;
                }
                Swap(i, smallest);
                i = smallest;
            }
            oldest.TraceNumber = _traceNumber++;
            _next.OnHandleRecord(oldest);
        }

        private bool Less(int a, int b)
        {
            var compare = _heap[a].Value.Timestamp.CompareTo(_heap[b].Value.Timestamp);
            return compare < 0 || (compare == 0 && _heap[a].Key < _heap[b].Key);
        }

        private void Swap(int a, int b)
        {
            var item = _heap[a];
            _heap[a] = _heap[b];
            _heap[b] = item;
        }
    }

    /// <summary>
    /// Name-based GUIDs (RFC 4122 version 5, SHA-1) in a namespace of this library's own, so a
    /// module's name always gives the same provider GUID.
    /// </summary>
    public static class Rfc4122
    {
        private static readonly Guid ModuleNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

        public static Guid GenerateGuidFromName(string name)
        {
            var namespaceBytes = ModuleNamespace.ToByteArray();
            SwapByteOrder(namespaceBytes);
            var nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var data = new byte[namespaceBytes.Length + nameBytes.Length];
                Buffer.BlockCopy(namespaceBytes, 0, data, 0, namespaceBytes.Length);
                Buffer.BlockCopy(nameBytes, 0, data, namespaceBytes.Length, nameBytes.Length);
                hash = sha1.ComputeHash(data);
            }
            var guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            SwapByteOrder(guid);
            return new Guid(guid);
        }

        // Guid's byte array keeps its first three fields little-endian; RFC 4122 hashes them
        // big-endian.
        private static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }
    }
}
